// Stand-in for Telemetry.TelemetryLibHelper's logging extension on a type: logs an error and posts
// it as a telemetry record of the given type.
using System;
using EPNetUtils.Helper.Log;

namespace Telemetry.TelemetryLibHelper
{
    public static class TypeTelemetryExtension
    {
        public static void Error(this Type source, string message, Exception exception, Enum telemetryType)
        {
            CallbackLogManager.Instance.Error(source, message, exception, telemetryType);
        }
    }
}
