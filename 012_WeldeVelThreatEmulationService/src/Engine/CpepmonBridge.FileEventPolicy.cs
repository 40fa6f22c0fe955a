/*
 * Decides how a file event should be handled and fills in the file's details before analysis, as
 * part of the nested file-event type in CpepmonBridge. GetPolicyAction starts from the bridge's
 * default mode, applies any matching rule from the configured policy, then lowers Block to Prevent
 * when the user released the file or the bridge is not in SimplePrevent mode.
 * FillMissingInformation fills in FileInfo step by step and stops at the first shortcut that
 * settles a verdict: excluded folders, cache hits, size limits, file updates, backup failures,
 * type checks and process association. Both methods read and write the shared FileInfo and use the
 * outer bridge's fields and the SettingsProvider singleton.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using EPNetUtils.Helper.Log;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Service.Database;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using System.Threading;
using WeldeVel.ThreatEmulation.Infrastructure;
using System.Diagnostics;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public partial class CpepmonBridge
    {

        public abstract partial class CpepmonFsFileEvent : CpepmonFsEvent
        {
            /// <summary>
            /// Stored in _userAcknowledgedBlocking; in this code it is only written to the policy
            /// log line and does not change the chosen action.
            /// </summary>
            public bool UserAcknowledgedBlocking
            {
                get { return _userAcknowledgedBlocking; }
                set { _userAcknowledgedBlocking = value; }
            }

            /// <summary>
            /// Exposes the _eventReady event object directly, so a caller can swap it out or wait
            /// on it.
            /// </summary>
            public ManualResetEventSlim FileInfoReadyEvent
            {
                get { return _eventReady; }
                set { _eventReady = value; }
            }

            
            /// <summary>
            /// Worked example: default Prevent and a rule returning Block give Block under
            /// SimplePrevent with no user release; in any other operating mode, or once the user
            /// has released the file, the result becomes Prevent.
            /// </summary>
            public override RuleActionEnum GetPolicyAction()
            {
                var res = RuleActionEnum.Ignore;

                // The default mode overwrites the Ignore start value, so the default applies
                // whenever no rule matches.
                var defaultMode = cpepmonBridge.DecideDefaultProcessingMode(this);
                res = defaultMode;

                BMPolicyInfo policyInfo = SettingsProvider.Instance.BMPolicy;
                BMRule activatingRule = null;

                // activatingRule is kept in MatchingRule only when the rule gives a non-Ignore
                // action, so a rule that yields Ignore leaves MatchingRule unchanged.
                var ruleActionMaybe = policyInfo.GetPolicyActionForFileInfo(FileInfo, null, out activatingRule);
                
                // Policy action MUST not be indifferent, its always either block or prevent
                if (ruleActionMaybe != RuleActionEnum.Ignore)
                {
                    res = ruleActionMaybe;
                    MatchingRule = activatingRule;
                }
                
                // A user release only lowers Block, so a Prevent result is kept.
                if(res == RuleActionEnum.Block && UserReleasedFile)
                {
                    res = RuleActionEnum.Prevent;
                }
                
                // Outside SimplePrevent, Block is never returned, whatever the policy or default
                // says.
                if (cpepmonBridge._OperatingMode != OperatingModeEnum.SimplePrevent && res == RuleActionEnum.Block)
                {
                    res = RuleActionEnum.Prevent;
                }

                CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "Policy actions for path: '{0}' default: '{1}', policy: '{2}', user released: '{3}', user understood: '{4}', final: '{5}'", FileInfo.Path, defaultMode, ruleActionMaybe, UserReleasedFile, UserAcknowledgedBlocking, res);
                
                return res;
            }

            /// <summary>
            /// Returns how the verdict was reached; Unknown is the only result that leaves the file
            /// for full analysis. Timing markers with matching 1/2 labels bracket the slow steps.
            /// </summary>
            ImageInfo.VerdictSourceEnum FillMissingInformation()
            {
                AddTimeEvent("fill start");

                // Example: a path ending in "Report.PDF" gives ".pdf", then "pdf" once the dot is
                // removed; a path with no extension leaves an empty string.
                FileInfo.NaiveExt = Path.GetExtension(FileInfo.Path).ToLower();
                if (!String.IsNullOrEmpty(FileInfo.NaiveExt))
                    FileInfo.NaiveExt = FileInfo.NaiveExt.Replace(".", "");
                FileInfo.Name = Path.GetFileName(FileInfo.Path);

                // Files the service writes into its own backup or report folders are marked
                // benign, so its own output is not analysed again.
                if (FileInfo.Path.StartsWith(SettingsProvider.Instance.StaticPolicy.BackupDir) || FileInfo.Path.StartsWith(SettingsProvider.Instance.StaticPolicy.ReportDir))
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Flow, "Ignoring file creation in backup or report dirs: '{0}'", FileInfo.Path);
                    FileInfo.ImageStatus = ImageInfo.ImageStatusEnum.Benign;
                    return ImageInfo.VerdictSourceEnum.LocalWhitelist;
                }

                // Is network path?
                FileInfo.IsOnNetworkDrive = NativeMethods.PathIsNetworkPath(FileInfo.Path);

                // Is a locally analyzed image with file name, sig and result?
                if (!string.IsNullOrEmpty(FileInfo.Sha1) &&
                    Database.Database.Instance.GetStoredInformation(FileInfo))
                {
                    // A stored record that is not benign does not end the method; the file goes on
                    // to backup and classification.
                    if (FileInfo.ImageStatus == ImageInfo.ImageStatusEnum.Benign)
                    {
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "File '{0}' is benign according to local cache",
                            FileInfo.Path);

                        return ImageInfo.VerdictSourceEnum.ImageCache;
                    }
                }
                
                AddTimeEvent("1open stream");
                // Returns null when the file cannot be opened, which gives Error before any size
                // or backup work.
                using (Stream stream = cpepmonBridge.OpenFileInfoStreamImpersonatedRedirected(this))
                {
                    if (stream == null)
                    {
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Warning, "Failed to open Stream for '{0}'", FileInfo.DevicePath);
                        return ImageInfo.VerdictSourceEnum.Error;
                    }

                    AddTimeEvent("2open stream");
                    // A size of zero is taken to mean unknown, so the stream length is used
                    // instead.
                    if (FileInfo.Size == 0)
                        FileInfo.Size = stream.Length;

                    // Oversized files are marked benign and skipped, not blocked.
                    if (FileInfo.Size > cpepmonBridge._maxFileSize)
                    {
                        FileInfo.ImageStatus = ImageInfo.ImageStatusEnum.Benign;
                        return ImageInfo.VerdictSourceEnum.SizeError;
                    }

                    // FileUpdated is checked before and after the backup because the file can
                    // change while it is being copied; the backup result itself can also report
                    // the change.
                    if (FileInfo.FileUpdated)
                        return ImageInfo.VerdictSourceEnum.FileUpdated;

                    AddTimeEvent("1backup");
                    var backup = cpepmonBridge.MakeFileInfoBackup(this, stream);
                    AddTimeEvent("2backup");
                    // IsBackupDone is set before the backup result is checked, so it is also true
                    // when the backup failed.
                    FileInfo.IsBackupDone = true;
                    if (FileInfo.FileUpdated)
                    {
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "fi: file updated dbIndex({0})", FileInfo.CpepmonDbIndex);
                        return ImageInfo.VerdictSourceEnum.FileUpdated;
                    }

                    if (backup == CpepmonBridge.BackupResult.FileUpdated)
                    {
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "backup result: file updated dbIndex({0})", FileInfo.CpepmonDbIndex);
                        return ImageInfo.VerdictSourceEnum.FileUpdated;
                    }

                    CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "Backup result for file '{0}': '{1}'", FileInfo.Path, backup);

                    // Only Success goes on; any other backup result gives Error and stops.
                    if (backup != CpepmonBridge.BackupResult.Success)
                        return ImageInfo.VerdictSourceEnum.Error;
                }

                // The Sha1 is expected to be set by the backup, so this second cache lookup can
                // hit even when the first was skipped for lack of a hash.
                if (FileInfo.Sha1 != null)
                {
                    CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "Try filter by Local cache sha1: '{0}'", FileInfo.Sha1);
                    if (Database.Database.Instance.TryGetLocalCacheBenignVerdict(FileInfo) && FileInfo.ImageStatus == ImageInfo.ImageStatusEnum.Benign)
                    {
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "File '{0}' is benign according to local cache",
                            FileInfo.Path);

                        return ImageInfo.VerdictSourceEnum.ImageCache;
                    }
                }
                else
                    CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Error, "Sha1 ia null after backup, file: '{0}'", FileInfo.DevicePath);


                AddTimeEvent("1classify");
                // Classification reads the backup copy at BackupPath, not the live file, so it
                // sees the content that was hashed.
                using (var fs = new FileStream(FileInfo.BackupPath, FileMode.Open, FileAccess.Read))
                {
                    // A SignatureId that is already set is reused; the post-classification step
                    // always runs on the same stream.
                    if (FileInfo.SignatureId == null) FileInfo.SignatureId = WeldeVel.ThreatEmulation.Infrastructure.FileType.Classifier.Instance.PreClassifyFileStream(fs, FileInfo.Path);
                    var type = WeldeVel.ThreatEmulation.Infrastructure.FileType.Classifier.Instance.PostClassifyFileStream(fs, FileInfo.Path, FileInfo.SignatureId);
                    // An empty type skips the extension check, and the file goes on to the process
                    // check.
                    if(!string.IsNullOrEmpty(type))
                    {
                        FileInfo.StrongExt = type;
                        var eligible = true;
                        // A type found in _eligibleExts (case-insensitive) clears the flag and
                        // goes on to analysis; any other type is marked benign with
                        // UnclassifiedExt. The log prints the negated flag.
                        foreach (string eligibleExt in cpepmonBridge._eligibleExts)
                        {
                            if (string.Compare(eligibleExt, FileInfo.StrongExt, true) == 0)
                            {
                                eligible = false;
                                break;
                            }
                        }
                        CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "File '{0}' has signature id '{1}' with type '{2}', eligible: '{3}'", FileInfo.Path, FileInfo.SignatureId, FileInfo.StrongExt, !eligible);
                        
                        if (eligible)
                        {
                            FileInfo.ImageStatus = ImageInfo.ImageStatusEnum.Benign;
                            return ImageInfo.VerdictSourceEnum.UnclassifiedExt;
                        }
                    }
                }
                AddTimeEvent("2classify");

                // Runs last, so a file made by an associated process has already been backed up
                // and classified before it is let through as benign.
                if (cpepmonBridge.IsProcessAssociatedWithFileInfo(FileInfo.CreatingProcess, this))
                {
                    CallbackLogManager.Instance.WriteLog(CpepmonBridge._source, LogLevel.Flow, "Process '{0}' created associated file, ignoring. file: {1}", FileInfo.CreatingProcess.ToString(), FileInfo.Path);
                    FileInfo.ImageStatus = ImageInfo.ImageStatusEnum.Benign;
                    return ImageInfo.VerdictSourceEnum.ProcessWhiteList;
                }
                
                // Unknown means no shortcut applied and the file still needs analysis (the caller
                // goes on only on Unknown).
                return ImageInfo.VerdictSourceEnum.Unknown;
            }
        }
    }
}
