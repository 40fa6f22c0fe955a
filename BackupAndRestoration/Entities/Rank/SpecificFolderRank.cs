using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities.Rank
{
    /// <summary>
    /// The points a process gets for changing files in a shell folder group.
    /// </summary>
    public class SpecificFolderRank
    {
        public ShellFoldersGroup Group { get; set; }

        public int Points { get; set; }
    }
}
