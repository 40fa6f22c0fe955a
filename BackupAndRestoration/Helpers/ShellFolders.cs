using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers
{
    /// <summary>
    /// The shell folders (Desktop, Documents, ...) of the logged-in user, which is the account the
    /// service runs as, and the public ones, owned by the built-in SID S-1-1-1.
    /// </summary>
    public class ShellFolders
    {
        public const string PublicSid = "S-1-1-1";

        private static readonly bool IsUnix = Environment.OSVersion.Platform == PlatformID.Unix;

        private static readonly (ShellFoldersGroup Group, Environment.SpecialFolder User, Environment.SpecialFolder Common)[] Folders =
        {
            (ShellFoldersGroup.Desktop, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory),
            (ShellFoldersGroup.Documents, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.CommonDocuments),
            (ShellFoldersGroup.Pictures, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.CommonPictures),
            (ShellFoldersGroup.Music, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.CommonMusic),
            (ShellFoldersGroup.Videos, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.CommonVideos),
        };

        // After the tables above: static fields are set in the order they are written.
        private static readonly ShellFolders _instance = new ShellFolders();

        private List<(ShellFoldersGroup Group, ShellFolderInfo Info)> _folders;

        private ShellFolders()
        {
            this.LoadInfo();
        }

        public static ShellFolders Instance
        {
            get { return _instance; }
        }

        public IEnumerable<string> LoggedInUsersSID { get; private set; }

        public void LoadInfo()
        {
            string sid = CurrentUserSid();
            var folders = new List<(ShellFoldersGroup Group, ShellFolderInfo Info)>();
            foreach (var folder in Folders)
            {
                folders.Add((folder.Group, new ShellFolderInfo(UserFolderPath(folder.User), ShellFolderType.USER, sid)));
                folders.Add((folder.Group, new ShellFolderInfo(Environment.GetFolderPath(folder.Common), ShellFolderType.SYSTEM_ALUSERS, PublicSid)));
            }

            this._folders = folders.Where(folder => !string.IsNullOrEmpty(folder.Info.Path)).ToList();
            this.LoggedInUsersSID = new[] { sid };
        }

        /// <summary>
        /// True when the path starts with a shell folder group name, e.g. "Documents/Finance".
        /// </summary>
        public bool ContainsShellFolder(string path, ref ShellFoldersGroup group)
        {
            string first = path.Split(Path.DirectorySeparatorChar)[0];
            string name = Enum.GetNames(typeof(ShellFoldersGroup)).FirstOrDefault(n => n.Equals(first, StringComparison.OrdinalIgnoreCase));
            if (name == null || name == nameof(ShellFoldersGroup.Other))
            {
                return false;
            }

            group = (ShellFoldersGroup)Enum.Parse(typeof(ShellFoldersGroup), name);
            return true;
        }

        /// <summary>
        /// KnownPath: every folder of the group. USER: those of the given users (all logged-in
        /// users when null); SYSTEM_ALUSERS: the public ones; SYSTEM_EVERYONE: both. Only folders
        /// that exist are returned, except for KnownPath.
        /// </summary>
        public IEnumerable<ShellFolderInfo> FindShellFolder(ShellFoldersGroup group, ShellFolderType type, IEnumerable<string> sids)
        {
            IEnumerable<ShellFolderInfo> found = this._folders.Where(folder => folder.Group == group).Select(folder => folder.Info);
            if (type == ShellFolderType.KnownPath)
            {
                return found.ToList();
            }

            IEnumerable<string> users = sids ?? this.LoggedInUsersSID;
            found = found.Where(folder =>
                (type != ShellFolderType.SYSTEM_ALUSERS && folder.Type == ShellFolderType.USER && users.Contains(folder.Sid)) ||
                (type != ShellFolderType.USER && folder.Type == ShellFolderType.SYSTEM_ALUSERS));
            return found.Where(folder => Directory.Exists(folder.Path)).ToList();
        }

        /// <summary>
        /// Mono gives the home folder for MyDocuments; on Unix the XDG documents folder is meant.
        /// </summary>
        private static string UserFolderPath(Environment.SpecialFolder folder)
        {
            if (IsUnix && folder == Environment.SpecialFolder.MyDocuments)
            {
                return Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR") ??
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }

            return Environment.GetFolderPath(folder);
        }

        /// <summary>
        /// The account's SID; on Unix the Unix-user SID S-1-22-1-uid.
        /// </summary>
        private static string CurrentUserSid()
        {
            return IsUnix ? "S-1-22-1-" + getuid() : WindowsIdentity.GetCurrent().User.Value;
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
