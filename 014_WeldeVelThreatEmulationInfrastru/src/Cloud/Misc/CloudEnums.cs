namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud.Misc
{
    /// <summary>
    /// The reports the cloud keeps for an emulated file.
    /// </summary>
    public enum ReportType
    {
        Pdf,
        Xml,
        Tar,
        Summary
    }

    /// <summary>
    /// A call to the cloud; its lower-case name is the last part of the URL.
    /// </summary>
    public enum RequestType
    {
        Query,
        Upload,
        Download,
        Quota
    }
}

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud
{
    /// <summary>
    /// What a query found out about a file.
    /// </summary>
    public enum QueryResultEnum
    {
        NotFound,
        TeXProduct,
        MaliciousByAv,
        MaliciousByTe,
        BenignByTe,
        TeFailureNoRetry,
        Pending,
        PendingTimeout,
        DontCare,
        Failure,
        FailureDontRetry,
        Error,
        Success,
        Sync
    }
}
