using System;
using System.IO;

namespace BackupAndRestoration.Helpers
{
    /// <summary>
    /// Gives a folder an icon from a file in it: desktop.ini on Windows, .directory (the desktop
    /// entry file managers read) elsewhere. Hidden files are marked Hidden on Windows; on Unix a
    /// hidden file is one whose name starts with a dot, so the icon file is renamed.
    /// </summary>
    public class FolderIconHelper
    {
        private static readonly bool IsUnix = Environment.OSVersion.Platform == PlatformID.Unix;

        private readonly string _folder;
        private readonly string _iconFile;

        public FolderIconHelper(string folder, string iconFile)
        {
            this._folder = folder;
            this._iconFile = iconFile;
        }

        public bool SetFolderIcon(bool overwrite, bool hideIconFile, string infoTip, bool hideIniFile)
        {
            string iniPath = Path.Combine(this._folder, IsUnix ? ".directory" : "desktop.ini");
            if (!overwrite && File.Exists(iniPath))
            {
                return false;
            }

            string iconFile = hideIconFile ? Hide(this._iconFile) : this._iconFile;
            string ini = IsUnix
                ? string.Format("[Desktop Entry]\nIcon={0}\n{1}", iconFile, string.IsNullOrEmpty(infoTip) ? string.Empty : "Comment=" + infoTip + "\n")
                : string.Format("[.ShellClassInfo]\r\nIconResource={0},0\r\n{1}", iconFile, string.IsNullOrEmpty(infoTip) ? string.Empty : "InfoTip=" + infoTip + "\r\n");
            File.WriteAllText(iniPath, ini);
            if (hideIniFile)
            {
                Hide(iniPath);
            }

            if (!IsUnix)
            {
                // Explorer reads desktop.ini only in a folder marked System.
                new DirectoryInfo(this._folder).Attributes |= FileAttributes.System;
            }

            return true;
        }

        private static string Hide(string path)
        {
            if (!IsUnix)
            {
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden | FileAttributes.System);
                return path;
            }

            string name = Path.GetFileName(path);
            if (name.StartsWith("."))
            {
                return path;
            }

            string hidden = Path.Combine(Path.GetDirectoryName(path), "." + name);
            File.Move(path, hidden);
            return hidden;
        }
    }
}
