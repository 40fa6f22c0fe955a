namespace EPNetUtils.Core
{
    /// <summary>
    /// Severity of a log line. The parts spell the same level several ways, so the other
    /// spellings are aliases of the five levels.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical,

        Trace = Debug,
        DEBUG = Debug,
        LOG_DEBUG = Debug,
        INFO = Info,
        Warn = Warning,
        WARN = Warning,
        LOG_WARNNING = Warning,
        ERROR = Error,
        LOG_ERROR = Error,
        LOG_CRITICAL = Critical,
        DBG = Debug,
        Flow = Debug,
        Verbose = Debug,
        INF = Info,
        WRN = Warning,
        ERR = Error,
        Emergency = Critical
    }
}
