/*
 * Counts a backup event as an MBR hit when its BackupFileName equals "MBR", ignoring case under
 * the current culture; any other name scores 0. It keeps no per-process state, so clearing and
 * stopping do nothing. The rank is taken from the first policy range that contains Count, which
 * the base class holds.
 */
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using static BackupAndRestoration.Globals.Enumerations;

namespace ARActivityDetection.Detections
{
    public class DetectMBR : BaseDetection<BackupEntity, MBRPolicy, RangRank<int>>
    {
        public DetectMBR(MBRPolicy policy, DetectionType detectionType) : base(policy, detectionType)
        { }

        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            // A null entity or a null file name scores 0 rather than throwing.
            if (args == null || args.BackupFileName == null) return 0;

            if (args.BackupFileName.Equals("MBR", System.StringComparison.CurrentCultureIgnoreCase))
                return 1;

            return 0;
        }

        protected override int MaxValueFromPolicy => Policy.MaxValueFromPolicy;

        public override DetectionMode DetectionMode => Policy.Mode;

        public override TriggerType TriggerType => TriggerType.MBR;

        /// <summary>
        /// Always true because nothing is stored per item.
        /// </summary>
        public override bool ClearDetect(BackupEntity item)
        { return true; }

        public override void ClearOldDetections()
        {
        }

        public override DetectEventArgs GetDetectArgs(BackupEntity t)
        {
            return new DetectEventArgs()
            {
                TriggerType = this.TriggerType,
                DetectionMode = this.DetectionMode,
                DetectionDesc = string.Format("{0}:{1};", TriggerType, Count),
                DetectProcessData = t,
            };
        }

        public override void Stop()
        {
        }

        /// <summary>
        /// Ranges are checked in policy order and the first one containing Count wins; if none
        /// matches, the rank is 0.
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
