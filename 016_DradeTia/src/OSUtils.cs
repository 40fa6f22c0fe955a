using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DradeTia
{
    /// <summary>
    /// Operating-system helpers: file versions, the processes holding a file open, and window
    /// messages to another process.
    /// </summary>
    public static class OSUtils
    {
        /// <summary>
        /// The one "no version" marker; callers compare it by reference.
        /// </summary>
        public static readonly Version VERSION_NONE = new Version(0, 0);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// File version of an executable; VERSION_NONE when the file is missing or has none.
        /// </summary>
        public static Version GetFileVersion(string path)
        {
            Version version;
            if (!File.Exists(path)) return VERSION_NONE;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                if (Version.TryParse(info.FileVersion ?? "", out version)) return version;
            }
            catch (Exception e)
            {
                Logger.Warning("Unable to read the version of {0}: {1}", path, e.Message);
            }
            return VERSION_NONE;
        }

        /// <summary>
        /// Processes that hold the file open, found through the open file handles that the proc
        /// file system lists for each process.
        /// </summary>
        public static List<Process> FileLockingProcessList(string path)
        {
            var result = new List<Process>();
            string fullPath = Path.GetFullPath(path);
            if (!Directory.Exists("/proc")) return result;

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    foreach (var fd in Directory.GetFiles(string.Format("/proc/{0}/fd", process.Id)))
                    {
                        if (fullPath == ReadLink(fd))
                        {
                            result.Add(process);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // processes of other users or that ended meanwhile can't be read
                }
            }
            return result;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buf, long bufsiz);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = readlink(path, buffer, buffer.Length);
            return length <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        /// <summary>
        /// Posts a window message to the main window of every process of that name. There are
        /// no window messages outside Windows, so there nothing is sent.
        /// </summary>
        public static void SendMessageToProcess(string processName, int msg, int wParam, int lParam)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (!IsWindows)
                {
                    Logger.Info("No window messages on this system; message {0} to {1} not sent", msg, processName);
                    continue;
                }
                if (process.MainWindowHandle != IntPtr.Zero)
                    PostMessage(process.MainWindowHandle, msg, new IntPtr(wParam), new IntPtr(lParam));
            }
        }
    }
}
