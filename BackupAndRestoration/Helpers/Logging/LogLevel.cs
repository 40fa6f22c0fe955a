namespace BackupAndRestoration.Helpers.Logging
{
    /// <summary>
    /// The callers write the levels in two casings; both name the same level.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Error,
        DEBUG = Debug,
        INFO = Info,
        ERROR = Error
    }
}
