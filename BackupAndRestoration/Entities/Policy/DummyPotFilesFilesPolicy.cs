using System.Collections.Generic;
using BackupAndRestoration.Entities.Rank;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities.Policy
{
    public class DummyPotFilesFilesPolicy : BaseDetectionPolicy<RangRank<int>>
    {
        /// <summary>
        /// Decoy folders and the file types made in each. A path starts with a shell folder group,
        /// e.g. "Documents/Finance".
        /// </summary>
        public Dictionary<string, IEnumerable<Extension>> PolicyExtensionsPerPath { get; set; } = new Dictionary<string, IEnumerable<Extension>>();
    }
}
