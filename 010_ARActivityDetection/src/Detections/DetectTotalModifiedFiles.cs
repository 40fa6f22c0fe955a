/*
 * Scores a process by the total number of files it has modified, with no time limit. Each process
 * key maps to a running Total that ProcessInspection increments and returns. The count is reset
 * only when ClearDetect removes the entry or ClearOldDetections trims it. CalcRankInternal maps
 * Count to a policy rank.
 */
using ARActivityDetection.Entities;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ARActivityDetection.Detections
{
    public class DetectTotalModifiedFiles : BaseDetection<BackupEntity, TotalModifiedFilesPolicy, RangRank<int>>
    {
        /// <summary>
        /// Keyed by process id plus creation timestamp; the reference-type DetectDetails lets Total
        /// be incremented in place.
        /// </summary>
        private Dictionary<ProcessKey, DetectDetails> processes = new Dictionary<ProcessKey, DetectDetails>(MaxProcesses);

        public DetectTotalModifiedFiles(TotalModifiedFilesPolicy policy, DetectionType detectionType) 
            : base(policy, detectionType)
        { }

        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            // A null entity scores 0 and creates no entry.
            if (args == null) return 0;

            DetectDetails details;
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);

            if (processes.TryGetValue(key, out details))
            {
                // A process with three backed-up files returns 1, 2 and 3 on successive calls.
                details.Total++;
            }
            else
            {
                details = new DetectDetails();
                details.Total = 1;
                processes.Add(key, details);
            }

            return details.Total;
        }

        public override bool ClearDetect(BackupEntity args)
        {
            if (args == null) return false;

            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            // Returns false when the process was not tracked; the next event for that process
            // starts again at 1.
            return processes.Remove(key);
        }

        protected override int MaxValueFromPolicy => this.Policy.MaxValueFromPolicy;

        public override DetectionMode DetectionMode => this.Policy.Mode;

        public override TriggerType TriggerType => TriggerType.TotalModifiedFiles;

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
            // Trimming starts only when there are at least MaxProcessesStartClear entries.
            if (processes.Count < MaxProcessesStartClear) return;

            //Kill 30% of records
            var removeItems = processes.ToList().OrderBy(item => item.Key.Time).Take((int)(processes.Count * 0.3));
            // Removes the oldest 30% by Key.Time from a ToList snapshot; the cast truncates, so
            // very small dictionaries lose nothing.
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
        /// The first policy range containing Count gives the rank; it is 0 if none matches.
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

        #region Inner Class
        /// <summary>
        /// Holds the running count for one process.
        /// </summary>
        private class DetectDetails
        {
            public int Total { get; set; }
        }
        #endregion
    }
}
