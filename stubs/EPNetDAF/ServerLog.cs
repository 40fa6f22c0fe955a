// Stand-in for what EPNetDAF sends to the management server (logs, forensics incidents, blade
// payloads): each call becomes one line in server.log in the policy folder (tab-separated:
// time, kind, then the call's values), and is accepted.
using System;
using System.Collections.Generic;
using System.IO;

namespace EPNetDAF
{
    public enum LogConvertorAction { Detect, Prevent, Reconstruct }

    public enum PayloadType { Xml }

    public enum ForensicsincidentType { Download }

    public sealed partial class DAFBridge
    {
        private static readonly object _serverLogLock = new object();

        private bool Record(string kind, params object[] values)
        {
            string line = DateTime.UtcNow.ToString("o") + "\t" + kind + "\t" + string.Join("\t", values);
            lock (_serverLogLock)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(Path.Combine(_folder, "server.log"), line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
            }
            return true;
        }

        public bool SendDataToLogServer(int eventId, string eventName, LogConvertorSeverity severity, string productName, string description, IEnumerable<string> fields)
        {
            return Record("log", eventId, eventName, severity, productName, description, string.Join("|", fields));
        }

        public bool ReportIncident(string incidentId, ForensicsincidentType type, string path, string action, string protectionName, long timeStamp, int hitCount, string message)
        {
            return Record("incident", incidentId, type, path, action, protectionName, timeStamp, hitCount, message);
        }

        public bool SendBladePayload(PayloadType type, string payload)
        {
            return Record("payload", type, payload);
        }
    }
}
