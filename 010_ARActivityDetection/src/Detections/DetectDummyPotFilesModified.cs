/*
 * Places decoy ("honeypot") files and folders inside shell folders named by the policy, then
 * counts how many of them each process writes to, feeding that count into the base detection's
 * ranking. PolicyChangedEvent is the entry point for setup: it either deletes every decoy or
 * reloads shell folder info and reconciles the database records through HandleDummies.
 * HandleDummies creates decoys for users with no stored records, re-creates stored decoys missing
 * from disk, and adds the resulting file paths to the inspected set. ProcessInspection then
 * matches each write event against that set and keeps per-process hit maps in _processes, which
 * ClearDetect and ClearOldDetections trim.
 */
using ARActivityDetection.DAL;
using ARActivityDetection.Entities;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using BackupAndRestoration.Extensions;
using static BackupAndRestoration.Globals.Enumerations;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Helpers.Logging;
using BackupAndRestoration.Helpers.RandomFiles;
using BackupAndRestoration.Policy;
using EPNetUtils.Helper;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Net.NetworkInformation;

namespace ARActivityDetection.Detections
{
    /// <summary>
    ///     This class is looking for dummy pot-files that their last write time was modified
    /// </summary>
    public class DetectDummyPotFilesModified : BaseDetection<BackupEntity, DummyPotFilesFilesPolicy, RangRank<int>>
    {
        #region Fields

        /// <summary>
        /// Passed to every log call so entries are tagged with this detection's type.
        /// </summary>
        private static Type _source = typeof(DetectDummyPotFilesModified);
        private bool _isCallPolicyChangedEvent;
        /// <summary>
        /// Semicolon-separated list of decoy paths seen as written; it accumulates across every
        /// process and every call and is appended to the detection description.
        /// </summary>
        private string _modifiedFiles;

        /// <summary>
        ///     Contains files to watch
        /// </summary>
        internal HashSet<string> _dummyFilesForInspection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        ///     here we save dummy files for each process to give detect in ex. 1000 first attempts
        ///     The reason this approach is better which using linkedlist with Last entry is in shell process - ex. explorer.exe
        ///     it continuously writes to multiple registry($IDList) which contains bellow files
        /// </summary>
        private Dictionary<ProcessKey, Dictionary<string, bool>> _processes =
            new Dictionary<ProcessKey, Dictionary<string, bool>>(MaxProcesses);

       
        /// <summary>
        /// Guards PolicyChangedEvent; no other method here takes this lock.
        /// </summary>
        private object _lock = new object();
        #endregion

        #region Ctor

        /// <summary>
        /// Only forwards the policy and detection type to the base detection, which exposes them as
        /// Policy and the detection settings used below.
        /// </summary>
        public DetectDummyPotFilesModified(DummyPotFilesFilesPolicy policy, DetectionType detectionType)
            : base(policy, detectionType)
        {
        }

        #endregion

        #region Methods-Override

