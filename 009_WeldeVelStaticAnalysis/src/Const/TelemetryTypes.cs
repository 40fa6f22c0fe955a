namespace WeldeVel.StaticAnalysis.Const
{
    // Type records as defined in TE2.0
    public enum TelemetryTypes
    {
        /// <summary>
        /// These numeric values are record type ids sent with telemetry, so they must not be
        /// renumbered.
        /// </summary>
        Exceptions = 119032,
        DailyStats = 119033,
        ModelError = 119034,
        ScanRequest = 119036,
    }
}
