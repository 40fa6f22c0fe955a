/*
 * Informational telemetry codes; the explicit values do not follow declaration order.
 */
namespace NGAV.Const
{
    public enum TelemetryInformation
    {
        ExecutionStatus = 104300,
        Detection = 104301
    }
}
