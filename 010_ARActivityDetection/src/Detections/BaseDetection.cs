/*
 * Generic base for a detection that scores events one at a time. Process runs the subclass's
 * ProcessInspection to get a count and records it in telemetry. When the Detection flag is set and
 * the count reaches the policy maximum, it raises DetectEvent with arguments built by the
 * subclass, and clears the detection if the subclass asks for that. After each event with a
 * non-zero count it prunes old state through a wrapper that logs failures. CalcRank is a separate
 * scoring path, active only under the Simulator flag, and it relies on the Count left by the last
 * Process call.
 */
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers.Logging;
using BackupAndRestoration.Interfaces;
using BackupAndRestoration.SystemInternalProcedures;
using System;

namespace ARActivityDetection.Detections
{
    public abstract class BaseDetection<T,J,R> : IDetection<T>
         where T : IBackupEntity
         where J : BaseDetectionPolicy<R>
    {
        #region private fields
       
        private bool _isDetectionFound;
        private  J _policy;

        #endregion
       
        public event EventHandler<DetectEventArgs> DetectEvent;
        
        //--- abstracts
        protected abstract int ProcessInspection(object sender, T args);
        protected abstract int MaxValueFromPolicy { get; }
        public abstract DetectionMode DetectionMode { get; }
        public abstract TriggerType TriggerType { get; }
        public abstract bool ClearDetect(T item);
        public abstract void ClearOldDetections();
        public abstract DetectEventArgs GetDetectArgs(T t);
        public abstract void Stop();
        /// <summary>
        /// Exceptions from the subclass's pruning are logged and not rethrown, so a pruning failure
        /// never aborts Process.
        /// </summary>
        public void InternalClearOldDetections()
        {
            try
            {
                ClearOldDetections();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.ERROR, GetType(), "InternalClearOldDetections is failed, error [{0}]", ex.ToString());
            }
        }

        public virtual bool IsDetectionFound
        { 
            get { return _isDetectionFound; }
        }
        public DetectionType DetectionType { get; set; }
        public virtual bool NeedClearDetect { get { return false; } }
        public virtual int Count { get; set; }
        public J Policy 
        {
            get { return _policy; }
            set { _policy = value; }
        }
        public const int MaxProcesses = 1000;
        /// <summary>
        /// DetectModifiedSpecificFolders uses MaxProcesses as the initial capacity of its
        /// per-process table and this value as the size at which pruning starts.
        /// </summary>
        public const int MaxProcessesStartClear = 850; // (MaxProcesses * 0.85)

        protected virtual int CalcRankInternal()
        {
            return 0;
        }

        public virtual void PolicyChangedEvent()
        {

        }

        /// <summary>
        /// Returns 0 unless the Simulator flag is set, the last Count is non-zero and the policy
        /// has at least one range rank. Otherwise it delegates to CalcRankInternal, which returns 0
        /// here. desc is written only for a positive rank; for example, Count 5 and rank 3 give
        /// {"Count"=5, "Rank"=3}.
        /// </summary>
        public virtual int CalcRank(object sender, T args, ref string desc)
        {
            int rank = 0;
          
            if (!DetectionType.HasFlag(DetectionType.Simulator))
                return rank;

            if (Count == 0)
                return rank;

            if (Policy.RangeRanks == null || Policy.RangeRanks.Count == 0)
                return rank;

            rank = CalcRankInternal();
            if (rank > 0)
                desc = string.Format("{{\"Count\"={0}, \"Rank\"={1}}}", Count, rank);

            return rank;
        }

        public BaseDetection(J policy, DetectionType detectionType)
        {
            this.Policy = policy;
            this.DetectionType = detectionType;
        }

        public virtual string GetProcessName(T args)
        {
            return args.ProccessPath;
        }
        public void Process(object sender, T args)
        {
            // Reset first so that IsDetectionFound reflects only this event.
            _isDetectionFound = false; 

            Count = ProcessInspection(sender, args);
            TelemetryData.SetMaxValue(TriggerType, Count, GetProcessName(args));
            // A zero count returns before pruning, so ClearOldDetections runs only after events
            // that scored.
            if (Count == 0)
                return;

            if(DetectionType.HasFlag(DetectionType.Detection))
            {
                // The comparison is inclusive: with a policy maximum of 10, a count of 10 triggers
                // and 9 does not.
                _isDetectionFound = (Count >= this.MaxValueFromPolicy);
                if (_isDetectionFound)
                {
                    // GetDetectArgs is only built when at least one handler is subscribed.
                    if (this.DetectEvent != null)
                    {
                        DetectEventArgs args1 = GetDetectArgs(args);
                        DetectEvent(this, args1);
                    }

                    if(NeedClearDetect)
                        ClearDetect(args);
                }
            }

            InternalClearOldDetections();
        }
    }
}
