using System.Collections.Generic;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    /// <summary>
    /// What the bridge collects about one file notification: its trigger, the accesses while it
    /// was processed, and how it finished. Stored in the local database (Database.InsertCpepmonNotification).
    /// </summary>
    public class CpepmonNotificationTelemetry
    {
        public FileTrigger Trigger;
        public List<FileAccess> Access;
        public FinishTrigger Finish;

        public class FileTrigger
        {
            public string Path, OperatingMode, NotificationReason, NotificationType, StrongExtension, Sha1;
            public int NotificationReasonFlags;
            public long Size;
            public double InformationCollectionDuration, CreationTimeDelta;
            public BMRule MatchingRule;
            public ushort MagicExtension;
            public ProcessInformation CreatingProcessInformation, AccessingProcessInformation, StartingProcessInformation;
        }

        public class FileAccess
        {
            public double AccessControlProcessingDuration;
            public int AccessCount;
            public ProcessInformation AccessingProcessInformation;
            public BMRule MatchingRule;
            public bool AccessControlDecision, IsProcessAssociated;
        }

        public class FinishTrigger
        {
            public string Verdict, VerdictSource;
            public bool UserReleasedFile, UserAcknowledgedBlocking;
            public double TotalProcessingDuration;
            public int TimesUploaded;
        }
    }
}
