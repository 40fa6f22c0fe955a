using System;

namespace RemediationServiceContractLib
{
    public enum RequestType
    {
        Quarantine,
        Delete,
        Restore,
        DeleteQuarantined,
        DeleteAll,
        Terminate
    }

    public enum RequestStatus
    {
        None,
        Scheduled,
        Rebooting,
        InProgress,
        Finished,
        Error,
        RebootRequired,
        FileNotExist,
        ProcessNotExist,
        FalsePositive,
        PartialFailure,
        ProcessTerminationFailure
    }

    /// <summary>
    /// The high 32 bits of every request id, so values start at 1.
    /// </summary>
    public enum ClientIdentifier
    {
        NGAV = 1,
        EventProcessor = 2,
        EndPointSecurityAgent = 3
    }

    public enum RemediationType
    {
        None,
        Quarantine,
        DeleteFile,
        Reconstruct
    }

    [Flags]
    public enum QuarantineFlags
    {
        None = 0,
        Remediate = 1,
        IgnoreReputation = 2
    }

    [Flags]
    public enum FileRestoreFlags
    {
        None = 0,
        OverwriteDestIfExist = 1,
        DeleteQuarantine = 2
    }
}
