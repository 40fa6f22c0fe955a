/*
 * Provides the single regular detection manager, with five detections built from the Detections
 * section of ARPolicy. The ranking threshold and mode are read from that section's Ranking entry
 * on every access. Each policy change pushes the refreshed per-detection policies back into the
 * existing detection objects, and reported detections are remembered in a private set handed to
 * the base class.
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

    public class ManageBackupActivities : BaseManageDetections<IDetection<BackupEntity>>
    {
        /// <summary>
        /// Volatile so the double-checked lock in Instance publishes a fully constructed object.
        /// </summary>
        static volatile ManageBackupActivities _self;

        /// <summary>
        /// Backs ProcessesDetectsFound; entries are added by the base event methods and nothing in
        /// this class removes them.
        /// </summary>
        private HashSet<ProcessKey> _processesDetectsFound = new HashSet<ProcessKey>();

        ManageBackupActivities()
        {
        }

        /// <summary>
        /// Double-checked locking: the unlocked check avoids taking _sync once the instance exists,
        /// and the second check under the lock stops two threads from both constructing it.
        /// </summary>
        public static ManageBackupActivities Instance
        {
            get
            {
                if (_self == null)
                {
                    lock (_sync)
                    {
                        if (_self == null)
                        {
                            _self = new ManageBackupActivities();
                        }
                    }
                }

                return _self;
            }
        }

        /// <summary>
        /// Each detection gets its policy section and a DetectionType; called once from the base
        /// constructor, so the policy objects passed are those current at first access to Instance.
        /// </summary>
        public override List<IDetection<BackupEntity>> GetDetectionsToRun()
        {
            return new List<IDetection<BackupEntity>>()
            {
                new DetectDummyPotFilesModified(ARPolicy.Instance.Detections.DummyPotFiles, Globals.Enumerations.DetectionType.System),
                new DetectMBR(ARPolicy.Instance.Detections.MBR, Globals.Enumerations.DetectionType.System),
                new DetectModifiedSpecificFileType(ARPolicy.Instance.Detections.ModifiedSpecificFileType, Globals.Enumerations.DetectionType.Ignore),
                new DetectModifiedSpecificFolders(ARPolicy.Instance.Detections.ModifiedSpecificFolders, Globals.Enumerations.DetectionType.User),
                new DetectTotalModifiedFiles(ARPolicy.Instance.Detections.TotalModifiedFiles, Globals.Enumerations.DetectionType.Ignore)
            };
        }

        protected override int MaxValueFromPolicy
        {
            get
            {
                return ARPolicy.Instance.Detections.Ranking.MaxValueFromPolicy;
            }
        }

        public override Globals.Enumerations.DetectionMode DetectionMode
        {
            get
            {
                return ARPolicy.Instance.Detections.Ranking.Mode;
            }
        }

        public override bool IsPolicyInit { get; set; }

        /// <summary>
        /// Matches each detection by trigger type and assigns the refreshed policy section before
        /// calling its PolicyChangedEvent.
        /// </summary>
        protected override void Instance_PolicyChangedEvent()
        {
            if (this.lstDetections != null)
            {
                foreach (IDetection<BackupEntity> detection in this.lstDetections)
                {
                    switch (detection.TriggerType)
                    {
                        case Globals.Enumerations.TriggerType.TotalModifiedFiles:
                            (detection as DetectTotalModifiedFiles).Policy = ARPolicy.Instance.Detections.TotalModifiedFiles;
                            break;

                        case Globals.Enumerations.TriggerType.ModifiedSpecificFileType:
                            (detection as DetectModifiedSpecificFileType).Policy = ARPolicy.Instance.Detections.ModifiedSpecificFileType;
                            break;

                        case Globals.Enumerations.TriggerType.ModifiedSpecificFolders:
                            (detection as DetectModifiedSpecificFolders).Policy = ARPolicy.Instance.Detections.ModifiedSpecificFolders;
                            break;

                        case Globals.Enumerations.TriggerType.DummyPotFiles:
                            (detection as DetectDummyPotFilesModified).Policy = ARPolicy.Instance.Detections.DummyPotFiles;
                            break;

                        case Globals.Enumerations.TriggerType.MBR:
                            (detection as DetectMBR).Policy = ARPolicy.Instance.Detections.MBR;
                            break;
                    }
                    try
                    {
                        // A failure in one detection is logged and the loop continues with the
                        // next.
                        detection.PolicyChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, typeof(ARPolicy), "PolicyChangedEvent is failed", ex);
                    }
                    finally
                    {
                        // Set in finally, so after a policy change with at least one detection,
                        // Detection starts analysing even if a refresh threw; until then
                        // IsPolicyInit keeps its default false unless set elsewhere.
                        this.IsPolicyInit = true;
                    }
                }
            }
        }

        protected override HashSet<ProcessKey> ProcessesDetectsFound { get { return this._processesDetectsFound; } }

        private static object _sync = new object();
    }
}
