using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RemediationProxyLib;
using RemediationServiceContractLib;

namespace RemediationClient
{
    /// <summary>
    /// Sends one request to the running remediation service through RemediationProxy, as its
    /// clients do, and prints what comes back.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: RemediationClient.exe quarantine PATH [INCIDENT [check-reputation]] | stream FILE [INCIDENT] | delete PATH | " +
            "restore QUARANTINE_ID [delete] | delete-quarantined QUARANTINE_ID | delete-all | terminate PID [INCIDENT] | " +
            "list INCIDENT | get QUARANTINE_ID";

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            string incident = args.Length > 2 ? args[2] : "example-incident";
            RemediationProxy.Initialize(ClientIdentifier.EndPointSecurityAgent);
            var proxy = new RemediationProxy();
            var outcome = new ManualResetEvent(false);
            RemediationCallback print = info =>
            {
                Console.WriteLine("RequestId={0} Status={1} ClientId={2} QuarantineId={3} IncidentId={4} ErrorMessage={5} ReceivedTime={6:u} CompletedTime={7:u}",
                    info.RequestId, info.Status, info.ClientId, info.QuarantineId, info.IncidentId, info.ErrorMessage, info.ReceivedTime, info.CompletedTime);
                outcome.Set();
            };
            long requestId;
            switch (args[0])
            {
                case "quarantine":
                    // The agent's clients ignore reputation; check-reputation lets the service ask it.
                    bool ignoreReputation = args.Length < 4 || args[3] != "check-reputation";
                    requestId = proxy.RemediateFile(Path.GetFullPath(args[1]), RemediationType.Quarantine, incident, ignoreReputation, print);
                    break;
                case "stream":
                    requestId = proxy.RemediateFileStream(Path.GetFileName(args[1]), File.ReadAllBytes(args[1]), incident, print);
                    break;
                case "delete":
                    requestId = proxy.DeleteFile(Path.GetFullPath(args[1]), true, print);
                    break;
                case "restore":
                    var flags = FileRestoreFlags.OverwriteDestIfExist | (args.Length > 2 && args[2] == "delete" ? FileRestoreFlags.DeleteQuarantine : FileRestoreFlags.None);
                    requestId = proxy.RestoreFile(long.Parse(args[1]), null, flags, print);
                    break;
                case "delete-quarantined":
                    requestId = proxy.DeleteQuarantinedFile(long.Parse(args[1]), print);
                    break;
                case "delete-all":
                    requestId = proxy.DeleteAllQuarantinedFiles(print);
                    break;
                case "terminate":
                    // The process's start time in milliseconds since 1970 (UTC) goes with its id;
                    // a process that is gone is left for the service to report.
                    int pid = int.Parse(args[1]);
                    long creationTime = 0;
                    try
                    {
                        creationTime = new DateTimeOffset(Process.GetProcessById(pid).StartTime).ToUnixTimeMilliseconds();
                    }
                    catch (ArgumentException)
                    {
                    }
                    requestId = proxy.TerminateProcess(pid, creationTime, incident, true, print);
                    break;
                case "list":
                    long[] ids;
                    proxy.GetQuarantineListByIncidentId(args[1], out ids);
                    Console.WriteLine("Quarantine ids of incident {0}: {1}", args[1], string.Join(" ", ids));
                    return 0;
                case "get":
                    Quarantine entry = null;
                    proxy.GetQuarantineById(long.Parse(args[1]), ref entry);
                    if (entry == null)
                    {
                        Console.WriteLine("No quarantine {0}", args[1]);
                        return 1;
                    }
                    Console.WriteLine("Quarantine {0}: OriginalPath={1} ArchivePath={2} Size={3} ClientID={4} MachineName={5} RestoreId={6} DeleteId={7}",
                        entry.RequestId, entry.OriginalPath, entry.ArchivePath, entry.Size, entry.ClientID, entry.MachineName, entry.RestoreId, entry.DeleteId);
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
            Console.WriteLine("Sent request {0}", requestId);
            if (!outcome.WaitOne(TimeSpan.FromMinutes(1)))
            {
                Console.WriteLine("No outcome within a minute");
                return 1;
            }
            RemediationProxy.Deinitialize();
            return 0;
        }
    }
}
