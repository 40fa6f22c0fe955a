/*
 * Selects which files of one forensics incident go into the archive. The choice is driven by the
 * remediation json in the report's json folder and by the configured reputation and extension
 * lists. Init reads the json, fetches the incident's quarantined files from RemediationConnector,
 * and runs every remediation entry through HandleRemediationFile. Files chosen by reputation, and
 * quarantined files chosen by extension, go into a dictionary keyed by MD5. Unquarantined files
 * chosen by extension go into a list of local paths. Both collections are passed to SetFiles at
 * the end.
 */
using DataCollection.Connectors;
using DataCollection.Const;
using DataCollection.Data;
using DataCollection.Helper;
using DataCollection.Parsers;
using EPNetUtils.Helper.Log;
using RemediationServiceContractLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataCollection.Entities.DataCollectionTypes
{
    public class AttackFiles : DataTypeBase
    {
        /// <summary>
        /// Maps MD5 to path; the first path stored for a hash wins.
        /// </summary>
        private Dictionary<string, string> _filesFromRemediationDir = new Dictionary<string, string>();
        /// <summary>
        /// Local paths, deduplicated without regard to case.
        /// </summary>
        private List<string> _filesFromLocalDir = new List<string>();
        /// <summary>
        /// Quarantine records of this incident. Init fills them before any entry is handled,
        /// because GetOriginalPath searches them.
        /// </summary>
        private List<Quarantine> _qFiles;
        private List<Reputation> _includedByRep;
        private List<string> _includedByExtention;

        public AttackFiles(string reportFolder, ForensicsReport forensicsReport)
        {
            _includedByRep = forensicsReport.IncludedFilesByReputation;
            _includedByExtention = forensicsReport.IncludedFilesByExtentions;
            Init(reportFolder);
        }
       
        void Init(string reportFolder)
        {
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Set data Type: {0} to collect", this.GetType().Name);

                RemediationJson remediationJson = JsonsHelper.DeserializeForensicsRemediation(Path.Combine(reportFolder, "json", Constants.RemediationJS));
                // An empty file list ends Init with nothing set to collect.
                if (remediationJson.remediationFiles.Count == 0)
                {
                    CallbackLogManager.Instance.Error(_source, "Remedaition files from json are empty");
                    return;
                }

                // The quarantine lookup is keyed by the last segment of the report folder path.
                _qFiles = RemediationConnector.Instance.GetQuarantinedFiles(Path.GetFileName(reportFolder));

                remediationJson.remediationFiles.ForEach(file => HandleRemediationFile(file));

                if (_filesFromRemediationDir.Count != 0)
                {
                    SetFiles(_filesFromRemediationDir.Values.ToArray(), null);
                }
                if (_filesFromLocalDir.Count != 0)
                {
                    SetFiles(_filesFromLocalDir.ToArray(), null);
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during attack files Init, Exeption: {0}", ex.ToString());
            }
        }

        private void HandleRemediationFile(remediationFiles rf)
        {
            if (String.IsNullOrEmpty(rf.file_path))
            {
                return;
            }

            Reputation rep = EnumsHelper.FromStringToReputationEnum(rf.reputation);
            CallbackLogManager.Instance.DebugFormat(_source, "Handle remediation file path: {0}, reputation: {1} from json", rf.file_path, rep.ToString());

            // A reputation outside these four is judged only against the reputation list. The four
            // themselves go to the extension list.
            if (rep != Reputation.Uncalculated && rep != Reputation.Unavailable && rep != Reputation.Trusted && rep != Reputation.Innocent)
            {
                IncludeByReputation(rf, rep);
            }
            else
            {
                IncludeByExtention(rf, rep);
            }
        }

        /// <summary>
        /// Returns the quarantine record whose original path equals path, ignoring case, or null
        /// when the file was not quarantined.
        /// </summary>
        private Quarantine GetOriginalPath(string path)
        {
            return _qFiles.Find(qFile => qFile.OriginalPath.ToLower() == path.ToLower());
        }

        /// <summary>
        /// Accepts configured extensions with or without a leading dot, ignoring case. Both ".dll"
        /// and "dll" match C:\x\lib.DLL, whose extension is ".DLL". The first match adds the file
        /// and ends the loop.
        /// </summary>
        private void IncludeByExtention(remediationFiles rf, Reputation rep)
        {
            string ext = Path.GetExtension(rf.file_path);
            foreach (string eExt in _includedByExtention)
            {
                // .exe/.dll/...
                if (eExt.StartsWith(".") && eExt.ToLower() == ext.ToLower())
                {
                    AddFileByExtention(rf);
                    return;
                }
                // exe/dll/...
                else if ("." + eExt.ToLower() == ext.ToLower())
                {
                    AddFileByExtention(rf);
                    return;
                }
            }
        }

        /// <summary>
        /// Compares reputation names, ignoring case, with the configured list.
        /// </summary>
        private void IncludeByReputation(remediationFiles rf, Reputation rep)
        {
            if (_includedByRep.Any(includedRep => includedRep.ToString().ToLower() == rep.ToString().ToLower()))
            {
                AddFileByReputation(rf);
            }
        }

        /// <summary>
        /// The md5 from the json is the key whether the path comes from quarantine or is the
        /// original path.
        /// </summary>
        private void AddFileByReputation(remediationFiles rf)
        {
            var f = GetOriginalPath(rf.file_path);
            if (f != null)
            {
                AddFileTofilesFromRemediationDir(f.ArchivePath, rf.md5);
            }
            else
            {
                AddFileTofilesFromRemediationDir(rf.file_path, rf.md5);
            }
        }

        /// <summary>
        /// For a quarantined file, the key is the quarantine record's MD5 bytes encoded in Base64.
        /// </summary>
        private void AddFileByExtention(remediationFiles rf)
        {
            var f = GetOriginalPath(rf.file_path);
            if (f != null)
            {
                AddFileTofilesFromRemediationDir(f.ArchivePath, Convert.ToBase64String(f.MD5.ToArray()));
            }
            else
            {
                AddFileTofilesFromLocalDir(rf);
            }
        }

        /// <summary>
        /// Entries without a hash are dropped with a warning, because the hash is the dictionary
        /// key.
        /// </summary>
        private void AddFileTofilesFromRemediationDir(string path, string md5)
        {
            if (String.IsNullOrEmpty(md5))
            {
                CallbackLogManager.Instance.WarnFormat(_source, "File md5 is empty, path: {0}", path);
                return;
            }
            if (_filesFromRemediationDir.ContainsKey(md5))
            {
                CallbackLogManager.Instance.DebugFormat(_source, "file path: {0} md5: {1} already in the dictionary", path, md5);
                return;
            }

            _filesFromRemediationDir[md5] = path;
            CallbackLogManager.Instance.InfoFormat(_source, "File path: {0} md5: {1} added to attack files", path, md5);
        }

        private void AddFileTofilesFromLocalDir(remediationFiles rf)
        {
            if (_filesFromLocalDir.Any(f => f.ToLower() == rf.file_path.ToLower()))
            {
                CallbackLogManager.Instance.DebugFormat(_source, "file path: {0} already in the list", rf.file_path);
                return;
            }

            _filesFromLocalDir.Add(rf.file_path);
            CallbackLogManager.Instance.InfoFormat(_source, "File path: {0} added to attack files", rf.file_path);
        }
    }
}
