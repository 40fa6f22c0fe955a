// Stand-in for Telemetry.LogExceptionTelemetryExtension: logs an error and posts it as a telemetry
// record of the given type.
using System;
using EPNetUtils.Entities;
using EPNetUtils.Helper.Log;

namespace Telemetry
{
    public static class LogExceptionTelemetryExtension
    {
        public static void Error(this LoggerBase logger, Type source, string message, Exception exception, Enum telemetryType)
        {
            logger.Error(source, message, exception);
            EPTelemetry.Instance.PostTelemetryAsync(new TelemetryData(telemetryType) { strField8 = new JException(exception, message).ToString() });
        }
    }
}
