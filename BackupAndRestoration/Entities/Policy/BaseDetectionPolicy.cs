using System.Collections.Generic;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities.Policy
{
    /// <summary>
    /// Policy section of one detection: its rank ranges, the count that makes it a detection on its
    /// own, and its mode.
    /// </summary>
    public abstract class BaseDetectionPolicy<R>
    {
        public List<R> RangeRanks { get; set; } = new List<R>();

        public int MaxValueFromPolicy { get; set; }

        public DetectionMode Mode { get; set; }
    }
}
