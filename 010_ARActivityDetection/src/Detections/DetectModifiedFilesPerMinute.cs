/*
 * Scores a process by how many files it modified within a fixed one-minute window. Each process
 * key maps to a DetectDetails that holds the window start and the count within it.
 * ProcessInspection either increments that count or restarts the window, and returns the count.
 * ClearDetect and ClearOldDetections remove entries in the same way as the other per-process
 * detections. CalcRankInternal maps Count to a policy rank.
 */
using ARActivityDetection.Entities;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ARActivityDetection.Detections
{
    public class DetectModifiedFilesPerMinute : BaseDetection<BackupEntity, ModifiedFilesPerMinutePolicy, RangRank<int>>
    {
        /// <summary>
        /// Keyed by process id plus creation timestamp; DetectDetails is a class, so changing the
        /// value returned by TryGetValue updates the stored entry in place.
        /// </summary>
        private Dictionary<ProcessKey, DetectDetails> processes = new Dictionary<ProcessKey, DetectDetails>(MaxProcesses);

        public DetectModifiedFilesPerMinute(ModifiedFilesPerMinutePolicy policy, DetectionType detectionType) 
            : base(policy, detectionType)
        { }

        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            // A null entity scores 0 and does not create an entry.
            if (args == null) return 0;

            DetectDetails details;
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);

            if (processes.TryGetValue(key, out details))
            {
                // The window is tumbling, not sliding. With events at seconds 0, 10 and 59 the
                // results are 1, 2 and 3. An event at second 61 is 61 seconds past the start, so
                // the window restarts there with Total 1. A timestamp earlier than the window
                // start gives a negative difference and is counted in the current window.
                if (EpochConverter.ConvertLongToDateTime(args.BackupTimeStamp).Subtract(details.time).TotalSeconds < 60)
                    details.Total += 1;
                else
                {
                    details.time = EpochConverter.ConvertLongToDateTime(args.BackupTimeStamp);
                    details.Total = 1;
                }
            }                
            else
            {
                // The first event of a process opens its window at that event's BackupTimeStamp.
                details = new DetectDetails();
                details.time = EpochConverter.ConvertLongToDateTime(args.BackupTimeStamp);
                details.Total = 1;
                processes.Add(key, details);
            }

            return details.Total;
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

        public override TriggerType TriggerType => TriggerType.ModifiedFilesPerMinute;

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
            // Below MaxProcessesStartClear entries nothing is trimmed.
            if (processes.Count < MaxProcessesStartClear) return;

            //Kill 30% of records
            var removeItems = processes.ToList().OrderBy(item => item.Key.Time).Take((int)(processes.Count * 0.3));
            // The oldest 30% by Key.Time are removed, truncated toward zero; ToList takes a
            // snapshot first so the dictionary can be changed while the loop runs.
            int count = 0;
            foreach(var item in removeItems)
            {
                if (processes.Remove(item.Key))
                    count += 1;                
            }
            Logger.Instance.Log(LogLevel.DEBUG, this.GetType(), "ClearOldDetections remove {0} items from dictionary", count);
        }

        public override void Stop()
        {}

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

        #region Inner Class
        /// <summary>
        /// time is the start of the current one-minute window and Total is the number of events
        /// counted since then.
        /// </summary>
        class DetectDetails
        {
            public DateTime time { get; set; }
            public int Total { get; set; }
        }
        #endregion
    }
}
