using System;
using Telemetry;

namespace WeldeVel.ThreatEmulation.Infrastructure.DataAggregation
{
    /// <summary>
    /// Hands the threat-emulation parts' telemetry records to the telemetry client.
    /// </summary>
    public class DataAggregator
    {
        public static readonly DataAggregator Instance = new DataAggregator();

        public void ReportException(Exception exception, Enum type, string data = "")
        {
            PostTelemetry(type, exception.GetType().FullName, exception.Message, data, exception.StackTrace);
        }

        public void PostTelemetry(Enum type, string str1 = "", string str2 = "", string str3 = "", string str4 = "", string str5 = "", string str6 = "", string str7 = "",
            int int1 = 0, int int2 = 0, int int3 = 0, int int4 = 0, int int5 = 0, int int6 = 0, int int7 = 0, int int8 = 0, int int9 = 0, bool sendNow = false)
        {
            EPTelemetry.Instance.PostTelemetry(type, str1, str2, str3, str4, str5, str6, str7, int1, int2, int3, int4, int5, int6, int7, int8, int9, null);
        }
    }
}
