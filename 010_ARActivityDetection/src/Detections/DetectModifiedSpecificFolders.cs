/*
 * Scores file modifications by the known shell folder they fall under. SetFoldersDetails turns the
 * policy's range ranks into a list of folder paths through ShellFolders, and keeps the Other group
 * as a fallback entry with an empty path; it runs at construction and on policy change.
 * ProcessInspection maps each event's path to its first matching folder, records that folder in a
 * per-process set, and returns that folder's points as the count that Process compares with the
 * policy maximum. CalcRank sums points over every distinct folder recorded for a process.
 * ClearDetect drops one process's entry, and ClearOldDetections prunes the oldest processes once
 * the table grows large.
 */
using ARActivityDetection.Entities;
using BackupAndRestoration;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Rank;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Helpers.Logging;
using BackupAndRestoration.Policy;
using BackupAndRestoration.SystemInternalProcedures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ARActivityDetection.Detections
{
    public class DetectModifiedSpecificFolders : BaseDetection<BackupEntity, BackupAndRestoration.Entities.Policy.ModifiedSpecificFoldersPolicy, SpecificFolderRank>
    {
        /// <summary>
        /// Two entries are equal only when they share the same RankDetails reference and the same
        /// path string, so each process's set holds each folder at most once.
        /// </summary>
        class Folder
        {
            public SpecificFolderRank RankDetails { get; set; }
            public string Path { get; set; }

            public override int GetHashCode()
            {
                return RankDetails.GetHashCode() + Path.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                var other = obj as Folder;
                if (other == null) { return false; }

                return ((object)other.RankDetails == (object)RankDetails) && (other.Path == Path);
            }
        }

        /// <summary>
        /// Fallback for paths that match no listed folder; it stays null until a rank with the
        /// Other group is loaded.
        /// </summary>
        private Folder otherFolders;
        private List<Folder> folders = new List<Folder>();
        /// <summary>
        /// Keyed by process ID plus creation time, so a process ID that is reused later gets a
        /// separate entry.
        /// </summary>
        private Dictionary<ProcessKey, HashSet<Folder>> processes = new Dictionary<ProcessKey, HashSet<Folder>>(MaxProcesses);

        public DetectModifiedSpecificFolders(BackupAndRestoration.Entities.Policy.ModifiedSpecificFoldersPolicy policy, DetectionType detectionType)
            : base(policy, detectionType)
        {
            SetFoldersDetails();
        }

        public override void PolicyChangedEvent()
        {
            Logger.Instance.Log(LogLevel.INFO, typeof(DetectModifiedSpecificFolders), "Instance_PolicyChangedEvent is called, call to SetGroupFlders");
            SetFoldersDetails();
        }
        /// <summary>
        /// Reads ranks from ARPolicy.Instance rather than from Policy. The list keeps rank order,
        /// then ShellFolders order, and GetFolderByPath takes the first prefix match, so earlier
        /// groups win for nested folders. If an exception is thrown partway through, the list keeps
        /// whatever was added before it.
        /// </summary>
        private void SetFoldersDetails()
        {
            Logger.Instance.Log(LogLevel.DEBUG, typeof(DetectModifiedSpecificFolders), "SetFoldersDetails is called");
            folders.Clear();

            try
            {
                var rank = ARPolicy.Instance.Detections.ModifiedSpecificFolders;
                foreach (var folder in rank.RangeRanks)
                {
                    var shellFolderType = folder.Group;
                    if (shellFolderType == ShellFoldersGroup.Other)
                    {
                        otherFolders = new Folder() { RankDetails = folder, Path = string.Empty };
                    }
                    else
                    {
                        var folderPaths = ShellFolders.Instance.FindShellFolder(folder.Group, ShellFolderType.KnownPath, null).Select(folder1 => folder1.Path);
                        foreach (string folderPath in folderPaths)
                        {
                            // Empty paths are skipped because an empty prefix would match every
                            // path.
                            if (!string.IsNullOrEmpty(folderPath))
                            {
                                folders.Add(new Folder() { RankDetails = folder, Path = folderPath });
                            }
                        }
                    }
                    Logger.Instance.Log(LogLevel.INFO, typeof(DetectModifiedSpecificFolders), "SetFoldersDetails - Add [TotalPaths={0}]", folders.Count);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.ERROR, typeof(DetectModifiedSpecificFolders), "SetGroupFolders failed", ex);
            }
        }


        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            if (args == null) { return 0; }

            // Lowercasing does not affect matching, since GetFolderByPath compares ignoring case.
            var path = (args.OriginalPath ?? string.Empty).ToLower();
            if (string.IsNullOrEmpty(path)) { return 0; }

            // May return null when no folder matches and no Other group was loaded; such an
            // event scores nothing.
            var folder = GetFolderByPath(path);
            if (folder == null) { return 0; }

            HashSet<Folder> fileSet;
            var processKey = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            if (processes.TryGetValue(processKey, out fileSet))
            {
                // A folder is recorded once per process, no matter how many files in it the
                // process modifies.
                if (!fileSet.Contains(folder))
                {
                    fileSet.Add(folder);
                }
            }
            else
            {
                fileSet = new HashSet<Folder>();
                fileSet.Add(folder);
                processes.Add(processKey, fileSet);
            }
            // Returns this single event's folder points, not a running total, so Process triggers
            // only when one folder's points reach the maximum.
            return folder.RankDetails.Points;
        }
        private Folder GetFolderByPath(string path)
        {
            //set default folder to other folders
            var folder = otherFolders;

            foreach (var dynFolder in folders)
            {
                // Prefix test using current-culture, case-insensitive comparison; the first folder
                // in list order wins.
                if (path.StartsWith(dynFolder.Path, StringComparison.CurrentCultureIgnoreCase))
                {
                    folder = dynFolder;
                    break;
                }
            }
            return folder;
        }
        /// <summary>
        /// Unlike the base version, this ignores the Simulator flag and Count. It sums the points
        /// of every distinct folder recorded for the process. For example, folders worth 2 and 5
        /// give 7, and two entries are appended to desc, separated by a comma.
        /// </summary>
        public override int CalcRank(object sender, BackupEntity args, ref string desc)
        {
            int result = 0;

            if (args == null) { return result; }

            HashSet<Folder> fileSet;
            var processKey = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            if (processes.TryGetValue(processKey, out fileSet))
            {
                foreach (var folder in fileSet)
                {
                    desc += String.Format("{{\"FolderGroup\"=\"{0}\", \"Path\"=\"{1}\", \"Rank\"={2}}},", folder.RankDetails.Group, folder.Path, folder.RankDetails.Points);
                    result += folder.RankDetails.Points;
                }

                // TrimEnd removes every trailing comma, including any already at the end of the
                // caller's desc.
                if (desc != null && desc.EndsWith(","))
                {
                    desc = desc.TrimEnd(',');
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only if the process had an entry; its later events then start a new folder
        /// set.
        /// </summary>
        public override bool ClearDetect(BackupEntity args)
        {
            if (args == null) { return false; }

            var processKey = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            return processes.Remove(processKey);
        }


        protected override int MaxValueFromPolicy
        {
            get
            {
                // Read from the policy singleton on every access, so a changed maximum applies to
                // the next event.
                return ARPolicy.Instance.Detections.ModifiedSpecificFolders.MaxValueFromPolicy;
            }
        }
        public override DetectionMode DetectionMode
        {
            get
            {
                return ARPolicy.Instance.Detections.ModifiedSpecificFolders.Mode;
            }
        }

        public override TriggerType TriggerType
        {
            get { return TriggerType.ModifiedSpecificFolders; }
        }

        /// <summary>
        /// DetectionDesc joins the trigger name and the last Count with a colon; for example, Count
        /// 7 gives the trigger name followed by ":7".
        /// </summary>
        public override DetectEventArgs GetDetectArgs(BackupEntity t)
        {
            return new DetectEventArgs
            {
                TriggerType = TriggerType,
                DetectionMode = DetectionMode,
                DetectionDesc = string.Format("{0}:{1}", TriggerType, Count),
                DetectProcessData = t
            };
        }


        public override void ClearOldDetections()
        {
            if (processes == null) { return; }
            // Nothing happens below 850 entries. At exactly 850, (int)(850 * 0.30) = 255 of the
            // oldest processes are removed, leaving 595.
            if (processes.Count < MaxProcessesStartClear) { return; }

            // Sorted oldest process first, so the 30 percent removed are the least recently created
            // processes.
            var sortedDict = (from entry in processes.ToList().OrderBy(item => item.Key.Time) select entry);

            var removableProcesses = sortedDict.Take((int)(processes.Count * 0.30));
            int removes = 0;
            foreach (var item in removableProcesses)
            {
                if (processes.Remove(item.Key))
                {
                    removes++;
                }
            }
            Logger.Instance.Log(LogLevel.INFO, GetType(), "ClearOldDetections remove {0} items from dictionary", removes);
        }

        /// <summary>
        /// Holds no resources, so there is nothing to stop.
        /// </summary>
        public override void Stop()
        {
        	
        }
        
    }
}
