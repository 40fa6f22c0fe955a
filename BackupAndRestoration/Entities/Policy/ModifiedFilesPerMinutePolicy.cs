using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class ModifiedFilesPerMinutePolicy : BaseDetectionPolicy<RangRank<int>>
    {
    }
}
