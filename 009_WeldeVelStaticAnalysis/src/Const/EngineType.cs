namespace WeldeVel.StaticAnalysis.Const
{
    // Engine types for settings
    public enum EngineType
    {
        /// <summary>
        /// Selects which engine setup the settings use.
        /// </summary>
        Production,
        Test
    }
}
