namespace WeldeVel.StaticAnalysis.Const
{
    // Malicious confidence
    public enum VerdictConfidence
    {
        /// <summary>
        /// Negative values are failures and 0 to 3 rise in malicious confidence; TimeOut (4) is not
        /// a confidence level.
        /// </summary>
        RunTimeException = -2,
        Error = -1,
        Benign = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        TimeOut = 4,
        // A known file matched exactly, as the threat-emulation service (012) names it; not
        // produced by this engine.
        ExactMatch = 5,
    }
}
