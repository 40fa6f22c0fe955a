using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuarantineOperationsLib;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationServiceLib.Helper
{
    internal static class RequestHandlerHelper
    {
        /// <summary>
        /// The path the file had before the quarantine request quarantineId; null when there is no
        /// such request.
        /// </summary>
        public static string GetOriginalFilePath(RemediationDB db, long quarantineId)
        {
            Request request;
            try
            {
                db.GetRequest(quarantineId, out request);
            }
            catch (Exception)
            {
                return null;
            }
            return request.GetOriginalFilePath();
        }

        /// <summary>
        /// Ends each process after its false-positive check; a process flagged as a false positive
        /// stops the rest (FalsePositiveTerminationException), a process that does not end is
        /// reported after all were tried.
        /// </summary>
        public static void TerminateProcessHelper(IEnumerable<Process> processes, bool ignoreReputation)
        {
            var failed = new List<int>();
            foreach (var process in processes)
            {
                if (!QuarantineOperations.TerminateProcess(process, ignoreReputation))
                {
                    failed.Add(process.Id);
                }
            }
            if (failed.Count != 0)
            {
                throw new ProcessTerminationFailureException(string.Format("Failed to terminate the processes {0}", string.Join(", ", failed)));
            }
        }
    }
}
