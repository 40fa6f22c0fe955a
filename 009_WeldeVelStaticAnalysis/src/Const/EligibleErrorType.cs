namespace WeldeVel.StaticAnalysis.Const
{
    // Reason for non-eligibility for static analysis
    public enum EligibleErrorType
    {
        /// <summary>
        /// Eligible is the only value that allows a scan.
        /// </summary>
        Eligible,
        UnInitialized,
        NotSupportedExtension,
        NotSupportedFileSize,
        PolicyError
    }
}
