using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class ModifiedDifferentFileTypesPolicy : BaseDetectionPolicy<RangRank<int>>
    {
    }
}
