namespace BackupAndRestoration.Entities.Policy
{
    /// <summary>
    /// The detections that are only measured.
    /// </summary>
    public class SilentDetectionsPolicy
    {
        public RankingPolicy Ranking { get; set; } = new RankingPolicy();

        public ModifiedFilesPerMinutePolicy ModifiedFilesPerMinute { get; set; } = new ModifiedFilesPerMinutePolicy();

        public TotalModifiedFilesPolicy TotalModifiedFiles { get; set; } = new TotalModifiedFilesPolicy();

        public ModifiedDifferentFileTypesPolicy ModifiedDifferentFileTypes { get; set; } = new ModifiedDifferentFileTypesPolicy();

        public ModifiedSpecificFileTypePolicy ModifiedSpecificFileType { get; set; } = new ModifiedSpecificFileTypePolicy();
    }
}
