using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers
{
    public class ShellFolderInfo
    {
        public ShellFolderInfo(string path, ShellFolderType type, string sid)
        {
            this.Path = path;
            this.Type = type;
            this.Sid = sid;
        }

        public string Path { get; private set; }

        public ShellFolderType Type { get; private set; }

        public string Sid { get; private set; }
    }
}
