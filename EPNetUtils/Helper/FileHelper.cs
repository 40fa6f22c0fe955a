using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using EPNetUtils.NativeCode;
using Mono.Unix;

namespace EPNetUtils.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// Deletes the file, read-only or hidden ones too; false when it could not be deleted.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static long GetFilesSize(List<string> files)
        {
            long size = 0;
            files.ForEach(file => size += new FileInfo(file).Length);
            return size;
        }

        /// <summary>
        /// Copies the file, also while another process holds it open for writing.
        /// </summary>
        public static void CopyFile(string source, string destination)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
        }

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// An id of the file itself, the same through every path or hard link to it.
        /// </summary>
        public static bool GetFileUniqueId(string path, ref int id)
        {
            try
            {
                if (IsWindows)
                {
                    BY_HANDLE_FILE_INFORMATION info = GetFileInformation(path);
                    id = (int)(info.VolumeSerialNumber ^ info.FileIndexHigh ^ info.FileIndexLow);
                }
                else
                {
                    var info = new UnixFileInfo(path);
                    id = (info.Device ^ info.Inode).GetHashCode();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static long GetFileLinkCount(string path)
        {
            return IsWindows ? GetFileInformation(path).NumberOfLinks : new UnixFileInfo(path).LinkCount;
        }

        /// <summary>
        /// Removes this one name of the file; its data stays while other hard links name it.
        /// </summary>
        public static void Unlink(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Has Windows delete the file at the next start; false where that cannot be done.
        /// </summary>
        public static bool MarkToDeleteAfterReboot(string path)
        {
            const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
            return IsWindows && MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        /// <summary>
        /// The ids of the processes that hold the file open, read from /proc. When this process is
        /// one of them, rebootReason gets RmRebootReasonDetectedSelf. The Windows Restart Manager
        /// is not asked, so on Windows the list is empty.
        /// </summary>
        public static IEnumerable<int> GetProcessesUsingFile(string path, ref Rstrtmgr.REBOOT_REASON rebootReason)
        {
            var processes = new List<int>();
            if (IsWindows || !Directory.Exists("/proc"))
            {
                return processes;
            }

            string fullPath = Path.GetFullPath(path);
            int self = Process.GetCurrentProcess().Id;
            foreach (string procDir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(procDir), out pid))
                {
                    continue;
                }
                try
                {
                    foreach (string fd in Directory.GetFileSystemEntries(Path.Combine(procDir, "fd")))
                    {
                        if (new UnixSymbolicLinkInfo(fd).ContentsPath == fullPath)
                        {
                            processes.Add(pid);
                            if (pid == self)
                            {
                                rebootReason |= Rstrtmgr.REBOOT_REASON.RmRebootReasonDetectedSelf;
                            }
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // The process ended or its descriptors can't be read.
                }
            }
            return processes;
        }

        private static BY_HANDLE_FILE_INFORMATION GetFileInformation(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                BY_HANDLE_FILE_INFORMATION info;
                if (!GetFileInformationByHandle(stream.SafeFileHandle.DangerousGetHandle(), out info))
                {
                    throw new IOException("GetFileInformationByHandle failed for " + path);
                }
                return info;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public long CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(IntPtr file, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);
    }
}