        /// <summary>
        ///     In this detection, we recreate dummies if not exist with random name and attribute=hide from DB.
        ///     and re-crate dummies in case policy had changed
        /// </summary>
        public override void PolicyChangedEvent()
        {
            // Decides between tearing down all decoys and (re)building them; exceptions are logged
            // and swallowed, so a failed rebuild leaves the previous decoys and inspected set as
            // they were.
            Logger.Instance.Log(LogLevel.Info, _source, "PolicyChangedEvent in DetectDummyPotFilesModified");
            lock (_lock)
            {
                try
                {
                    //In silent mode (is when DetectionMode == 4) if yes delete honyepot.
                    if (DetectionMode == DetectionMode.SILENT_MODE || !ARPolicy.Instance.AntiRansomewareEnabled)
                    {
                        Logger.Instance.Log(LogLevel.Info, _source, "Delete all honeypots cause AR is disabled or in silent mode");
                       
                        DeleteDummies();
                    }
                    else
                    {
                        // Shell folder info must be refreshed first, because ExpandShellFolderPath
                        // and GetSIDs both read ShellFolders.Instance and would otherwise use a
                        // stale user list.
                        ShellFolders.Instance.LoadInfo();

                        IEnumerable<InternalFileInformation> dummiesInDb;
                        // When the database read fails, HandleDummies is skipped entirely, so no
                        // decoys are created or re-created on this call.
                        if (InternalFileInformationDataAccess.GetDummies(out dummiesInDb))
                        {
                            HandleDummies(dummiesInDb);
                        }

                        _isCallPolicyChangedEvent = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(LogLevel.Error, _source, $"PolicyChangedEvent ex {ex} ");
                }
            }
        }

        /// <summary>
        ///     when files save all the attempts and just once calculate how many times it was changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected override int ProcessInspection(object sender, BackupEntity args)
        {
            Logger.Instance.Log(LogLevel.Debug, _source, "ProcessInspection starts");
            // A null event counts as zero modified decoys.
            if (args == null) return 0;

            // if the process who change the pot files saved earlier or the file name is not represented in dictionary
            // lets analyse who has changed it & those file names from beginning
            var potFileName = Path.Combine(args.OriginalPath, args.OriginalFileName).ToLower();
            // Writes to anything other than a tracked decoy score 0 and leave the per-process
            // state untouched.
            if (!_dummyFilesForInspection.Contains(potFileName)) return 0;

            Dictionary<string, bool> potFiles;
            // A process is identified by ID plus creation time, so a reused process ID with a new
            // creation time gets a fresh hit map.
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            if (_processes.TryGetValue(key, out potFiles))
            {
                // Only decoys known when this process's map was built can be marked; a decoy added
                // to the inspected set later is ignored for an already-tracked process.
                if (potFiles.ContainsKey(potFileName))
                {
                    potFiles[potFileName] = true;

                    _modifiedFiles += potFileName + ";";
                }
            }
            else
            {
                //Create Dictionary-base inspection details for this process
                potFiles = new Dictionary<string, bool>(_dummyFilesForInspection.Count, StringComparer.OrdinalIgnoreCase);
                // First event for this process: every tracked decoy gets an entry, true only for
                // the file just written. With decoys A, B, C and a write to B, the map is
                // {A:false, B:true, C:false}.
                foreach (var fileInPolicy in _dummyFilesForInspection)
                {
                    if (!potFiles.ContainsKey(fileInPolicy))
                    {
                        bool changed = potFileName.Equals(fileInPolicy, StringComparison.CurrentCultureIgnoreCase);
                        potFiles.Add(fileInPolicy, changed);

                        if (changed) _modifiedFiles += potFileName + ";";
                    }
                }

                _processes.Add(key, potFiles);
            }

            // The score is the number of distinct decoys this process has written. Continuing the
            // example, a later write to C makes it 2, and repeated writes to B do not raise it.
            int changeCount = potFiles.Sum(item => item.Value ? 1 :  0);
            Logger.Instance.Log(LogLevel.Debug, _source, $"Number of infected dummy files: {changeCount} - Paths: {_modifiedFiles}");

            return changeCount;
        }

        /// <summary>
        /// Dropping the process's map means its next decoy write starts a new count from 1; returns
        /// false if the process was not tracked or args is null.
        /// </summary>
        public override bool ClearDetect(BackupEntity args)
        {
            if (args == null) return false;

            // Must use the same ID-plus-creation-time key as ProcessInspection, or the entry would
            // not be found.
            ProcessKey key = new ProcessKey(args.ProcessID, args.ProcessCreationTimeStamp);
            return _processes.Remove(key);
        }

        /// <summary>
        /// Detection threshold comes straight from the policy instead of from this class.
        /// </summary>
        protected override int  MaxValueFromPolicy=>Policy.MaxValueFromPolicy;
        

        /// <summary>
        /// Mode is read from the policy on each access, so a policy change takes effect
        /// immediately; PolicyChangedEvent checks it for silent mode.
        /// </summary>
        public override DetectionMode DetectionMode=>Policy.Mode;
        

        /// <summary>
        /// Identifies events from this detection as the dummy pot-files trigger.
        /// </summary>
        public override TriggerType TriggerType => TriggerType.DummyPotFiles;

        public override DetectEventArgs GetDetectArgs(BackupEntity t)
        {
            var retArg = new DetectEventArgs();
            retArg.TriggerType = TriggerType;
            retArg.DetectionMode = DetectionMode;
            // Count comes from the base detection; the file list is the accumulated _modifiedFiles
            // string.
            retArg.DetectionDesc = string.Format($"{TriggerType}:{Count} Files:{_modifiedFiles}");
            retArg.DetectProcessData = t;

            return retArg;
        }

        public override void ClearOldDetections()
        {
            // Nothing to trim until the map reaches MaxProcessesStartClear entries.
            if (_processes == null) return;

            //Here we don't want to compare Count with MaxCountWarning because we need to clear just in the time that
            //too many processes were born and still not have hold any pot-file, this is DOS attack.
            if (_processes.Count < MaxProcessesStartClear) return;

            // Sorted by creation time ascending, so the oldest 30% are removed; e.g. with 1000
            // entries, 300 of the earliest created processes are dropped.
            var toBeRemovedItems = (from item in _processes.ToList()
                orderby item.Key.Time ascending
                select item).Take((int) (_processes.Count*0.3));

            // ToList copies the entries first, so removing keys from the dictionary inside the
            // loop does not disturb the enumeration. The cast truncates, so with 5 entries only 1
            // is removed.
            var countRemoved = 0;
            foreach (var item in toBeRemovedItems)
                if (_processes.Remove(item.Key))
                    countRemoved++;

            Logger.Instance.Log(LogLevel.Info, _source, "ClearOldDetections remove {0} items from dictionary",
                countRemoved);
        }

        public override void Stop()
        {
            // Stopping the service removes every decoy from disk and clears the database records.
            Logger.Instance.Log(LogLevel.Info, _source, "Stop service is called");
            DeleteDummies();
        }

        #endregion


        #region Methods-DAL

        /// <summary>
        ///     Find if dummies in DB exist on disk:
        ///     - if not create dummies
        ///     - if yes, check if they configured as the policy. If not create them again
        /// </summary>
        /// <returns>affected dummies in case create new or edit them</returns>
        internal IEnumerable<InternalFileInformation> HandleDummies(IEnumerable<InternalFileInformation> dummiesInDb = null)
        {
            // Collects decoys created or rewritten on this pass; only its File entries become
            // inspected paths, and Directory entries are returned for the caller alone.
            List<InternalFileInformation> affectedDummyDirFiles = new List<InternalFileInformation>();

            var usersType = ShellFolderType.SYSTEM_EVERYONE;
            // With no stored decoys at all, a first full set is created for every logged-in user
            // plus the fixed non-user SID that GetSIDs adds for SYSTEM_EVERYONE.
            if (!dummiesInDb.SafeAny())
            {
                affectedDummyDirFiles.AddRange(CreateAndInsertDummies(usersType));
            }
            else
            {
                // 1) build dummies for a new logged in user
                var newUserSIDs = IsNewUserLoggedIn(usersType, dummiesInDb);
                // Users already holding records are skipped here; their missing decoys are handled
                // by OverrideDummies below.
                if (newUserSIDs.Any())
                {
                    Logger.Instance.Log(LogLevel.Info, _source,
                        $"A new logged-in user(s) [{string.Join(",", newUserSIDs)}] without dummiesInDb has been detected -> create dummiesInDb for him");

                    affectedDummyDirFiles.AddRange(CreateAndInsertDummies(ShellFolderType.USER, newUserSIDs));
                }

                // 2) find dummies in Db which don't exist anymore -> override dummies: create random ones in there path
                affectedDummyDirFiles.AddRange(OverrideDummies(usersType, dummiesInDb));
            }

            // UnionWith only adds, so decoys that have disappeared from the database stay in the
            // inspected set until the process restarts.
            _dummyFilesForInspection.UnionWith(
                affectedDummyDirFiles.Where(d => d.Type == InternalFileInformationType.File).Select(d => d.Path));

            Logger.Instance.Log(LogLevel.Debug, _source,
                $"dummyFilesForInspection: {_dummyFilesForInspection.Count}");

            return affectedDummyDirFiles;
        }

        internal IEnumerable<string> IsNewUserLoggedIn(ShellFolderType folderType,
            IEnumerable<InternalFileInformation> dummiesInDb)
        {
            // Reduces the stored records to their distinct SIDs by taking one record per SID
            // group.
            IEnumerable<string> dificiantSIDs = dummiesInDb.GroupBy(d => d.Sid)
                .Select(grp => grp.First().Sid);

            // usersSid which dos'nt have dummiesInDB
            var newUserSIDs = GetSIDs(folderType).Except(dificiantSIDs);
            // The result of Except is lazy; Count() enumerates it here, and callers enumerate it
            // again.
            if (newUserSIDs.Count() != 0)
                return newUserSIDs;

            return Enumerable.Empty<string>();
        }

        internal IEnumerable<InternalFileInformation> CreateAndInsertDummies(ShellFolderType folderType,
            IEnumerable<string> usersSid = null)
        {
            // Files are written to disk first, then their records are inserted, so the database
            // only holds decoys that were actually written.
            IEnumerable<InternalFileInformation> createdDummies = CreateDummies(folderType, usersSid);
            InternalFileInformationDataAccess.InsertDummies(createdDummies);

            return createdDummies;
        }

        internal IEnumerable<InternalFileInformation> CreateDummies(ShellFolderType folderType,
            IEnumerable<string> usersSid = null)
        {
            var usersSidString = usersSid != null ? string.Join(",", usersSid.ToArray()) : string.Empty;
            Logger.Instance.Log(LogLevel.Debug, _source,
                $"CreateDummies on disk starts with folderType '{folderType}' and userSids '{usersSidString}'");

            List<InternalFileInformation> createdDummies = new List<InternalFileInformation>();
            // Each policy key is a folder template mapped to the extensions to plant under it;
            // null or empty keys are skipped.
            foreach (string policyFolder in Policy.PolicyExtensionsPerPath.Keys)
            {
                Logger.Instance.Log(LogLevel.Debug, _source,
                    $"CreateDummies for policy path '{policyFolder}'");
                if (string.IsNullOrEmpty(policyFolder)) continue;

                string policyFolder1 = policyFolder;
                policyFolder1 = EnvironmentVariables.Instance.ExpandEnvironmentVariables(policyFolder1, false);

                // Turns one template into a concrete folder per matching shell folder and user
                // SID; an empty result means the template has no known shell folder.
                var monitoredFolders = ExpandShellFolderPath(policyFolder1, folderType, usersSid);
                Logger.Instance.Log(LogLevel.Info, _source,
                    $"monitoredFolders '{monitoredFolders.Count()}'");
                foreach (var monitoredFolder in monitoredFolders)
                {
                    string randomDirPath;
                    string rootNotExistDir;
                    // A decoy folder whose creation fails is skipped together with all of its
                    // files.
                    if (CreateRandomDirectory(monitoredFolder.Path, out randomDirPath, out rootNotExistDir))
                    {
                        Logger.Instance.Log(LogLevel.Info, _source,
                            $"Create Dummy Directory with path '{randomDirPath}' for folderPolicy='{policyFolder1}' and requestType='{monitoredFolder.Type}'");
                        // The lookup uses the original policy key, not the expanded path.
                        foreach (var extension in Policy.PolicyExtensionsPerPath[policyFolder])
                        {
                            string randomFilePath;
                            if (CreateRandomPath(randomDirPath, extension, null, out randomFilePath))
                            {
                                Logger.Instance.Log(LogLevel.Info, _source,
                                    "Create Dummy File with path '{0}' for extension='{1}', folderPolicy='{2}' and requestType='{3}'",
                                    randomFilePath, extension.ToString(), policyFolder1, monitoredFolder.Type);
                                // Each written file is recorded with the SID of the user folder it
                                // was planted for.
                                createdDummies.Add(new InternalFileInformation(randomFilePath, monitoredFolder.Sid,
                                                InternalFileInformationType.File));
                            }
                        }
                        // The directory entry is recorded only when rootNotExistDir was filled by
                        // PathHelper.EnsureValidPath; otherwise only the files are stored.
                        if (rootNotExistDir != null) createdDummies.Add(new InternalFileInformation(rootNotExistDir, monitoredFolder.Sid, InternalFileInformationType.Directory));
                    }
                }
            }

            Logger.Instance.Log(LogLevel.Debug, _source,
                $"Created {createdDummies.Count} Dummies on disk with folderType '{folderType}' and userSids '{usersSidString}'");

            return createdDummies;
        }

        internal bool CreateRandomDirectory(string policyPath, out string randomDirPath, out string rootNotExistDir)
        {
            // Seeding from a new GUID's hash gives each call its own sequence, so calls made in
            // quick succession do not repeat names.
            var rnd = new Random(Guid.NewGuid().GetHashCode());
            
            rootNotExistDir = null;
            randomDirPath = string.Empty;

            // randomDirPath and rootNotExistDir are reset first, so on any failure the caller sees
            // empty or null outputs, or the partly built directory path.
            if (string.IsNullOrEmpty(policyPath)) return false;

            var lastFolderName = PathHelper.GetLastFolder(policyPath);
            // The decoy folder takes a synonym of the last folder name, placed in that name's
            // position, so it sits beside similar-looking folders.
            var newSynomousName = rnd.RandomSynonymWords(lastFolderName);
            randomDirPath = policyPath.Replace(lastFolderName, newSynomousName);

            if (!PathHelper.EnsureValidPath(randomDirPath, ref rootNotExistDir, FileAttributes.Normal)) return false;

            string fullPath;
            // The timestamp suffix gives the .lnk file a unique name, and the link is then used as
            // the folder's icon source.
            if (!CreateRandomPath(randomDirPath, Extension.lnk, DateTime.Now.Ticks.ToString(), out fullPath))
                return false;

            var randomFileName = fullPath;

            FolderIconHelper iconHelper = new FolderIconHelper(randomDirPath, randomFileName);
            // Customizes the new folder's icon with the link just written; a failure here is not
            // reported through the return value.
            iconHelper.SetFolderIcon(false, true, string.Empty, true);

            return true;
        }

        internal IEnumerable<InternalFileInformation> OverrideDummies(ShellFolderType folderType,
            IEnumerable<InternalFileInformation> dummiesInDB)
        {
            Logger.Instance.Log(LogLevel.Debug, _source,
                $"OverrideDummies on disk starts");

            List<InternalFileInformation> affectedDummies = new List<InternalFileInformation>();
            // Runs for each SID that currently has a user or machine folder, so records of users
            // who are not logged in are left alone on this pass.
            foreach (var sid in GetSIDs(folderType))
            {
                Logger.Instance.Log(LogLevel.Debug, _source,
                    $"Check if Dummies in DB exists on disk for usersSid '{sid}'");

                // Directories are re-created before files, so a missing decoy folder exists again
                // before the files inside it are rewritten.
                affectedDummies.AddRange(
                    OverrideDummyDirectories(dummiesInDB.Where(d => ((d.Type == InternalFileInformationType.Directory) && (d.Sid == sid)))));
                affectedDummies.AddRange(
                    OverrideDummyFiles(dummiesInDB.Where(
                        d => ((d.Type == InternalFileInformationType.File) && (d.Sid == sid)))));
            }

            Logger.Instance.Log(LogLevel.Debug, _source,
                $"Override '{affectedDummies.Count}' Dummies finished on disk");

            return affectedDummies;
        }

        internal IEnumerable<InternalFileInformation> OverrideDummyFiles(IEnumerable<InternalFileInformation> files)
        {
            List<InternalFileInformation> affectedDummyFiles = new List<InternalFileInformation>();
            try
            {
                // An exception stops the loop, but the files already rewritten are still returned.
                foreach (var file in files)
                {
                    //if it is file and doesn't exist
                    if (!File.Exists(file.Path))
                    {
                        // The stored extension must map to the Extension enum (case-insensitive),
                        // because it decides which kind of random content is generated.
                        var fileExtension = StringExtension.GetFileExtenssion(file.Path, true);
                        Extension parsedExtension;
                        if (!Enum.TryParse(fileExtension, true, out parsedExtension))
                        {
                            Logger.Instance.Log(LogLevel.Error, _source,
                                $"Cant parse {fileExtension} extension");
                            continue;
                        }

                        // The file is rewritten at its stored path instead of a new random name,
                        // so the database record stays valid and is returned unchanged.
                        if (OverrideRandomFilePath(file.Path, parsedExtension))
                        {
                            Logger.Instance.Log(LogLevel.Info, _source,
                                "Re-create DummyFile on disk with path '{0}' and usersSid='{1}'", file.Path, file.Sid);
                            affectedDummyFiles.Add(new InternalFileInformation(file.Path, file.Sid, InternalFileInformationType.File));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, _source, $"Failed Create dir , ex  {ex} ");
            }
            return affectedDummyFiles;
        }

        internal IEnumerable<InternalFileInformation> OverrideDummyDirectories(
            IEnumerable<InternalFileInformation> directories)
        {
            // Rebuilds missing decoy folders at their stored paths, mirroring
            // CreateRandomDirectory's link-and-icon steps.
            List<InternalFileInformation> affectedDummyDirectories = new List<InternalFileInformation>();
            try
            {
                // An exception stops the loop, but the folders already rebuilt are still returned.
                foreach (var directory in directories)
                {
                    //if the directory of the generated file not exist or the extension is not allowed
                    if (!Directory.Exists(directory.Path) && PathHelper.EnsureValidPath(directory.Path, FileAttributes.Normal))
                    {
                        string randomFilePath;
                        // Like CreateRandomDirectory, a timestamp-suffixed .lnk is written first
                        // and then used to set the folder icon; a folder whose link cannot be
                        // written is not reported as rebuilt.
                        if (CreateRandomPath(directory.Path, Extension.lnk, DateTime.Now.Ticks.ToString(),
                            out randomFilePath))
                        {
                            FolderIconHelper iconHelper = new FolderIconHelper(directory.Path, randomFilePath);
                            iconHelper.SetFolderIcon(false, true, string.Empty, true);
                            Logger.Instance.Log(LogLevel.Info, _source,
                                "Re-create DummyFolder on disk with path '{0}' and userSid='{1}'", directory.Path, directory.Sid);
                            affectedDummyDirectories.Add(new InternalFileInformation(directory.Path, directory.Sid, InternalFileInformationType.Directory));
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.Instance.Log(LogLevel.Error, _source, $"Failed Create dir , ex  {ex} ");
            }
            return affectedDummyDirectories;
        }

        internal static void DeleteDummies()
        {
            // Static so it can run without a configured instance; it works only from the database
            // records, not from _dummyFilesForInspection.
            Logger.Instance.Log(LogLevel.Info, _source, "Start DeleteDummies on disk");
            IEnumerable<InternalFileInformation> dummies;
            // When the database read fails, nothing is deleted and the records remain.
            if (!InternalFileInformationDataAccess.GetDummies(out dummies)) return;

            //Delete all created files in system.
            DeleteDummyFiles(dummies.Where(file => file.Type == InternalFileInformationType.File));
            // Folders are handled after files, since a folder is only removed once it holds no
            // visible files.
            DeleteDummyFolders(dummies.Where(file => file.Type == InternalFileInformationType.Directory));

            Logger.Instance.Log(LogLevel.Info, _source, $"Deleted '{dummies.Count()}' Dummies on disk");

            // Records are cleared whatever happened to the individual disk deletions, because
            // TryDeleteFile results are ignored.
            InternalFileInformationDataAccess.DeleteDummies();
        }

        internal static void DeleteDummyFiles(IEnumerable<InternalFileInformation> dummyFilesDelete)
        {
            // A null sequence is a no-op; each deletion is attempted separately.
            if (dummyFilesDelete == null) return;

            foreach (var file in dummyFilesDelete)
            {
                Logger.Instance.Log(LogLevel.Debug, _source, $"Delete dummy File {file.Path} ");
                FileHelper.TryDeleteFile(file.Path);
            }
        }

        internal static void DeleteDummyFolders(IEnumerable<InternalFileInformation> dummyFoldersDelete)
        {
            // A null sequence is a no-op; folders already gone are skipped.
            if (dummyFoldersDelete == null) return;

            foreach (var folder in dummyFoldersDelete)
            {
                if (Directory.Exists(folder.Path))
                {
                    DirectoryInfo parentFolder = new DirectoryInfo(folder.Path);
                    // Only files directly in the folder are checked; subfolders are not
                    // considered.
                    var notHiddenChild = parentFolder.GetFiles().Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden));
                    // A folder holding only hidden files still counts as empty and is deleted; one
                    // visible file keeps the whole folder.
                    if (notHiddenChild.Count() == 0)
                    {
                        Logger.Instance.Log(LogLevel.Debug, _source, "Delete dummy Directory {0} ", folder.Path);
                        PathHelper.TryDeleteDirectory(folder.Path);
                    }
                }
            }
        }

        #endregion

        #region Msthods-Helper

        internal bool CreateRandomPath(string path, Extension extension, string suffix, out string randomFilePath)
        {
            // On failure the output stays empty and false is returned; on success it is the
            // generated full path.
            randomFilePath = string.Empty;

            // Creates a small pool (maximum total size 1, maximum buffer size 1024) for the random
            // file writer to use.
            BufferManager bufferManager = BufferManager.CreateBufferManager(1, 1024);
            // RandomFileName builds a random name inside path with the optional suffix and
            // extension; the GUID-hash seed avoids repeated names across calls.
            var rndFileName = new RandomFileName(new Random(Guid.NewGuid().GetHashCode()), path, suffix, extension);

            BaseRandomFile rndFile = BaseRandomFile.CreateRandomFile(rndFileName, bufferManager);
            // Either no writer for the extension or a failed write counts as failure.
            if (rndFile == null || !rndFile.WriteFile()) return false;

            randomFilePath = rndFileName.FullPath;
            return true;
        }

        internal bool OverrideRandomFilePath(string destFileName, Extension extension)
        {
            BufferManager bufferManager = BufferManager.CreateBufferManager(1, 1024);

            // FullPath is forced to the given destination, so the file is rewritten at exactly the
            // stored location.
            BaseRandomFile rndFile =
                BaseRandomFile.CreateRandomFile(
                    new RandomFileName(destFileName, extension) { FullPath = destFileName }, bufferManager);

            if (rndFile == null || !rndFile.WriteFile()) return false;

            return true;
        }

        internal IEnumerable<ShellFolderInfo> ExpandShellFolderPath(string path, ShellFolderType folderType,
            IEnumerable<string> usersSid = null)
        {
            // The returned list is empty rather than null when the path cannot be mapped, so
            // CreateDummies simply plants nothing for that template.
            List<ShellFolderInfo> monitoredFolders = new List<ShellFolderInfo>();
            ShellFoldersGroup sfg = default(ShellFoldersGroup);
            // sfg receives the shell folder group that the path refers to and is then used to find
            // every concrete folder for that group.
            if (!ShellFolders.Instance.ContainsShellFolder(path, ref sfg)) {
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WarnFormat(_source, $"Be careful the path '{path} won't be created as honeypot cause it does not contain shell folder");
                return monitoredFolders;
            }
            // Depending on folderType and usersSid this yields one folder per user and/or the
            // machine-wide folder, each with its SID.
            var foundedShellFolders = ShellFolders.Instance.FindShellFolder(sfg, folderType, usersSid);
            foreach (var foundedShellFolder in foundedShellFolders)
            {
                // The policy path is rebuilt per found folder with ReplaceFirstEntry, combining
                // the directory separator and that folder's path, and the folder's SID is kept so
                // decoys can be grouped per user.
                monitoredFolders.Add(new ShellFolderInfo(path.ReplaceFirstEntry(Path.DirectorySeparatorChar, foundedShellFolder.Path),
                    folderType, foundedShellFolder.Sid));
            }

            return monitoredFolders;
        }

        protected override int CalcRankInternal()
        {
            var retVal = 0;
            // The first range containing Count wins, so the order of Policy.RangeRanks matters;
            // with ranges 0–2→1 and 3–10→5, a Count of 4 gives 5, and a Count outside every range
            // gives 0.
            foreach (var rankRang in Policy.RangeRanks)
            {
                if (rankRang.Range.ContainsValue(Count))
                {
                    retVal = rankRang.Rank;
                    break;
                }
            }
            return retVal;
        }

        internal IEnumerable<string> GetSIDs(ShellFolderType userType)
        {
            // Supplies the SIDs used to group decoys; ShellFolders must have been loaded first, as
            // PolicyChangedEvent does.
            switch (userType)
            {
                case ShellFolderType.USER:
                    return ShellFolders.Instance.LoggedInUsersSID;
                case ShellFolderType.SYSTEM_ALUSERS:
                    // The machine-wide entry is always represented by this single fixed SID
                    // string.
                    return new List<string>
                    {
                        "S-1-1-1" //Builtin directory
                    };
                case ShellFolderType.SYSTEM_EVERYONE:
                    // Logged-in user SIDs come first, then the fixed machine-wide SID.
                    var sidList = new List<string>();
                    sidList.AddRange(ShellFolders.Instance.LoggedInUsersSID);
                    sidList.Add("S-1-1-1"); //Program Data, this is not relevant to users.
                    return sidList;
                default:
                    // Any other folder type yields no SIDs, so no decoys are created or checked
                    // for it.
                    return Enumerable.Empty<string>();
            }
        }

        #endregion
    }
}
