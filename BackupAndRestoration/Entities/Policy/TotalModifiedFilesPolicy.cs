using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class TotalModifiedFilesPolicy : BaseDetectionPolicy<RangRank<int>>
    {
    }
}
