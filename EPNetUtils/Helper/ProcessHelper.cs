using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EPNetUtils.Helper
{
    public static class ProcessHelper
    {
        public static bool TryGetFullPath(Process process, out string fullPath)
        {
            try
            {
                fullPath = process.MainModule.FileName;
                return !string.IsNullOrEmpty(fullPath);
            }
            catch (Exception)
            {
                fullPath = null;
                return false;
            }
        }

        /// <summary>
        /// The running processes whose executable is the file at path.
        /// </summary>
        public static IEnumerable<Process> GetProcessByPath(string path)
        {
            return Process.GetProcesses().Where(p =>
            {
                string fullPath;
                return TryGetFullPath(p, out fullPath) && PathHelper.IsSame(fullPath, path);
            }).ToList();
        }

        /// <summary>
        /// Ends the process and waits up to waitMilliseconds for it to go. Only Windows can set the
        /// exit code; elsewhere the process is killed. Mono's WaitForExit returns early for a
        /// process that is not this one's child, so HasExited is polled for the rest of the wait.
        /// </summary>
        public static void Terminate(Process process, uint exitCode, int waitMilliseconds)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                TerminateProcess(process.Handle, exitCode);
            }
            else
            {
                process.Kill();
            }
            var watch = Stopwatch.StartNew();
            process.WaitForExit(waitMilliseconds);
            process.Refresh();
            while (!process.HasExited && watch.ElapsedMilliseconds < waitMilliseconds)
            {
                Thread.Sleep(50);
                process.Refresh();
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
    }
}
