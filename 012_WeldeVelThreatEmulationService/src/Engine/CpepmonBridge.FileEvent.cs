/*
 * Decides what happens to a file reported by the file-system filter and then closes out its event.
 * HandleFileToBeProcessed runs a chain of early exits (copy with no db index, policy skip, updated
 * file, missing information, trusted signature, unassociated or associated process). If none
 * applies, it hands the event to the _onFileWritten callback and leaves it open. Any other verdict
 * marks the event processed and allowed, then calls FinishProcessing. For file events that reaches
 * FinishFileProcessing, which releases waiting events, sends the finish request to the kernel
 * port, records telemetry, updates UI and database, and removes the backup.
 */
#pragma warning disable 1591

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Service.UserInterface;
    using WeldeVel.ThreatEmulation.Infrastructure;
    using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
    using WeldeVel.ThreatEmulation.Infrastructure.File;
    using WeldeVel.ThreatEmulation.Infrastructure.FileType;
    using WeldeVel.ThreatEmulation.Service.Database;
    using WeldeVel.ThreatEmulation.Service.Reporting;
    using System.Runtime.CompilerServices;
    using Microsoft.Win32.SafeHandles;
    using System.IO;
    using EPNetUtils.Helper;

    /// <summary>
    /// Managed part between TE service and native part of TeCpepmon: TeFltDrv-TeCpepmon-TESvc. 
    /// Make callbacks from kernel and cpepmond to managed code and a-sync events. 
    /// Analyze of tasks(create a file and dub to official path).
    /// </summary>
    public partial class CpepmonBridge
    {
        public abstract partial class CpepmonFsFileEvent : CpepmonFsEvent
        {
            /// <summary>
            /// Set to true in the finally block of HandleFileToBeProcessed once any verdict other
            /// than Unknown is reached; volatile so other threads reading it see that write.
            /// </summary>
            public volatile bool AllowAccess = false;

            public List<CpepmonFsEventAccessToProcessingFile> _fileAccessStats =
                new List<CpepmonFsEventAccessToProcessingFile>();

            /// <summary>
            /// Events waiting on this file; FinishFileProcessing sets each one's AllowAccessControl
            /// to the computed decision before replying, while holding a lock on this list, so code
            /// adding to it should lock the same list.
            /// </summary>
            public List<CpepmonFsEventAccessToProcessingFile> AccessToProcessingEventList =
                new List<CpepmonFsEventAccessToProcessingFile>();

            /// <summary>
            /// Replied to in FinishFileProcessing before AccessToProcessingEventList and without
            /// changing their access control, and only when the file has a valid cpepmon db index.
            /// </summary>
            public List<CpepmonFsEvent> ExclusiveAccessList = new List<CpepmonFsEvent>();

            public ImageInfo.VerdictSourceEnum HandleFileToBeProcessed()
            {
                // Unknown means the event stays open: the finally block below treats every other
                // value, including InternalError, as a final verdict and closes the event.
                var result = ImageInfo.VerdictSourceEnum.Unknown;

                try
                {
                    // A copy notification without a cpepmon db index only gets its path entry
                    // recorded; it returns DontProcessFileCopy, so the finally block allows access
                    // and finishes it.
                    if (FileInfo.NotificationReason.HasFlag(MaliciousFileInfo.FileNotificationReason.FileCopy) &&
                        FileInfo.CpepmonDbIndex == _invalidDbIndex)
                    {
                        Database.Instance.InsertPathEntryIfCopy(FileInfo);
                        ReplyRequired = false;

                        _source.InfoFormat("File Copy detected: {0}, dbIdx: {1}, NotificationReason: {2}", FileInfo.Path, FileInfo.CpepmonDbIndex, FileInfo.NotificationReason.ToString());
                        _source.DebugFormat("File Copy detected: {0}, dbIdx: {1}, NotificationReason: {2}", FileInfo.Path, FileInfo.CpepmonDbIndex, FileInfo.NotificationReason.ToString());
                        return result = ImageInfo.VerdictSourceEnum.DontProcessFileCopy;
                    }

                    // Policy Skip rules are checked before FillMissingInformation, so excluded
                    // files are closed without collecting any further information;
                    // TryFilterByRulles stores the matching rule.
                    if (TryFilterByRulles())
                    {
                        _source.InfoFormat("Process {0} was filtered access to dbIdx: {1}", FileInfo.CreatingProcess.ProcessPath, DbIndex);
                        return result = ImageInfo.VerdictSourceEnum.SkippedByBrowserHandlerOrOtherException;
                    }

                    if (FileInfo.FileUpdated)
                    {
                        return result = ImageInfo.VerdictSourceEnum.FileUpdated;
                    }

                    // The ready event is set right after filling, before any of the returns below,
                    // so threads waiting on FileInfo are released whether or not the file goes
                    // further.
                    result = FillMissingInformation();
                    FileInfoReadyEvent.Set();
                    if (result != ImageInfo.VerdictSourceEnum.Unknown)
                    {
                        return result;
                    }

                    // Checked again because FillMissingInformation runs between this check and the
                    // first one.
                    if (FileInfo.FileUpdated)
                    {
                        return result = ImageInfo.VerdictSourceEnum.FileUpdated;
                    }

//Check sign
                    _source.InfoFormat("Before using Reputation service for File '{0}'", FileInfo.Path);
                    // A failure in the reputation check is only logged and processing continues,
                    // so the file is then handled as not signed by a trusted vendor.
                    try
                    {
                        AddTimeEvent("1FRTrust");
                        // The certificate is read from the backup copy, which FinishFileProcessing
                        // removes only at its very end.
                        FileInfo.IsSignedByTrustedVendor = CpepmonBridge._frService.HasTrustedCertificate(FileInfo.BackupPath);
                        AddTimeEvent("2FRTrust");
                                        
                        // Certificate is signed
                        // General condition to trust a file that is signed with a valid microsoft certificate switch here to more restrictive cases
                        if (FileInfo.IsSignedByTrustedVendor)   
                        {
                            _source.InfoFormat("File '{0}' is signed by trusted vendor", FileInfo.Path);
                            FileInfo.ImageStatus = ImageInfo.ImageStatusEnum.Clean;
                            return result = ImageInfo.VerdictSourceEnum.ReputationTrust; //MS File, don't Process.
                        }
                    }
                    catch (Exception ex)  
                    {
                        _source.Error(ex);
                    }
                    _source.InfoFormat("After using Reputation service for File '{0}'", FileInfo.Path);


                    // Stored on the event for every file that reaches this point, before any of
                    // the process-based branches below run.
                    CreatingProcessAssociated = cpepmonBridge.IsProcessAssociatedWithFileInfo(FileInfo.CreatingProcess, (this));
                    if (result == ImageInfo.VerdictSourceEnum.Unknown)
                    {
                        // Assumes an event with this notification type is a
                        // CpepmonFsEventAccessToNonLocalFile; the as cast would give null for any
                        // other type. Non-local access by an unassociated process closes the event
                        // as a transient file.
                        if (NotificationType == NotificationType.AccessToNonLocalFile &&
                            !cpepmonBridge.IsProcessAssociatedWithFileInfo((this as CpepmonFsEventAccessToNonLocalFile).AccessingProcess, (this)))
                        {
                            result = ImageInfo.VerdictSourceEnum.SkippedTransientFile;
                        }
                        else if (NotificationType == NotificationType.CreateLocalFile && CreatingProcessAssociated)
                        {
                            _source.InfoFormat("Associated Process {0} create local file {1}", FileInfo.CreatingProcess.ToString(), FileInfo.Path);
                            result = ImageInfo.VerdictSourceEnum.ProcessCreatedLocalFile;
                        }
                        else
                        {
                            var bmPolicy = SettingsProvider.Instance.BMPolicy;

                            BMRule matchingRule = null;
                            var action = bmPolicy.GetPolicyActionForFileInfo(
                                                        FileInfo, null, out matchingRule);
                            if (action != RuleActionEnum.NotDefined)
                                MatchingRule = matchingRule;

                            // Only when no Skip rule matches is the OnFileWritten callback
                            // invoked, which passes the file on. The result stays Unknown, so the finally block
                            // leaves the event open.
                            if (action == RuleActionEnum.Skip)
                                result = ImageInfo.VerdictSourceEnum.SkippedByBrowserHandlerOrOtherException;
                            else if (cpepmonBridge._onFileWritten != null)
                                cpepmonBridge._onFileWritten(this);

                        }
                    }
                    // When result is still Unknown here, the finally block does nothing, so
                    // Processed and AllowAccess stay unchanged and the event remains open.
                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception becomes InternalError, which the finally block treats as a
                    // verdict, so access is allowed and processing is finished.
                    _source.Error(ex);
                    result = ImageInfo.VerdictSourceEnum.InternalError;
                    return result;
                }
                finally
                {
                    if (result != ImageInfo.VerdictSourceEnum.Unknown)
                    {
                        Processed = true;
                        //if process should not be processed, allow access to it.
                        AllowAccess = true;
                        FileInfo.VerdictSource = result;

                        _source.InfoFormat("File should not be processed: '{0}', allowing. Path: '{1}' Db index: '{2}'",
                            result,
                            FileInfo.Path,
                            DbIndex);
                        _source.DebugFormat("File should not be processed: '{0}', allowing. Path: '{1}' Db index: '{2}'",
                            result,
                            FileInfo.Path,
                            DbIndex);

                        // Browser status is kept as is; every other status becomes Skipped, which
                        // makes FinishFileProcessing delete the file's path from the database.
                        if (FileInfo.FileStatus != MaliciousFileInfo.FileStatusEnum.Browser)
                            FileInfo.FileStatus = MaliciousFileInfo.FileStatusEnum.Skipped;

                        FinishProcessing();
                    }
                }
            }

            /// <summary>
            /// Releases the ready event's wait handle when the object is collected.
            /// </summary>
            ~CpepmonFsFileEvent()
            {
                if (FileInfoReadyEvent != null)
                    FileInfoReadyEvent.Dispose();
            }

            /// <summary>
            /// Subclasses set cpepmonBridge in their own constructors, as the two below do.
            /// </summary>
            protected CpepmonFsFileEvent()
            {
                
            }


            /// <summary>
            /// Closes a file event: unmaps it, releases waiters, tells the kernel the outcome,
            /// writes telemetry, updates UI and database, and removes the backup copy.
            /// </summary>
            public void FinishFileProcessing()
            {
                // Access is denied only for Infected; for example Clean or an unset status gives
                // allowAccess true.
                var allowAccess = FileInfo.ImageStatus != ImageInfo.ImageStatusEnum.Infected;

                AddTimeEvent("1UnMap");
                // The mapping is released before the ready event is set below.
                cpepmonBridge.FilterUnmapFileMapping(this);
                AddTimeEvent("2UnMap");

                FileInfoReadyEvent.Set();

                var signatureType = FileSignatureType.Unknown;

                if (FileInfo.SignatureId != null)
                {
                    try
                    {
                        // Single throws when no signature or more than one has this id; both cases
                        // go to the catch, are logged as duplicates, and signatureType stays
                        // Unknown.
                        Signature signature = cpepmonBridge._reportedSignatures.Single(x => x.Id == FileInfo.SignatureId);
                        signatureType = signature.FsType;
                    }
                    catch (Exception)
                    {
                        _source.ErrorFormat("More then one Signature with same Id: {0}", FileInfo.SignatureId);
                    }
                }             

                // remove link to current file for potential zombie events
                lock (cpepmonBridge._currentFileEvents)
                    cpepmonBridge._currentFileEvents.Remove(this);
                
                // Only a file with a valid cpepmon db index has waiting events and a kernel entry
                // to finish; without one, those replies and the kernel request are skipped.
                if (FileInfo.CpepmonDbIndex != _invalidDbIndex)
                {
                    lock (ExclusiveAccessList)
                    {
                        foreach (var ev in ExclusiveAccessList)
                            ev.ReplyMessage();
                    }
 
                    lock (AccessToProcessingEventList)
                    {
                        foreach (var ev in AccessToProcessingEventList)
                        {
                            ev.AllowAccessControl = allowAccess;
                            ev.ReplyMessage();
                        }
                    }

                    AddTimeEvent("1FinishKernel");
                    // The request is disposed by the using block once the message is sent.
                    using (var request = TeControlMessageWrapper.BuildFinishFileProcessingRequest(FileInfo.CpepmonDbIndex,
                            signatureType, allowAccess))
                    {
                        unsafe
                        {
                            int bytesReturned = 0;

                            // No reply buffer is passed; a non-zero return is only logged, with no
                            // retry, and the rest of the cleanup still runs.
                            var er = NativeMethods.FilterSendMessage(cpepmonBridge._cpepmonPort,
                                                   request.MemPtr, request.RequestSize, IntPtr.Zero,
                                                    0, ref bytesReturned);
                            if (er != 0)
                            {
                                _source.ErrorFormat("Can't FilterSendMessage TE_CTRL_FINISH_FILE_PROCESSING: {0} to dbindex:{1}", er, FileInfo.CpepmonDbIndex);
                            }
                        }
                    }                   
                    AddTimeEvent("2FinishKernel");
                }

                try
                {
                    // Telemetry failures are caught so they cannot stop the UI update, database
                    // cleanup and backup removal below.
                    Database.Instance.InsertCpepmonNotification(cpepmonBridge.CollectFileTelemetry(this));
                }
                catch (Exception e)
                {
                    _source.Error("Exception in collecting cpepmon telemetry");
                    _source.Error(e);
                }

                _source.InfoFormat("FinishFileProcessing dbindex:{4}, file '{0}', FsType '{1}' allow access '{2}', messages in process: '{3}'",
                                    FileInfo.Path,
                                    signatureType,
                                    allowAccess,
                                    cpepmonBridge._currentFileEvents.Count,
                                    DbIndex);

                // Pending user checks for this event are removed before the optional
                // processing-finished check is shown.
                UiWrapper.Instance.RemoveUserChecks(this);
                if (FileInfo.shouldShowProcessingFinishedUc)
                    UiWrapper.Instance.ShowFileProcessedUserCheck(FileInfo, DetectionSource.ThreatEmulation);

                // Skipped files, set in HandleFileToBeProcessed, have their path entry deleted by
                // device path.
                if (FileInfo.FileStatus == MaliciousFileInfo.FileStatusEnum.Skipped)
                {
                    _source.InfoFormat("Update info in DB about '{0}' File status: {1}",
                                        FileInfo.Path,
                                        FileInfo.FileStatus);
                    Database.Instance.DeletePath(FileInfo.DevicePath);
                }

                AddTimeEvent("1DbUpdate");

                // The backup copy is removed last, after every step above has run.
                cpepmonBridge.RemoveFileInfoBackup(FileInfo);
            }


            /// <summary>
            /// Returns true only for a Skip action, and only then records MatchingRule; NotDefined
            /// and any other action return false.
            /// </summary>
            public override Boolean TryFilterByRulles()
            {   // Skip if matches a rule
                BMRule matchingRule = null;
                var action = RuleActionEnum.NotDefined;

                BMPolicyInfo bmPolicy = SettingsProvider.Instance.BMPolicy;

                action = bmPolicy.GetPolicyActionForFileInfo(
                                 FileInfo, null, out matchingRule);

                if (action == RuleActionEnum.NotDefined)
                    return false;
                else if (action == RuleActionEnum.Skip)
                {
                    _source.InfoFormat("First Try policy exclusion for file {0}",
                        FileInfo.Path);
                    MatchingRule = matchingRule;
                    return true;
                }

                return false;
            }


        }

        /// <summary>
        /// CpepmonBridge.CpepmonFsEventReprocessing.
        /// </summary>
        public class CpepmonFsEventReprocessing : CpepmonFsFileEvent
        {
            /// <summary>
            /// Reprocessing events reuse the base file handling with this bridge.
            /// </summary>
            public CpepmonFsEventReprocessing(CpepmonBridge bridge)
            {
                this.cpepmonBridge = bridge;
            }

            /// <summary>
            /// Runs the full decision chain and stores its verdict in ProcessingResult.
            /// </summary>
            public override void Process()
            {
                try
                {
                    AddTimeEvent("proces start");
                    ProcessingResult = HandleFileToBeProcessed();
                    _source.DebugFormat("File event '{0}' info collected, result is '{1}', fi obj is '{2}'",
                        FileInfo.Path, ProcessingResult, FileInfo);
                }
                finally
                {
                    // Set in finally as well, so waiters are released even if an exception leaves
                    // HandleFileToBeProcessed.
                    FileInfoReadyEvent.Set();
                    AddTimeEvent("proces end");
                }
            }


            /// <summary>
            /// Replying is a no-op for this type, so releasing it from another file's lists sends
            /// nothing.
            /// </summary>
            public override void ReplyMessage()
            {
                // do nothing
            }            

            /// <summary>
            /// Runs the shared cleanup, then logs the collected time stamps for this file.
            /// </summary>
            public override void FinishProcessing()
            {
                FinishFileProcessing();
                AddTimeEvent("proces finish");
                _source.InfoFormat("CpepmonFsEventReprocessing: file '{1}', Times: {0}", GetAllTimeStats(), FileInfo.Path);
            }

            /// <summary>
            /// Same rule as the base version: only a Skip action filters the file and records
            /// MatchingRule.
            /// </summary>
            public override Boolean TryFilterByRulles()
            {   // Skip if matches a rule
                BMRule matchingRule = null;
                var action = RuleActionEnum.NotDefined;

                BMPolicyInfo bmPolicy = SettingsProvider.Instance.BMPolicy;

                action = bmPolicy.GetPolicyActionForFileInfo(
                                 FileInfo, null, out matchingRule);

                if (action == RuleActionEnum.NotDefined)
                    return false;
                else if (action == RuleActionEnum.Skip)
                {
                    _source.InfoFormat("First Try policy exclusion for file {0}",
                        FileInfo.Path);
                    MatchingRule = matchingRule;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Ignores the policy: clears MatchingRule and always asks to wait for a verdict.
            /// </summary>
            public override RuleActionEnum GetPolicyAction()
            {
                MatchingRule = null;
                return RuleActionEnum.Wait4Verdict;
            }

            /// <summary>
            /// Reprocessing events are never treated as browser associated.
            /// </summary>
            public override bool IsBrowserAssociated()
            {
                return false;
            }
        }

       
        /// <summary>
        /// Events related to accessing non local file.
        /// </summary>
        public partial class CpepmonFsEventAccessToNonLocalFile : CpepmonFsFileEvent
        {
            /// <summary>
            /// Binds the event to this bridge, as the reprocessing event does.
            /// </summary>
            public CpepmonFsEventAccessToNonLocalFile(CpepmonBridge bridge)
            {
                this.cpepmonBridge = bridge;
            }


            /// <summary>
            /// Checked in HandleFileToBeProcessed: if this process is not associated with the file,
            /// the event is closed as SkippedTransientFile.
            /// </summary>
            public ProcessInformation AccessingProcess;
        }
    }
}
