/*
 * Provides the single silent detection manager, reading its ranking threshold and mode from the
 * SilentDetections section of ARPolicy and prefixing every description with a silent marker. It
 * starts with no detections, so each analysed activity ranks 0 and yields a description of
 * "Ranking"{}. A Ranking event is raised only when the mode isn't Ignore and MaxValueFromPolicy is
 * 0 or less.
 */
namespace ARActivityDetection
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using Entities;

    using Detections;

    using BackupAndRestoration.Interfaces;
    using BackupAndRestoration.Entities;
    using BackupAndRestoration.Policy;
    using BackupAndRestoration.Entities.Policy;

    using Globals = BackupAndRestoration.Globals;
    using Logger = BackupAndRestoration.Helpers.Logging.Logger;
    using LogLevel = BackupAndRestoration.Helpers.Logging.LogLevel;

    public class ManageBackupSilentActivities : BaseManageDetections<IDetection<BackupEntity>>
    {
        /// <summary>
        /// Volatile so the double-checked lock in Instance publishes a fully constructed object.
        /// </summary>
        static volatile ManageBackupSilentActivities _self;

        private HashSet<ProcessKey> _processesDetectsFound = new HashSet<ProcessKey>();

        ManageBackupSilentActivities()
        {
        }

        /// <summary>
        /// The first check skips the lock once the instance exists; the second, under _sync, keeps
        /// concurrent first callers from building two instances.
        /// </summary>
        public static ManageBackupSilentActivities Instance
        {
            get
            {
                if (_self == null)
                {
                    lock (_sync)
                    {
                        if (_self == null)
                        {
                            _self = new ManageBackupSilentActivities();
                        }
                    }
                }

                return _self;
            }
        }

        /// <summary>
        /// An empty list is not null, so Detection still runs its guards, tracks the process and
        /// clears old entries.
        /// </summary>
        public override List<IDetection<BackupEntity>> GetDetectionsToRun()
        {
            return new List<IDetection<BackupEntity>>();
        }

        protected override int MaxValueFromPolicy
        {
            get
            {
                return ARPolicy.Instance.SilentDetections.Ranking.MaxValueFromPolicy;
            }
        }

        public override Globals.Enumerations.DetectionMode DetectionMode
        {
            get
            {
                return ARPolicy.Instance.SilentDetections.Ranking.Mode;
            }
        }

        /// <summary>
        /// Prepended by the base event methods, giving "(Silent detection) " followed by the
        /// Ranking description.
        /// </summary>
        public override string DetectDescPrefix
        {
            get
            {
                return "(Silent detection) ";
            }
        }

        public override bool IsPolicyInit { get; set; }

        /// <summary>
        /// The switch covers four silent trigger types and assigns the matching SilentDetections
        /// section before each detection's PolicyChangedEvent.
        /// </summary>
        protected override void Instance_PolicyChangedEvent()
        {
            if (this.lstDetections != null)
            {
                // With the empty list from GetDetectionsToRun the loop body never runs, so this
                // method leaves IsPolicyInit unchanged.
                foreach (IDetection<BackupEntity> detection in this.lstDetections)
                {
                    switch (detection.TriggerType)
                    {
                        case Globals.Enumerations.TriggerType.ModifiedFilesPerMinute:
                            (detection as DetectModifiedFilesPerMinute).Policy = ARPolicy.Instance.SilentDetections.ModifiedFilesPerMinute;
                            break;

                        case Globals.Enumerations.TriggerType.TotalModifiedFiles:
                            (detection as DetectTotalModifiedFiles).Policy = ARPolicy.Instance.SilentDetections.TotalModifiedFiles;
                            break;

                        case Globals.Enumerations.TriggerType.ModifiedDifferentFileTypes:
                            (detection as DetectModifiedDifferentFileTypes).Policy = ARPolicy.Instance.SilentDetections.ModifiedDifferentFileTypes;
                            break;

                        case Globals.Enumerations.TriggerType.ModifiedSpecificFileType:
                            (detection as DetectModifiedSpecificFileType).Policy = ARPolicy.Instance.SilentDetections.ModifiedSpecificFileType;
                            break;
                    }
                    try
                    {
                        detection.PolicyChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, typeof(ARPolicy), "PolicyChangedEvent is failed", ex);
                    }
                    finally
                    {
                        // Runs for each detection, even after a logged failure.
                        this.IsPolicyInit = true;
                    }
                }
            }
        }

        protected override HashSet<ProcessKey> ProcessesDetectsFound { get { return this._processesDetectsFound; } }

        private static object _sync = new object();
    }
}
