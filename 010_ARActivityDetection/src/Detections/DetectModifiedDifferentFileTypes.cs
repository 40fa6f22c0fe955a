/*
 * Scores a process by how many distinct file extensions it has modified. ProcessInspection records
 * the lowercased extension of each backed-up file in a per-process set and returns the size of
 * that set. ClearDetect drops one process's set. ClearOldDetections trims the oldest entries once
 * the dictionary grows past a threshold. CalcRankInternal maps Count to a policy rank.
 */
using ARActivityDetection.Entities;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using BackupAndRestoration.Extensions;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ARActivityDetection.Detections
{
    public class DetectModifiedDifferentFileTypes : BaseDetection<BackupEntity, ModifiedDifferentFileTypesPolicy, RangRank<int>>
    {
        /// <summary>
        /// Keyed by process id together with creation timestamp, so a reused PID starts a new
        /// entry; the initial capacity is MaxProcesses.
        /// </summary>
        private Dictionary<ProcessKey, HashSet<string>> processes = new Dictionary<ProcessKey, HashSet<string>>(MaxProcesses);

        public DetectModifiedDifferentFileTypes(ModifiedDifferentFileTypesPolicy policy, DetectionType detectionType) 
            : base(policy, detectionType)
        { }

        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            if (args == null) return 0;

            // OriginalFileName is not checked for null here, unlike in
            // DetectModifiedSpecificFileType.
            string extenssion = args.OriginalFileName.GetFileExtenssion(isToLower: true);
            HashSet<string> extList;
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);

            // For a process that writes a.docx, b.docx and then c.pdf, the returned counts are 1,
            // 1 and 2.
            if (processes.TryGetValue(key, out extList))
            {
                if (!extList.Contains(extenssion))
                    extList.Add(extenssion);
            }
            else
            {
                // The set compares case-insensitively, which adds to the lowercasing already done.
                extList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                extList.Add(extenssion);
                processes.Add(key, extList);
            }

            return extList.Count;
        }
        public override bool ClearDetect(BackupEntity args)
        {
            if (args == null) return false;

            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            // Returns false when the process was not tracked.
            return processes.Remove(key);
        }

        protected override int MaxValueFromPolicy => this.Policy.MaxValueFromPolicy;

        public override DetectionMode DetectionMode => this.Policy.Mode;

        public override TriggerType TriggerType => TriggerType.ModifiedDifferentFileTypes;

        public override DetectEventArgs GetDetectArgs(BackupEntity t)
        {
            return new DetectEventArgs()
            {
                TriggerType = this.TriggerType,
                DetectionMode = this.DetectionMode,
                DetectionDesc = string.Format("{0}:{1}", TriggerType, Count),
                DetectProcessData = t,
            };
        }

        public override void ClearOldDetections()
        {
            if (processes == null) return;
            // Nothing is removed until the dictionary holds at least MaxProcessesStartClear
            // entries.
            if (processes.Count < MaxProcessesStartClear) return;

            //Kill 30% of records
            var removeItems = processes.ToList().OrderBy(item => item.Key.Time).Take((int)(processes.Count * 0.3));
            // ToList takes a snapshot, so removing entries does not disturb the enumeration. The
            // oldest entries by Key.Time are removed, and the cast truncates: 1000 entries removes
            // 300, while 3 entries removes 0.
            int count = 0;
            foreach (var item in removeItems)
            {
                if (processes.Remove(item.Key))
                    count += 1;
            }
            Logger.Instance.Log(LogLevel.DEBUG, this.GetType(), "ClearOldDetections remove {0} items from dictionary", count);
        }
        public override void Stop()
        {
        }

        /// <summary>
        /// The first policy range containing Count gives the rank; it is 0 if no range matches.
        /// </summary>
        protected override int CalcRankInternal()
        {
            int rank = 0;
            foreach (RangRank<int> rankRange in Policy.RangeRanks)
            {
                if (rankRange.Range.ContainsValue(Count))
                {
                    rank = rankRange.Rank;
                    break;
                }
            }
            return rank;
        }
    }
}
