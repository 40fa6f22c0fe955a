namespace BackupAndRestoration.Entities.Policy
{
    /// <summary>
    /// The detections that raise alerts.
    /// </summary>
    public class DetectionsPolicy
    {
        public RankingPolicy Ranking { get; set; } = new RankingPolicy();

        public DummyPotFilesFilesPolicy DummyPotFiles { get; set; } = new DummyPotFilesFilesPolicy();

        public MBRPolicy MBR { get; set; } = new MBRPolicy();

        public ModifiedSpecificFileTypePolicy ModifiedSpecificFileType { get; set; } = new ModifiedSpecificFileTypePolicy();

        public ModifiedSpecificFoldersPolicy ModifiedSpecificFolders { get; set; } = new ModifiedSpecificFoldersPolicy();

        public TotalModifiedFilesPolicy TotalModifiedFiles { get; set; } = new TotalModifiedFilesPolicy();
    }
}
