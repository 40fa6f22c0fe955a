using System.Collections.Generic;
using BackupAndRestoration.Entities.Rank;

namespace BackupAndRestoration.Entities.Policy
{
    public class ModifiedSpecificFileTypePolicy : BaseDetectionPolicy<RangRank<int>>
    {
        /// <summary>
        /// Watched extensions, lower case and without the dot.
        /// </summary>
        public List<string> Extenssions { get; set; } = new List<string>();
    }
}
