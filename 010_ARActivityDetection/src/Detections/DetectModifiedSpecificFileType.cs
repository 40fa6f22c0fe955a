/*
 * Scores a process by how many distinct extensions from the policy's Extenssions list it has
 * modified. Files whose extension is not in that list are ignored and score 0. For a matching
 * file, the extension is added to a per-process set and the set size is returned. GetDetectArgs
 * lists the collected extensions in the description. Entries are cleared per process or trimmed by
 * age, as in the other per-process detections.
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
using System.Text;

namespace ARActivityDetection.Detections
{
    public class DetectModifiedSpecificFileType : BaseDetection<BackupEntity, ModifiedSpecificFileTypePolicy, RangRank<int>>
    {
        /// <summary>
        /// Keyed by process id plus creation timestamp; each value holds the distinct policy
        /// extensions seen for that process.
        /// </summary>
        private Dictionary<ProcessKey, HashSet<string>> processes = new Dictionary<ProcessKey, HashSet<string>>(MaxProcesses);

        public DetectModifiedSpecificFileType(ModifiedSpecificFileTypePolicy policy, DetectionType detectionType) 
            : base(policy, detectionType)
        { }

        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            if (args == null) return 0;
            // A null or empty file name scores 0 before any extension is extracted.
            if (String.IsNullOrEmpty(args.OriginalFileName)) return 0;

            string extenssion = args.OriginalFileName.GetFileExtenssion(isToLower: true);
            List<string> extenssions = Policy.Extenssions;
            // The extension is lowercased, and List.Contains uses the default case-sensitive
            // comparison, so only lowercase policy entries can match; a null list matches nothing.
            if (extenssions == null || !extenssions.Contains(extenssion))
                return 0;

            HashSet<string> extList;
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);

            // HashSet.Add ignores repeats. With two extensions in the policy, writing one of them
            // twice and then the other returns 1, 1 and 2.
            if (processes.TryGetValue(key, out extList))
                extList.Add(extenssion);
            else
            {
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
            return processes.Remove(key);
        }

        protected override int MaxValueFromPolicy => this.Policy.MaxValueFromPolicy;

        public override DetectionMode DetectionMode => this.Policy.Mode;

        public override TriggerType TriggerType => TriggerType.ModifiedSpecificFileType;

        public override DetectEventArgs GetDetectArgs(BackupEntity t)
        {
            // If the process is not tracked, the extension part of the description is empty.
            HashSet<string> extenssions;
            StringBuilder exts = new StringBuilder();
            ProcessKey key = new ProcessKey(t.ProcessID, t.ProcessCreationTimeStamp);

            if (processes.TryGetValue(key, out extenssions))
            {
                foreach(string ext in extenssions)
                {
                    // Each extension is followed by ", ", so the description looks like
                    // "Type:Count;ext1, ext2, " and keeps a trailing separator.
                    exts.AppendFormat("{0}, ", ext);
                }
            }

            return new DetectEventArgs()
            {
                TriggerType = this.TriggerType,
                DetectionMode = this.DetectionMode,
                DetectionDesc = string.Format("{0}:{1};{2}", TriggerType, Count, exts.ToString()),
                DetectProcessData = t,
            };
        }
        public override void ClearOldDetections()
        {
            if (processes == null) return;
            // No trimming happens below MaxProcessesStartClear entries.
            if (processes.Count < MaxProcessesStartClear) return;

            //Kill 30% of records
            var removeItems = processes.ToList().OrderBy(item => item.Key.Time).Take((int)(processes.Count * 0.3));
            // Removes the oldest 30% by Key.Time, truncated toward zero; entries are taken from a
            // ToList snapshot, so removing them does not disturb the loop.
            int count = 0;
            foreach (var item in removeItems)
            {
                if (processes.Remove(item.Key))
                    count += 1;
            }
            Logger.Instance.Log(LogLevel.DEBUG, this.GetType(), "ClearOldDetections remove {0} items from dictionary", count);
        }
        public override void Stop()
        { }

        /// <summary>
        /// The first policy range containing Count wins; the rank is 0 when none matches.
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
