/*
 * Runs a one-shot collection for a Cli task: it resolves which report or dump files to send, then
 * calls Collect once, and Collect skips the storage and zip-size limits for Cli. The event type in
 * Task.Info picks forensics reports or dumps. A file named in Archive.FileToCollect is resolved
 * under its root folder and rejected if it escapes that folder. Otherwise either all files or only
 * the latest one are taken, per the task settings. An unknown type or an empty list ends without
 * an upload.
 */
using DataCollection.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using DataCollection.Const;
using System.Threading.Tasks;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper;
using DataCollection.Entities.Interfaces;

namespace DataCollection.Entities.Tasks
{
    public class TaskCli : TaskBase
    {
        private static readonly string Antex64DumpSource = Constants.AntexDumpDir;
        private const string Antex64DumpFilesPattern = Constants.AntexDumpPattern;
        private static readonly string ForensicsReportRootFolder = Constants.EfrEventsDir;
        private const string ForensicsReportFileName = Constants.EfrReportDBFile;

        private static Type _source = typeof(TaskCli);

        public TaskCli(Parsers.Archive archive) : base(archive)
        {
        }

        /// <summary>
        /// Run has no wait loop, so Stop's Join returns once this single collection is done.
        /// </summary>
        public override void Run()
        {
            try
            {
                if (Archive.Task.Type != Const.TaskType.Cli)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Wrong task taype :{0} excpected task type: Cli", Archive.Task.Type.ToString());
                    return;
                }

                EventType eType = EnumsHelper.FromStringToEventTypeEnum(Archive.Task.Info);
                // Cleared so that running Run again on the same object does not resend earlier
                // paths.
                filesToCollect.Clear();

                switch (eType)
                {
                    case EventType.EFRreportGeneration:
                        SetForensicsReports();
                        break;
                    case EventType.AntexDumpGeneration:
                        SetAntexDumps();
                        break;
                    default:
                        CallbackLogManager.Instance.ErrorFormat(_source, "Cannot create set files from cli for unknow event Type: {0}", eType.ToString());
                        return;
                }

                Collect();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during cli task, Exception:{0}", e.ToString());
            }
        }

        private void SetAntexDumps()
        {
            if (!string.IsNullOrEmpty(Archive.FileToCollect))
            {
                // Path.Combine returns the second argument alone when it is rooted. So
                // C:\other\a.dmp stays as it is and is then rejected by IsInsideFolder, as is
                // ..\a.dmp.
                string dumpPath = Path.Combine(Antex64DumpSource, Archive.FileToCollect);
                if (!IsInsideFolder(Antex64DumpSource, dumpPath))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "File to collect: {0} is outside of Path: {1}", Archive.FileToCollect, Antex64DumpSource);
                    return;
                }

                filesToCollect.Add(dumpPath);
            }
            else
            {
                // Creating the folder first keeps Directory.GetFiles from throwing
                // DirectoryNotFoundException on a fresh machine.
                Directory.CreateDirectory(Antex64DumpSource);
                if (Archive.DataToCollect.AntexDump.AllDumps)
                {
                    // All-dumps mode matches Constants.AntexDumpFile, while latest-only mode uses
                    // AntexDumpFilesPattern.
                    var dumpFiles = Directory.GetFiles(Antex64DumpSource, Constants.AntexDumpFile);
                    if (dumpFiles == null)
                    {
                        CallbackLogManager.Instance.Info(_source, "Thier is no antex dumps files to collect");
                        return;
                    }

                    filesToCollect.AddRange(dumpFiles);
                }
                else
                {
                    var lastFile = IOHelper.GetLastFileInDirectory(Antex64DumpSource, Antex64DumpFilesPattern);
                    if (lastFile == null)
                    {
                        CallbackLogManager.Instance.ErrorFormat(_source, "Failed to find latest file in Path: {0}, Pattern: {1}", Antex64DumpSource, Antex64DumpFilesPattern);
                        return;
                    }

                    filesToCollect.Add(lastFile);
                }
            }
        }

        private void SetForensicsReports()
        {
            if (!string.IsNullOrEmpty(Archive.FileToCollect))
            {
                // The given name is treated as a report subfolder, resolving to root\name\ plus
                // the report database file name.
                string reportPath = Path.Combine(ForensicsReportRootFolder, Archive.FileToCollect, ForensicsReportFileName);
                if (!IsInsideFolder(ForensicsReportRootFolder, reportPath))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "File to collect: {0} is outside of Path: {1}", Archive.FileToCollect, ForensicsReportRootFolder);
                    return;
                }

                filesToCollect.Add(reportPath);
            }
            else
            {
                if (Archive.DataToCollect.ForensicsReport.AllReports)
                {
                    // Only subfolders that hold the report file are added; others are skipped
                    // silently. A missing report root makes GetDirectories throw, and Run logs the
                    // exception.
                    var files = Directory.GetDirectories(ForensicsReportRootFolder);
                    
                    if (files == null)
                    {
                        CallbackLogManager.Instance.Error(_source, "Thier is no forensics reports to collect");
                        return;
                    }

                    foreach (var file in files)
                    {
                        if (File.Exists(Path.Combine(file, ForensicsReportFileName)))
                        {
                            filesToCollect.Add(Path.Combine(file, ForensicsReportFileName));
                        }
                    }

                }
                else
                {
                    var lastFile = IOHelper.GetLastFileInDirectoryLatestDirecotry(ForensicsReportRootFolder, ForensicsReportFileName);
                    if (lastFile == null)
                    {
                        CallbackLogManager.Instance.ErrorFormat(_source, "Failed to find latest file in Path: {0}, Pattern: {1}", ForensicsReportRootFolder, ForensicsReportFileName);
                        return;
                    }

                    filesToCollect.Add(lastFile);
                }
            }
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath, which resolves .. segments, and the base
        /// gets exactly one trailing separator. So with base C:\Dumps, C:\Dumps2\x.dmp fails the
        /// prefix test while C:\Dumps\x.dmp passes. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
