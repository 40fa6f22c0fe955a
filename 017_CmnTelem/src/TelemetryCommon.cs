/*
 * Shared enums: TelemetryResult is the outcome code returned by DatalakeAPI, and Key names every
 * field a report dictionary can hold.
 */
using System;

namespace CmnTelem
{
    public enum TelemetryResult
    {
        /// <summary>
        /// Only Success means the server accepted the report; each other value names the stage at
        /// which posting failed.
        /// </summary>
        Success,
        SerializationFailure,
        NetIoFailure,
        ServerReject,
        OtherFailure
    }

    public enum Key
    {
        /// <summary>
        /// Returned by Utils.ParseKeyName when a name matches no member.
        /// </summary>
        NULL_KEY,
        deviceID,
        /// <summary>
        /// Member names are written out as text through ToString in log lines and the ET1 query
        /// string, so renaming a member changes the reported field name.
        /// </summary>
        eventType,
        Action,
        eventSubType,
        UserName,
        SKU,
        OS,
        Locale,
        Architecture,
        OEM,
        Version,
        eventTime,
        submodule,
        InstallDate,
        InstallType,
        OrignalInstallDate,
        MID,
        CGID,
        ZAARUpdaterInfo_NewVersionAvailable,
        ICMUpdaterInfo_NewVersionAvailable,
        /// <summary>
        /// Holds the JSON TelemetryRequest that DatalakeSink requires; without it that sink throws.
        /// </summary>
        DatalakeRequest,
        CurVersion,
        CurVer,
        EngineVersion,
        CposfwVersion,
        OldVersion,
        InstallerVer,
        Downloaded,
        Reason,
        Description,
        Url,
        ExitCode,
        LastZupDate,
        LastZupReason,
        CpSbaCipolla,
        NumTreatedSucccess,
        NumTreatedFailure,
        NumRestored,
        NumDeleted,
        NumQuarantined,
        NumAffected,
        NumHeartbeats,
        pcode,
        cposfw,
        cpepmon,
        epregflt,
        cpbak,
        EFRService,
        RemediationService,
        SBACipollaSrvHost,
        NorleNo,
        TimeElapsed,
        NumFiles,
        DaysLeft,
        DaysInstalled,
        LicenseKey,
        LicenseState,
        LicenseStaging,
        Success,
        count
    }
}
