using System;
using System.IO;

namespace EPNetUtils.Helper
{
    public static class DirectoryHelper
    {
        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Deletes the folder with all it holds, read-only files too. Errors are thrown only when
        /// throwOnError is set.
        /// </summary>
        public static void ForceDeleteDirectory(DirectoryInfo directory, bool throwOnError)
        {
            ForceDeleteDirectory(directory.FullName, throwOnError);
        }

        public static void ForceDeleteDirectory(string path, bool throwOnError)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(path, true);
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
            }
        }
    }
}
