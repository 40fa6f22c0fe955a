/*
 * Summarizes remediation requests per incident and posts one telemetry record for each busy
 * incident. CalculateAndSend groups requests by incident id. For groups larger than
 * REQUEST_THRESHOLD it builds an IncidentStats holding the overall session length and per-type
 * details for quarantine and terminate requests. SendTelemetry serializes that to JSON, splits the
 * text into chunks and places them in the record's string fields. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RemediationServiceContractLib;
using Telemetry;
using RemediationCommon.Misc;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper;

namespace RemediationCommon.Telemetry
{
    public static class StatisticsSender
    {
        /// <summary>
        /// A group needs at least 11 requests to be reported; groups of 10 or fewer are skipped.
        /// </summary>
        private const int REQUEST_THRESHOLD = 10;
        private static Type _source = typeof(StatisticsSender);

        public class RequestInfo
        {
            public Request Request;
            public string IncidentId;
            public string FilePath;
        }

        private class RequestTypeInfo
        {
            public int RequestCount;
            public int DuplicateRequestCount;
            public List<RequestDetails> RequestInfo;

            public RequestTypeInfo()
            {
                RequestInfo = new List<RequestDetails>();
            }
        }

        private class IncidentStats
        {
            public string IncidentId;
            public long SessionTime;
            public int TotalRequests;
            public RequestTypeInfo QuarantineRequests;
            public RequestTypeInfo TerminationRequests;

            public IncidentStats()
            {
                QuarantineRequests = new RequestTypeInfo();
                TerminationRequests = new RequestTypeInfo();
            }
        }

        /// <summary>
        /// Times are Unix milliseconds, or 0 when unset, and FN holds only the file name without
        /// its folder.
        /// </summary>
        private struct RequestDetails
        {
            public long RT; //Received Time
            public long ST; //Start Handling Time
            public long CT; //Completion Time
            public string FN; //File Name
        }

        public static void CalculateAndSend(IEnumerable<RequestInfo> requests)
        {
            IEnumerable<IGrouping<string, RequestInfo>> byIncidentRequests = requests.GroupBy(request => request.IncidentId);
            foreach (IGrouping<string, RequestInfo> grouping in byIncidentRequests.Where(r => r.Count() > REQUEST_THRESHOLD))
            {
                var incidentStats = new IncidentStats();
                incidentStats.IncidentId = grouping.FirstOrDefault().IncidentId;
                incidentStats.TotalRequests = grouping.Count();
                DateTime? minReceived = grouping.Min(r => r.Request.ReceivedTime);
                DateTime? maxCompleted = grouping.Max(r => r.Request.CompletedTime);
                // Min and Max skip null times and give null if all are null; the subtraction then
                // yields null and SessionTime becomes 0. For example, an earliest receipt at
                // 10:00:00 and a latest completion at 10:02:30 give 150 seconds.
                incidentStats.SessionTime = (long)((maxCompleted - minReceived)?.TotalSeconds ?? 0);

                // Requests of other types count toward TotalRequests but get no details.
                IEnumerable<RequestInfo> quarantines = grouping.Where(r => r.Request.Type == RequestType.Quarantine);
                AddRequestDetails(incidentStats.QuarantineRequests, quarantines);

                IEnumerable<RequestInfo> terminations = grouping.Where(r => r.Request.Type == RequestType.Terminate);
                AddRequestDetails(incidentStats.TerminationRequests, terminations);

                SendTelemetry(incidentStats);
            }
        }

        private static void AddRequestDetails(RequestTypeInfo stats, IEnumerable<RequestInfo> requests)
        {
            stats.RequestCount = requests.Count();
            // Counts distinct paths that occur more than once, not the extra requests. For
            // example, C:\A.exe, c:\a.exe and C:\b.exe give 1, and three copies of a single path
            // also give 1.
            stats.DuplicateRequestCount = requests.GroupBy(r => NormalizePath(r.FilePath)).Where(g => g.Count() > 1).Count();
            foreach (RequestInfo request in requests)
            {
                stats.RequestInfo.Add(new RequestDetails()
                {
                    RT = SafeGetTime(request.Request.ReceivedTime),
                    ST = SafeGetTime(request.Request.DateTime),
                    CT = SafeGetTime(request.Request.CompletedTime),
                    FN = Path.GetFileName(request.FilePath)
                });
            }
        }

        /// <summary>
        /// Resolves segments such as C:\x\..\a.exe to C:\a.exe and lowercases the result, so case
        /// and trailing backslashes don't split duplicates. Relative paths resolve against the
        /// current directory. Null or empty paths all map to the empty string and so count as
        /// duplicates of each other.
        /// </summary>
        private static string NormalizePath(string path)
        {
            //Removes redundant symbols from path
            if (!string.IsNullOrEmpty(path))
            {
                return Path.GetFullPath(path).TrimEnd('\\').ToLower();
            }
            return "";
        }

        private static long SafeGetTime(DateTime? time)
        {
            return time == null ? 0 : time.Value.ToUnixTimeInMilliseconds();
        }

        private static void SendTelemetry(IncidentStats incident)
        {
            if (JsonHelper.TrySerialize(incident, out string stats, false))
            {
                // Only the first seven chunks are placed into the record's fields; anything past
                // index 6 is not sent.
                var chunkedData = EPTelemetry.Instance.SplitData(stats);
                var data = new TelemetryData(TelemetryStatistics.IncidentStats)
                {
                    strField6 = chunkedData.SafeElementAt(0),
                    strField7 = chunkedData.SafeElementAt(1),
                    strField8 = chunkedData.SafeElementAt(2),
                    strField9 = chunkedData.SafeElementAt(3),
                    strField10 = chunkedData.SafeElementAt(4),
                    metaData1 = chunkedData.SafeElementAt(5),
                    metaData2 = chunkedData.SafeElementAt(6)
                };

                EPTelemetry.Instance.PostTelemetryAsync(data);
                CallbackLogManager.Instance.DebugFormat(_source, "Telemetry data {0}", data);
            }
            else
            {
                CallbackLogManager.Instance.WarnFormat(_source, "Could not serialize statistics data");
            }
        }
    }
}
