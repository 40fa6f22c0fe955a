// Stand-in for Telemetry.EPTelemetry, the client that posts records to the vendor's telemetry
// cloud: each record becomes one line (time, record type, JSON of its fields) in the file named by
// appSettings "Telemetry.LogFile", by default telemetry.log beside the program.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EPNetUtils.Entities;
using EPNetUtils.Helper;
using Newtonsoft.Json;

namespace Telemetry
{
    public sealed class EPTelemetry
    {
        /// <summary>
        /// The longest text one field of a record carries.
        /// </summary>
        private const int MaxFieldLength = 4000;
        private static readonly object _lock = new object();

        public static readonly EPTelemetry Instance = new EPTelemetry();

        public static string LogFile
        {
            get
            {
                return ConfigurationManager.AppSettings["Telemetry.LogFile"]
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry.log");
            }
        }

        public Task PostTelemetryAsync(TelemetryData data)
        {
            return Task.Run(() => Write(data.type, data));
        }

        public void PostException(Exception exception, Enum type, string comment, string metaData)
        {
            PostTelemetryAsync(new TelemetryData(type) { strField8 = new JException(exception, comment).ToString(), metaData1 = metaData });
        }

        public void PostTelemetry(Enum type, string str1, string str2, string str3, string str4, string str5, string str6, string str7,
            int int1, int int2, int int3, int int4, int int5, int int6, int int7, int int8, int int9, string metaData = "")
        {
            Write(type, new { str1, str2, str3, str4, str5, str6, str7, int1, int2, int3, int4, int5, int6, int7, int8, int9, metaData });
        }

        /// <summary>
        /// Cuts text too long for one field into field-sized pieces.
        /// </summary>
        public List<string> SplitData(string data)
        {
            return StringHelper.SplitBySize(data, MaxFieldLength).ToList();
        }

        private static void Write(Enum type, object fields)
        {
            string line = string.Format("{0:o}\t{1}.{2}\t{3}", DateTime.UtcNow, type.GetType().Name, type, JsonConvert.SerializeObject(fields));
            lock (_lock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
