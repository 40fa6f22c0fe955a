/*
 * Scores each backup activity against a list of detection objects and raises detection events,
 * each combination reported once. A derived class supplies the detections, the policy threshold
 * and mode, and the set that remembers reported detections. The constructor wires each detection's
 * DetectEvent, the policy-change event and the system stop event. Detection records the process,
 * runs and ranks every active detection, sums the ranks into a JSON-like description and, when the
 * sum reaches the threshold, routes a Ranking event through DetectProcessEventFound. The process
 * tracking table persists across calls and is trimmed after each analysed activity by
 * ClearOldDetections.
 */
namespace ARActivityDetection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;

    using Entities;

    using BackupAndRestoration.Interfaces;
    using BackupAndRestoration.Entities;
    using BackupAndRestoration.Policy;
    using BackupAndRestoration.Globals;
    using BackupAndRestoration.Threading;

    using Logger = BackupAndRestoration.Helpers.Logging.Logger;
    using LogLevel = BackupAndRestoration.Helpers.Logging.LogLevel;

    public abstract partial class BaseManageDetections<T> : IManageDetections<BackupEntity> where T : IDetection<BackupEntity>
    {
        /// <summary>
        /// Filled from GetDetectionsToRun in the constructor; a null list makes Detection and Stop
        /// return at once.
        /// </summary>
        protected List<T> lstDetections;
        /// <summary>
        /// Processes seen so far, each key mapped to itself so the stored FirstSighting can be read.
        /// </summary>
        protected Dictionary<ProcessKey, ProcessKey> trackProcesses;
        public event EventHandler<DetectEventArgs> DetectProcessEvent;
        public event EventHandler<DetectEventArgs> DetectFileEvent;
        /// <summary>
        /// Used only as the initial capacity of trackProcesses; the table is trimmed once it holds
        /// MaxProcessesStartClear entries.
        /// </summary>
        public const int MaxProcesses = 1000;
        /// <summary>
        /// Size at which ClearOldDetections starts evicting the oldest 30% of tracked processes.
        /// </summary>
        public const int MaxProcessesStartClear = 850;
        
        public BaseManageDetections()
        {
            this.trackProcesses = new Dictionary<ProcessKey, ProcessKey>(MaxProcesses);

            // GetDetectionsToRun is virtual and runs inside the base constructor, so an override
            // must not rely on state set by the derived constructor body.
            this.lstDetections = this.GetDetectionsToRun();
            if (this.lstDetections != null)
            {
                foreach (T detection in this.lstDetections)
                {
                    Logger.Instance.Log(LogLevel.DEBUG, this.GetType(), "ManageBackupActivities is initialize type {0}", detection.GetType().ToString());
                    // A detection's own events reach DetectProcessEventFound, so they get the same
                    // prefix, FirstSighting and one-time reporting as Ranking events.
                    detection.DetectEvent += new EventHandler<DetectEventArgs>(this.DetectProcessEventFound);
                }
            }

            // Policy refreshes go to the derived Instance_PolicyChangedEvent, which in
            // ManageBackupActivities is what sets IsPolicyInit.
            ARPolicy.Instance.PolicyChangedEvent += new ARPolicy.PolicyChanged(this.Instance_PolicyChangedEvent);
            SystemState.StopSysteEvent += new SystemState.StopSystemDelegate(this.Stop);
        }

        /// <summary>
        /// Keys of process id, creation time and trigger type already reported; the derived class
        /// owns the set, and the event methods consult it so each combination is raised once.
        /// </summary>
        protected abstract HashSet<ProcessKey> ProcessesDetectsFound
        {
            get;
        }

        /// <summary>
        /// the value that needs to be achieved in order to perform a finding of detection
        /// </summary>
        protected abstract int MaxValueFromPolicy
        {
            get;
        }

        public abstract Enumerations.DetectionMode DetectionMode { get; }

        /// <summary>
        /// Text placed before every DetectionDesc; null formats as an empty string, leaving the
        /// description unchanged.
        /// </summary>
        public virtual string DetectDescPrefix
        {
            get
            {
                return null;
            }
        }

        public abstract List<T> GetDetectionsToRun();

        /// <summary>
        /// Looks up by process id and creation time and returns the stored instance with its
        /// original FirstSighting, or null when the process was never seen or was evicted.
        /// </summary>
        public ARActivityDetection.Entities.ProcessKey GetCurrentProcess(BackupAndRestoration.Entities.BackupEntity args)
        {
            ProcessKey key = new ProcessKey(
                                            args.ProcessID, args.ProcessCreationTimeStamp);

            ProcessKey value = null;
            if (this.trackProcesses.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Adds the process only once, so a repeat call keeps the FirstSighting stamped when the
        /// first key was built.
        /// </summary>
        public void SetCurrentProcess(BackupAndRestoration.Entities.BackupEntity args)
        {
            ProcessKey key = new ProcessKey(
                args.ProcessID,
                args.ProcessCreationTimeStamp);

            if (!this.trackProcesses.ContainsKey(key))
            {
                this.trackProcesses.Add(key, key);
            }
        }

        /// <summary>
        /// Returns 0 when the process is not tracked, for example after ClearOldDetections removed
        /// it.
        /// </summary>
        public long FirstSighting(BackupAndRestoration.Entities.BackupEntity args)
        {
            ProcessKey processKey = this.GetCurrentProcess(args);
            if (processKey == null)
            {
                return 0;
            }

            return processKey.FirstSighting;
        }

        protected abstract void Instance_PolicyChangedEvent();

        public abstract bool IsPolicyInit { get; set; }

        /// <summary>
        /// Entry point for each backup activity; does nothing until IsPolicyInit is true or when no
        /// detection list exists.
        /// </summary>
        public virtual void Detection(object sender, BackupAndRestoration.Entities.BackupEntity args)
        {
            if (this.IsPolicyInit == false)
            {
                return;
            }

            if (this.lstDetections == null)
            {
                return;
            }

            // Activities whose backup reason is skip-and-notify are logged and neither analysed
            // nor tracked.
            if (Enumerations.IsBackupSkipAndNotify(args.BackupReason))
            {
                Logger.Instance.Log(LogLevel.DEBUG, this.GetType(), "Start analyze PID {0}", args.ProcessID);
                return;
            }

            // Save this process in the memory table for keep track on it
            this.SetCurrentProcess(args);

            int detectRank = 0;
            StringBuilder sbAllDetectsDesc = new StringBuilder();
            // The description starts as "Ranking"{ and each contributing detection appends
            // "TriggerType":[desc], so two hits give "Ranking"{"MBR":[a],"DummyPotFiles":[b]}.
            sbAllDetectsDesc.AppendFormat("\"{0}\"{{", Enumerations.TriggerType.Ranking);

            foreach (var detection in this.lstDetections)
            {
                if (detection.DetectionMode == Enumerations.DetectionMode.Ignore)
                {
                    continue;
                }

                // Looked up per detection; a matching exclusion whose DetectionsTypesActivate
                // flags include this detection's trigger type skips that detection for this path.
                SpecialFolderExclusions sfe = ARPolicy.Instance.SearchFolderExclusion(args.OriginalPath);

                if (sfe != null && sfe.DetectionsTypesActivate.HasFlag(detection.TriggerType))
                {
                    continue;
                }

                // Process runs before CalcRank, so the rank reflects the activity just processed.
                detection.Process(sender, args);

                string detectDescJSON = null;

                int detectTriggerTypeRank = detection.CalcRank(sender, args, ref detectDescJSON);

                // Zero or negative ranks add neither to the sum nor to the description.
                if (detectTriggerTypeRank > 0)
                {
                    sbAllDetectsDesc.AppendFormat("\"{0}\":[{1}],",
                        detection.TriggerType,
                        detectDescJSON
                        );

                    detectRank += detectTriggerTypeRank;
                }
            }

            // Drops the trailing comma of the last entry; when nothing contributed the last
            // character is '{' and the result is "Ranking"{}.
            if (sbAllDetectsDesc[sbAllDetectsDesc.Length - 1] == ',')
            {
                sbAllDetectsDesc.Remove(sbAllDetectsDesc.Length - 1, 1);
            }

            sbAllDetectsDesc.Append("}");

            // Example: ranks 3 and 4 give detectRank 7, which fires when MaxValueFromPolicy is 7
            // or less; the manager's own Ignore mode suppresses the Ranking event regardless of
            // rank.
            if (this.DetectionMode != Enumerations.DetectionMode.Ignore && detectRank >= this.MaxValueFromPolicy)
            {
                DetectEventArgs eventArgs = new DetectEventArgs()
                {
                    TriggerType = Enumerations.TriggerType.Ranking,
                    DetectionMode = this.DetectionMode,
                    DetectionDesc = sbAllDetectsDesc.ToString(),
                    DetectProcessData = args
                };

                this.DetectProcessEventFound(null, eventArgs);
            }

            // Runs after every analysed activity, so the tracking table is trimmed as soon as it
            // reaches the threshold.
            InternalClearOldDetections();
        }

        /// <summary>
        /// Wired to the system stop event in the constructor and forwarded to every detection.
        /// </summary>
        public virtual void Stop()
        {
            if (this.lstDetections == null)
            {
                return;
            }

            this.lstDetections.ForEach(detection => { detection.Stop(); });
        }

        /// <summary>
        /// Handles both detection events and Ranking results: Ignore-mode results are dropped, the
        /// prefix is prepended and FirstSighting is filled before publishing.
        /// </summary>
        public virtual void DetectProcessEventFound(object sender, DetectEventArgs args)
        {
            if (args.DetectionMode == Enumerations.DetectionMode.Ignore)
            {
                return;
            }

            // The args object is changed in place, so the caller's DetectEventArgs also carries
            // the prefix afterwards.
            args.DetectionDesc = string.Format("{0}{1}",
               this.DetectDescPrefix,
               args.DetectionDesc);


            args.FirstSighting = this.FirstSighting(args.DetectProcessData);


            EventHandler<DetectEventArgs> detectProcessEvent = this.DetectProcessEvent;
            // With no subscriber nothing is recorded, so a later subscriber still receives the
            // first occurrence.
            if (detectProcessEvent != null)
            {
                var detectInfo = new ProcessKey(args.DetectProcessData.ProcessID,args.DetectProcessData.ProcessCreationTimeStamp, args.TriggerType);

                // The key includes the trigger type, so a process is reported once per trigger
                // type; ClearOldDetections does not touch this set.
                if (!this.ProcessesDetectsFound.Contains(detectInfo))
                {
                    this.ProcessesDetectsFound.Add(detectInfo);
                detectProcessEvent.Invoke(null, args);
                }
            }
        }

        public virtual void DetectFileEventFound(object sender, DetectEventArgs args)
        {
            if (args.DetectionMode == Enumerations.DetectionMode.Ignore)
            {
                return;
            }
            args.DetectionDesc = string.Format("{0}{1}",
              this.DetectDescPrefix,
               args.DetectionDesc);

            EventHandler<DetectEventArgs> detectFilesEvent = this.DetectFileEvent;
            if (detectFilesEvent != null)
            {
                var detectInfo = new ProcessKey(args.DetectProcessData.ProcessID, args.DetectProcessData.ProcessCreationTimeStamp, args.TriggerType);
                if (!this.ProcessesDetectsFound.Contains(detectInfo))
                {
                    // Only Stop-mode file detections are remembered, so other modes raise
                    // DetectFileEvent on every call; the set is shared with
                    // DetectProcessEventFound, so a remembered key also suppresses a later process
                    // event with the same trigger type, and the reverse.
                    if (args.DetectionMode == Enumerations.DetectionMode.Stop)
                    {
                        this.ProcessesDetectsFound.Add(detectInfo);
                    }

                    detectFilesEvent.Invoke(null, args);
                }
            }
        }

        /// <summary>
        /// Keeps a failure while trimming from escaping Detection; the error is logged instead.
        /// </summary>
        public void InternalClearOldDetections()
        {
            try
            {
                this.ClearOldDetections();
            }
            catch (Exception ex)
            {
                BackupAndRestoration.Helpers.Logging.Logger.Instance.Log(BackupAndRestoration.Helpers.Logging.LogLevel.ERROR, this.GetType(), "InternalClearOldDetections is failed, error [{0}]", ex.ToString());
            }
    }

        public virtual void ClearOldDetections()
        {
            if (trackProcesses == null)
            {
                return;
            }

            if (this.trackProcesses.Count < MaxProcessesStartClear)
            {
                return;
            }
            int count = 0;
            // Sorted by process creation time (Key.Time), not FirstSighting; ToList takes a
            // snapshot, so the removals below don't alter the sequence being enumerated.
            var orderedByTime = this.trackProcesses.ToList().OrderBy(item => item.Key.Time);

            // Example: 850 tracked entries give (int)(850 * 0.3) = 255 removals, leaving 595.
            IEnumerable<KeyValuePair<ProcessKey, ProcessKey>> selected = orderedByTime.Take((int)(this.trackProcesses.Count * 0.3));

            foreach (var item in selected)
            {
                bool isOk = this.trackProcesses.Remove(item.Key);
                if (isOk)
                {
                    count++;
                }
            }

            BackupAndRestoration.Helpers.Logging.Logger.Instance.Log(BackupAndRestoration.Helpers.Logging.LogLevel.DEBUG, this.GetType(), "ClearOldDetections remove {0} items from dictionary", count);
        }
    }
}
