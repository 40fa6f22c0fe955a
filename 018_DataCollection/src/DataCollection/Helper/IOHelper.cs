/*
 * Static file-system helpers: a folder delete that gives up quietly after two tries, and two
 * lookups that return the full path of a file whose name matches a regex. Both lookups return null
 * when the folder is missing or nothing matches.
 */
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace DataCollection.Helper
{
    public class IOHelper
    {
        private static Type _source = typeof(IOHelper);

        public static void DeleteFolder(string folder)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Deleting folder: {0}", folder);

            //Try twice to delte
            for (int i = 0; i < 2 ; ++i)
            { 
                // The second attempt runs only if the first throws. If both throw, the error is
                // swallowed and the caller cannot tell that the folder remains.
                try
                {
                    DirectoryHelper.ForceDeleteDirectory(folder, true);
                    return;
                }
                catch(Exception)
                { }
            }
        }

         public static string GetLastFileInDirectoryLatestDirecotry(string dirPath, string pattern)
        {
            if (string.IsNullOrEmpty(dirPath))
                return null;

            if (!Directory.Exists(dirPath))
                return null;

            //First get last create directory
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            DirectoryInfo[] dirs = dirInfo.GetDirectories();
            // Subfolders are tried newest first by UTC write time. Within a folder, files come in
            // GetFiles order rather than by time, and the first match wins, so an older folder is
            // searched only when newer ones hold no match.
            var dirsOrderdByLastWriteTime = dirs.OrderByDescending(d => d.LastWriteTimeUtc);
            
            var dirsOrderdByLastWriteTimeList = dirsOrderdByLastWriteTime.ToList();
            
            for (int i = 0; i < dirsOrderdByLastWriteTimeList.Count; i++)
            {
                DirectoryInfo dir = dirsOrderdByLastWriteTimeList[i];

                FileInfo[] dirfiles = dir.GetFiles();

                var filesList = dirfiles.ToList();

                foreach (var f in filesList)
                {
                    if (Regex.Match(f.Name, pattern).Success)
                        return f.FullName;
                    
                }
            }
         
            return null;
        }

        public static string GetLastFileInDirectory(string dirPath, string pattern)
        {
            if (string.IsNullOrEmpty(dirPath))
                return null;

            if (!Directory.Exists(dirPath))
                return null;            

            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            FileInfo[] dirfiles = dirInfo.GetFiles();

            // A null or empty pattern matches every file, so the newest file overall is returned.
            // Files with equal write times keep their GetFiles order.
            var filesOrderdByLastWriteTime = dirfiles.Where(f => string.IsNullOrEmpty(pattern) || Regex.Match(f.Name, pattern).Success).OrderByDescending(f => f.LastWriteTime);

            var f2 = filesOrderdByLastWriteTime.FirstOrDefault<FileInfo>();

            if (f2 == null)
                return null;

            return f2.FullName;
        }
    }
}
