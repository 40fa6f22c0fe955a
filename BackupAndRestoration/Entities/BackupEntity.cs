using BackupAndRestoration.Interfaces;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities
{
    /// <summary>
    /// One file the backup service saved before a process changed it. Times are Unix epoch
    /// milliseconds (EpochConverter).
    /// </summary>
    public class BackupEntity : IBackupEntity
    {
        public string ProcessID { get; set; }

        public string ProccessPath { get; set; }

        public long ProcessCreationTimeStamp { get; set; }

        public long BackupTimeStamp { get; set; }

        public BackupReason BackupReason { get; set; }

        /// <summary>
        /// Name of the saved copy; "MBR" when the process wrote the master boot record.
        /// </summary>
        public string BackupFileName { get; set; }

        public string OriginalFileName { get; set; }

        /// <summary>
        /// Folder of the changed file.
        /// </summary>
        public string OriginalPath { get; set; }
    }
}
