/*
 * Numeric telemetry event codes in two groups, stability and statistics. Each code is set
 * explicitly, so reordering members keeps its value.
 */
namespace RemediationCommon.Misc
{
    public enum TelemetryStability
    {
        Crash = 21000,
        Exception = 21001,
        ExceptionV2 = 21003,
        DBState = 21004,
        UpdateLocalDBFailed = 21005,
        DBRepaired = 21006,
        ConsumerHandledFailure = 21007,
        DsError = 21008,
        LastSavedNumber = 21999,
    }

    public enum TelemetryStatistics
    {
        Ping = 21002,
        Activity = 121000,
        IncidentStats = 121001,
    }
}
