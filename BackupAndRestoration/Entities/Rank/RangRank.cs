using System;

namespace BackupAndRestoration.Entities.Rank
{
    /// <summary>
    /// The rank a detection gives when its count lies in Range.
    /// </summary>
    public class RangRank<T> where T : IComparable<T>
    {
        public Range<T> Range { get; set; }

        public int Rank { get; set; }
    }
}
