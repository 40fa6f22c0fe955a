namespace WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes
{
    //11 stability and 7 informatio are used by the old TE TAP.
    //please use only the rest of their numbers.

    /// <summary>
    /// A structured enum containing all Stability telemetry events.
    /// Please keep this enumeration sorted.
    /// please make sure that the same enumeration value is not duplicated between teh Stability and the Information enumeration.
    /// </summary>
    public enum TelemetryStability
    {
        /// <summary>
        /// Stability codes live in 19000 to 19999, with LastSavedNumber as the upper bound; new
        /// codes go below it and must not collide with the information range.
        /// </summary>
        Crash = 19000, //Avoid from changing this number - reserved for the TE 63.xx TAP
        Exception = 19001, //Avoid from changing this number - reserved for the TE 63.xx TAP
        NotFoundWhilePending = 19002,
        UnexpectedCloudResponse = 19003,
        AntexConnectorException = 19004,
        ExtensionConnectorException = 19005,
        FailedToSetRegistry = 19006,
        TaasServerInitFailed = 19007,
        ServiceWeldevelDatabaseException = 19008,
        StabilityExceptionPid = 19009,
        LastSavedNumber = 19999
    }

    /// <summary>
    /// A structured enum containing all information telemetry events.
    /// Please keep this enumeration sorted.
    /// please make sure that the same enumeration value is not duplicated between teh Stability and the Information enumeration.
    /// </summary>
    public enum TelemetryInformation
    {
        /// <summary>
        /// Information codes use 119000 to 119999, kept apart from the stability range so one
        /// number never means two events.
        /// </summary>
        MaliciousFileDetection = 119000,
        BehaviourStatistics = 119001,
        DatabaseStatistics = 119002,
        Started = 119003, //Avoid from changing this number - reserved for the TE 63.xx TAP
        TECloudFileUpload = 119004, // SAT file uploaded to TE
        WeeklyHeartBeat = 119005,
        ExtCounterStatistics = 119006,
        ConnectionTimesStatistics = 119007,
        ExtCounterStatisticsV2 = 119008,
        ExtCounterStatisticsV3 = 119009,
        ExtCounterStatisticsV4Alpha = 119010,
        ExtCounterStatisticsV4 = 119011,
        MaliciousFileDetectionV2 = 119012,
        UploadStatisticsV1 = 119013,
        UnexpectedAntexCoreResponse = 119014,
        UploadStatisticsV2 = 119015,
        ZeroPhishingDetection = 119016,
        MaliciousFileExtraction = 119017,
        ExtensionDailyPing = 119018,
        UpdaterWeeklyHeartBeat = 119019,
        ExtensionDeploymentInfo = 119020,
        CpepmonNotifications = 119021,
        /// <summary>
        /// Keep this placeholder so its number is never given to a new event and old telemetry
        /// stays unambiguous.
        /// </summary>
        Unused1 = 119022, // used to be an ExtensionDeploymentInfo 
        CpepmonNotificationsV2 = 119023,
        CpepmonNotificationsV3 = 119024,

        /// <summary>
        /// The gap after this value is left open; new codes may fill it only if no other source
        /// already uses those numbers.
        /// </summary>
        AntiExploitDetection = 119025,
        ANTEX_WEEKLY_TELEMETRY = 119026,
        ExtensionPingEventRate = 119027,
        FirefoxDisableProfileUpdate = 119028,
        KillBrowserProcess = 119029,
        AntiExploitUnhandledException = 119030,

        TeLicenseChangeInformation = 119038,
        TelemetryInformationFileInspectionVerdictExtension = 119039,
        TelemetryInformationFileInspectionVerdictAgent = 119040,
        TelemetryInformationPhishingVerdict = 119041,

        /// <summary>
        /// Sits just below LastSavedNumber, away from the sequential run, so ordinary additions do
        /// not reach it.
        /// </summary>
        UpdaterWeeklyHeartBeatAntex = 119998,

        LastSavedNumber = 119999
    }

    /// <summary>
    /// These codes sit in 20000 to 20999, a range separate from both the stability and information
    /// enums.
    /// </summary>
    public enum UploadDllTelemetryInformation
    {
        /// <summary>
        /// checked the hash of the file
        /// </summary>
        UploadDllABCheckedHash = 20000,
        /// <summary>
        /// uploaded the file
        /// </summary>
        UploadDllABUploadedFile = 20001,
        /// <summary>
        /// checked the hash of the file from the uploadDllAM application protocol
        /// </summary>
        UploadDllAMCheckedHash = 20002,
        /// <summary>
        /// uploaded the file from the uploadDllAM protocol
        /// </summary>
        UploadDllAMUploadedFile = 20003,
        /// <summary>
        /// request for analysis. operation failed for another reason.
        /// </summary>
        UploadDllOtherCheckedHash = 20004,
        /// <summary>
        /// operation failed. another reason for failure.
        /// </summary>
        UploadDllOtherUploadedFile = 20005,

        LastSavedNumber = 20999
    }
}
