/*
 * Stability telemetry codes; FeedProvider reports every caught exception with Exception (4100).
 */
namespace NGAV.Const
{
    public enum TelemetryStability
    {
        Crash = 4101,
        Exception = 4100
    }
}
