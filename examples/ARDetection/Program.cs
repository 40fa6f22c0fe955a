using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ARActivityDetection;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Policy;
using BackupAndRestoration.Threading;
using static BackupAndRestoration.Globals.Enumerations;

namespace ARDetection
{
    /// <summary>
    /// Does the backup service's part for the detections: loads the policy, hands each backup
    /// event to them, prints each detection raised and stops them.
    /// Usage: ARDetection.exe policy.json events.txt
    /// events.txt: one event a line, "|"-separated: process id, process path, process creation
    /// time, backup time, folder, file name, backup file name, reason (Write, Delete, Rename,
    /// SkipAndNotify); lines starting with # are skipped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ARDetection.exe <policy.json> <events.txt>");
                return 2;
            }

            ManageBackupActivities detections = ManageBackupActivities.Instance;
            detections.DetectProcessEvent += (sender, e) => Console.WriteLine("DETECTION pid {0} ({1}) {2} [{3}]: {4}",
                e.DetectProcessData.ProcessID, e.DetectProcessData.ProccessPath, e.TriggerType, e.DetectionMode, e.DetectionDesc);
            ARPolicy.Instance.UpdatePolicy(File.ReadAllText(args[0]));

            int count = 0;
            foreach (string line in File.ReadLines(args[1]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                string[] f = line.Split('|').Select(field => field.Trim()).ToArray();
                detections.Detection(null, new BackupEntity
                {
                    ProcessID = f[0],
                    ProccessPath = f[1],
                    ProcessCreationTimeStamp = Epoch(f[2]),
                    BackupTimeStamp = Epoch(f[3]),
                    OriginalPath = f[4],
                    OriginalFileName = f[5],
                    BackupFileName = f[6],
                    BackupReason = (BackupReason)Enum.Parse(typeof(BackupReason), f[7], true),
                });
                count++;
            }

            Console.WriteLine("{0} backup events read", count);
            SystemState.StopSystem();
            return 0;
        }

        private static long Epoch(string time)
        {
            return EpochConverter.ConvertDateTimeToLong(DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
        }
    }
}
