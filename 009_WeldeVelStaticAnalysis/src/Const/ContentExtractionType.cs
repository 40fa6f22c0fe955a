namespace WeldeVel.StaticAnalysis.Const
{
    enum ContentExtractionType
    {
        /// <summary>
        /// Sources of data for context extraction.
        /// </summary>
        ParantProcess, // if set as Parent - extraction run according the the parent
        BasicData, // File, Certificate, Signature
        DummyType, // Dummy data
    }
}
