using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class MBRPolicy : BaseDetectionPolicy<RangRank<int>>
    {
    }
}
