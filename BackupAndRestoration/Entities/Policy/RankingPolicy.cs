using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities.Policy
{
    /// <summary>
    /// The summed rank of all detections that raises a Ranking alert, and the alert's mode.
    /// </summary>
    public class RankingPolicy
    {
        public int MaxValueFromPolicy { get; set; }

        public DetectionMode Mode { get; set; }
    }
}
