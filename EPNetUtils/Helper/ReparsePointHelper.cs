using System;
using System.IO;
using Mono.Unix;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Finds junctions and symbolic links on a path or any of its parent folders.
    /// </summary>
    public static class ReparsePointHelper
    {
        public static bool ExistsOrExistsInParentDirectories(string path)
        {
            return FindReparsePoint(path) != null;
        }

        /// <summary>
        /// The target of the first link found from path upwards, or null when there is none.
        /// Errors are thrown only when throwOnError is set.
        /// </summary>
        public static string GetTargetOrGetTargetInParentDirectories(string path, bool throwOnError)
        {
            try
            {
                string link = FindReparsePoint(path);
                if (link == null || Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    return link;
                }
                return new UnixSymbolicLinkInfo(link).ContentsPath;
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }

        private static string FindReparsePoint(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if (IsReparsePoint(current))
                {
                    return current;
                }
            }
            return null;
        }

        private static bool IsReparsePoint(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            UnixFileSystemInfo entry = UnixFileSystemInfo.GetFileSystemEntry(path);
            return entry.Exists && entry.IsSymbolicLink;
        }
    }
}
