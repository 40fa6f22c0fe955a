/*
 * Sends exceptions and telemetry records through EPTelemetry. The static IsEnabled switch turns
 * both methods into no-ops, and neither method lets an exception escape; each logs the failure
 * instead.
 */
using Telemetry;
using NGAV.Logging;
using System;
using NGAV.Const;

namespace NGAV.Core.Reporting
{
    public class ReporteringTelemetry
    {
        public static bool IsEnabled = true;
        public static void ReportException(Type sourceType, Exception exception, TelemetryStability telemetryType, string comment)
        {
            try
            {
                if (!IsEnabled)
                    return;
                // A null exception is dropped without logging or posting.
                if (exception == null)
                    return;

                // The comment is appended straight after the exception text with no separator.
                // Logging comes before posting, so the error is kept in the local log even if
                // PostException fails.
                Logger.Instance.Log(
                    LogLevel.Error,
                    typeof(ReporteringTelemetry),
                    exception.ToString() + comment);

                EPTelemetry.Instance.PostException(exception, telemetryType, comment, null);

            }
            catch (Exception e)
            {
                Logger.Instance.Log(
                    LogLevel.Error,
                    typeof(ReporteringTelemetry),
                    e.ToString());
            }
        }

        /// <summary>
        /// Forwards every argument to EPTelemetry.PostTelemetry in the same order; unused text
        /// fields default to empty strings and unused numbers to 0.
        /// </summary>
        public static void PostTelemetry(TelemetryInformation type, string metaData1 = "",
            string metaData2 = "",
            string strField6 = "",
            string strField7 = "",
            string strField8 = "",
            string strField9 = "",
            string strField10 = "",
            Int32 intField2 = 0,
            Int32 intField3 = 0,
            Int32 intField4 = 0,
            Int32 intField5 = 0,
            Int32 intField6 = 0,
            Int32 intField7 = 0,
            Int32 intField8 = 0,
            Int32 intField9 = 0,
            Int32 intField10 = 0)
        {
            try
            {
                if (!IsEnabled)
                    return;
                var epTelemetry = EPTelemetry.Instance;
                epTelemetry.PostTelemetry(type, metaData1, metaData2, strField6, strField7, strField8, strField9, strField10, intField2, intField3, intField4, intField5, intField6, intField7,
                    intField8, intField9, intField10);
            }
            catch (Exception e)
            {
                // A failure inside EPTelemetry is only logged, so callers never see it.
                Logger.Instance.Log(
                    LogLevel.Error,
                    typeof(ReporteringTelemetry),
                    e.ToString());
            }
        }
    }
}
