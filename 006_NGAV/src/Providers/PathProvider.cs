/*
 * Builds paths under the log working directory named in Constants, creating that directory before
 * it returns a path. PathInWorkingFolder also creates the parent folder of the path it returns.
 * Every method that resolves the root creates it if it is absent, so callers can write to the
 * returned path without preparing folders; GetEndpointLogsDirectory and GetEfrLogsPath create
 * nothing.
 */
using System;
using System.IO;
using NGAV.Logging;
using NGAV.Const;

namespace NGAV.Providers
{
    class PathProvider
    {
        public static string GetRandomExePath()
        {
            return GetRandomFilePath(".exe");
        }

        /// <summary>
        /// Path.GetRandomFileName already returns a name with an extension, so the ending is added
        /// after it, giving a name like "k3j5d2ab.x1z.exe".
        /// </summary>
        public static string GetRandomFilePath(string fileNameEnding)
        {
            return Path.Combine(GetRootDir(), Path.GetRandomFileName() + fileNameEnding);
        }

        public static string GetLogFilePath()
        {
            return Path.Combine(GetRootDir(), Constants.LogFileName);
        }
        
        /// <summary>
        /// Creates the parent of the combined path, so for "sub\\a.txt" the folder sub is created
        /// under the root. PathInWorkingFolderWithoutCheck skips that step but still creates the
        /// root.
        /// </summary>
        public static string PathInWorkingFolder(string subPath)
        {
            string res = Path.Combine(GetRootDir(), subPath);
            CreateDirectoryIfNeeded(Path.GetDirectoryName(res));
            return res;
        }

        public static string PathInWorkingFolderWithoutCheck(string subPath)
        {
            return Path.Combine(GetRootDir(), subPath);
        }
        
        private static string GetRootDir()
        {
            CreateDirectoryIfNeeded(Constants.NGAVLogWorkingDirectory);
            return Constants.NGAVLogWorkingDirectory;
        }

        /// <summary>
        /// Throws DirectoryNotFoundException if the directory still does not exist after creation;
        /// errors raised by Directory.CreateDirectory itself propagate to the caller.
        /// </summary>
        public static void CreateDirectoryIfNeeded(string directory)
        {
            if (!Directory.Exists(directory))
            {
                var result = Directory.CreateDirectory(directory);
                if (!result.Exists)
                {
                    throw new DirectoryNotFoundException();
                }
            }
        }
        
        public static string GetEfrLogsPath()
        {
            return Path.Combine(GetEndpointLogsDirectory(), Constants.EfrLogName); ;
        }

        /// <summary>
        /// Resolves to the same folder as Constants.NGAVLogWorkingDirectory, but it is computed
        /// again on each call and not created.
        /// </summary>
        public static string GetEndpointLogsDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.EndpointLogsDirectory);
        }
    }
}
