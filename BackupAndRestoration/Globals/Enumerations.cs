using System;

namespace BackupAndRestoration.Globals
{
    public static class Enumerations
    {
        /// <summary>
        /// What raised an alert; also the flags of a folder exclusion.
        /// </summary>
        [Flags]
        public enum TriggerType
        {
            Ranking = 1,
            TotalModifiedFiles = 2,
            ModifiedSpecificFileType = 4,
            ModifiedSpecificFolders = 8,
            DummyPotFiles = 16,
            MBR = 32,
            ModifiedFilesPerMinute = 64,
            ModifiedDifferentFileTypes = 128
        }

        /// <summary>
        /// Ignore drops the alert, Stop reports it once per process, SILENT_MODE only measures.
        /// </summary>
        public enum DetectionMode
        {
            Ignore = 0,
            Stop = 1,
            SILENT_MODE = 4
        }

        /// <summary>
        /// Simulator: the detection adds its rank to the ranking. Detection: it raises its own
        /// alert when its count reaches the policy maximum. Ignore ranks only.
        /// </summary>
        [Flags]
        public enum DetectionType
        {
            Simulator = 1,
            Detection = 2,
            Ignore = 4 | Simulator,
            System = 8 | Simulator | Detection,
            User = 16 | Simulator | Detection
        }

        /// <summary>
        /// File types of the decoys (lnk backs the decoy folder's icon).
        /// </summary>
        public enum Extension
        {
            lnk,
            txt,
            csv,
            rtf,
            pdf,
            png,
            docx,
            xlsx
        }

        public enum ShellFolderType
        {
            USER,
            SYSTEM_ALUSERS,
            SYSTEM_EVERYONE,
            KnownPath
        }

        public enum ShellFoldersGroup
        {
            Other,
            Desktop,
            Documents,
            Pictures,
            Music,
            Videos
        }

        /// <summary>
        /// Why the backup service reported the file; SkipAndNotify: it made no backup.
        /// </summary>
        public enum BackupReason
        {
            Write,
            Delete,
            Rename,
            SkipAndNotify
        }

        public static bool IsBackupSkipAndNotify(BackupReason reason)
        {
            return reason == BackupReason.SkipAndNotify;
        }
    }
}
