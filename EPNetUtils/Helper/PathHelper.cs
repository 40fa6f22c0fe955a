using System;
using System.IO;

namespace EPNetUtils.Helper
{
    public static class PathHelper
    {
        /// <summary>
        /// The last folder name of a path, e.g. "Finance" for "/home/u/Documents/Finance/".
        /// </summary>
        public static string GetLastFolder(string path)
        {
            return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Creates the folder chain of path where it is missing and gives the folders it made the
        /// attributes. rootNotExistDir gets the topmost folder that was made (null when none was).
        /// </summary>
        public static bool EnsureValidPath(string path, ref string rootNotExistDir, FileAttributes attributes)
        {
            try
            {
                string topMissing = null;
                for (DirectoryInfo dir = new DirectoryInfo(path); dir != null && !dir.Exists; dir = dir.Parent)
                {
                    topMissing = dir.FullName;
                }

                if (topMissing == null)
                {
                    return true;
                }

                for (DirectoryInfo dir = Directory.CreateDirectory(path); dir != null && dir.FullName.Length >= topMissing.Length; dir = dir.Parent)
                {
                    if (attributes != FileAttributes.Normal)
                    {
                        dir.Attributes |= attributes;
                    }
                }

                rootNotExistDir = topMissing;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool EnsureValidPath(string path, FileAttributes attributes)
        {
            string rootNotExistDir = null;
            return EnsureValidPath(path, ref rootNotExistDir, attributes);
        }

        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when both name the same path; case counts only off Windows.
        /// </summary>
        public static bool IsSame(string path1, string path2)
        {
            try
            {
                var comparison = Environment.OSVersion.Platform == PlatformID.Win32NT ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                return string.Equals(Path.GetFullPath(path1).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(path2).TrimEnd(Path.DirectorySeparatorChar), comparison);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
