namespace ZAAR
{
    /// <summary>
    /// Names of the application's data-lake requests.
    /// </summary>
    public static class DataLakeManager
    {
        /// <summary>
        /// Sent when a key was activated.
        /// </summary>
        public const string ActivationSubmitRequest = "ActivationSubmitRequest";
    }
}
