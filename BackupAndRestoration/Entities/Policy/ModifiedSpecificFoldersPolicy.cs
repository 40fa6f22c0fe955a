using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class ModifiedSpecificFoldersPolicy : BaseDetectionPolicy<SpecificFolderRank>
    {
    }
}
