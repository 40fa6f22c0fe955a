using System;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities
{
    public class DetectEventArgs : EventArgs
    {
        public TriggerType TriggerType { get; set; }

        public DetectionMode DetectionMode { get; set; }

        public string DetectionDesc { get; set; }

        public BackupEntity DetectProcessData { get; set; }

        /// <summary>
        /// When the process was first seen, Unix epoch milliseconds.
        /// </summary>
        public long FirstSighting { get; set; }
    }
}
