/*
 * Defines the file-system events a monitor delivers to the bridge, and the bridge helpers that
 * process them, decide policy and report telemetry. The abstract event holds processing state,
 * reply bookkeeping and a stopwatch-based list of timing steps. Two simple subclasses do little:
 * one does nothing on any call, the other only replies synchronously through the bridge. File
 * events add verdict, file info and user-release state. Handlers take an untyped state object,
 * cast it to the expected event type and call Process. Support methods work out whether an
 * accessing process is associated with a file's type, choose a default rule action from the
 * operating mode, and answer waiting access-control requests once the user decides. Telemetry
 * builders copy event state into a record and then clear the event's list of pending accesses.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using FRService.Library;
using RemediationProxyLib;
using RemediationServiceContractLib;
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.FileType;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Service.UserInterface;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    using File = System.IO.File;

    public partial class CpepmonBridge
    {
        #region Constructor

        /// <summary>
        /// Base of every monitor event. Each subclass supplies processing, reply, finishing and
        /// rule-filtering steps. CreationTimestamp is set at construction and ProcessedTimestamp
        /// when Processed becomes true. Telemetry subtracts one from the other to get durations.
        /// </summary>
        public abstract class CpepmonFsEvent
        {
            #region Struct
            /// <summary>
            /// One named timing step and the milliseconds it took, as recorded by AddTimeEvent.
            /// </summary>
            private class TimeEvent
            {
                public string name;
                public long time;
                public TimeEvent(string n, long t)
                {
                    name = n;
                    time = t;
                }
            }
            #endregion
            #region Attributes
            private bool _processed = false;
            private System.DateTime _processedTimestamp;
            /// <summary>
            /// Set once when the event object is constructed. CollectFileTelemetry measures both
            /// the information-collection duration and the total processing duration from this
            /// value.
            /// </summary>
            public System.DateTime CreationTimestamp = DateTime.Now;
            CpepmonBridge.NotificationType _notificationType;
            protected CpepmonBridge cpepmonBridge;
            uint _dbIndex = 0;
            private ulong _replyMessageId;
            private bool _replyRequired;
            /// <summary>
            /// Restarted by every AddTimeEvent call, so it measures only the time since the
            /// previous recorded step.
            /// </summary>
            private Stopwatch sw = new Stopwatch();
            List<TimeEvent> processingTimeList = new List<TimeEvent>();
            WeldeVel.ThreatEmulation.Infrastructure.Configuration.BMRule _matchingRule;
            #endregion
            #region Properties
            public bool Processed
            {
                get { return _processed; }
                // Setting true stamps the current time. Setting false leaves the earlier timestamp
                // unchanged. Telemetry reads this timestamp, so mark an event processed only when
                // its decision is final.
                set { _processed = value; if (value) ProcessedTimestamp = DateTime.Now; }
            }
            public DateTime ProcessedTimestamp { get => _processedTimestamp; set => _processedTimestamp = value; }
            public CpepmonBridge.NotificationType NotificationType { get => _notificationType; set => _notificationType = value; }
            public uint DbIndex { get => _dbIndex; set => _dbIndex = value; }
            public ulong ReplyMessageId { get => _replyMessageId; set => _replyMessageId = value; }
            public bool ReplyRequired { get => _replyRequired; set => _replyRequired = value; }
            public BMRule MatchingRule { get => _matchingRule; set => _matchingRule = value; }

            #endregion
            #region Methods

            public abstract RuleActionEnum GetPolicyAction();
            public abstract void Process();
            public abstract void ReplyMessage();
            public abstract void FinishProcessing();
            public abstract bool TryFilterByRulles();
            /// <summary>
            /// Records the elapsed time and then restarts the stopwatch, so entries are per-step
            /// durations and not cumulative. For example, steps lasting 40 ms and then 60 ms are
            /// stored as 40 and 60, not 40 and 100.
            /// </summary>
            public void AddTimeEvent(string EventName) { processingTimeList.Add(new TimeEvent(EventName, sw.ElapsedMilliseconds)); sw.Restart(); }
            /// <summary>
            /// Joins every step as "name:time ms; " and appends their sum. Entries ("A",40) and
            /// ("B",60) give "A:40ms; B:60ms; total: 100ms". With no entries it returns "(No
            /// stats)".
            /// </summary>
            public string GetAllTimeStats()
            {
                string ret = "";
                if (processingTimeList.Count == 0)
                    return ret + "(No stats)";
                long total = 0;
                foreach (TimeEvent te in processingTimeList)
                {
                    ret += te.name + ":" + te.time + "ms; ";
                    total += te.time;
                }
                return ret + "total: " + total + "ms";
            }
            #endregion
        }
        /// <summary>
        /// Volume notification with no processing: Process, ReplyMessage and FinishProcessing do
        /// nothing. Rule filtering and policy lookup throw NotSupportedException, so callers must
        /// not send this event through rule evaluation.
        /// </summary>
        public class CpepmonFsEventNewVolumeDetected : CpepmonFsEvent
        {
            public CpepmonFsEventNewVolumeDetected(CpepmonBridge bridge) { this.cpepmonBridge = bridge; }
            public override void Process()
            {
            }

            public override void ReplyMessage()
            {
            }

            public override void FinishProcessing()
            {
            }

            public override bool TryFilterByRulles()
            {
                throw new NotSupportedException();
            }

            public override RuleActionEnum GetPolicyAction()
            {
                throw new NotSupportedException();
            }
            
        }
        /// <summary>
        /// Its only work is replying: ReplyMessage hands the event itself to the bridge's
        /// synchronous reply. Rule filtering and policy lookup throw NotSupportedException, as in
        /// the volume event.
        /// </summary>
        public class CpepmonFsEventExclusiveAccess : CpepmonFsEvent
        {
            public CpepmonFsEventExclusiveAccess(CpepmonBridge bridge) { this.cpepmonBridge = bridge; }
            public override void Process()
            {
            }

            public override void ReplyMessage()
            {
                this.cpepmonBridge.ReplySyncMessage(this);
            }

            public override void FinishProcessing()
            {
            }

            public override bool TryFilterByRulles()
            {
                throw new NotSupportedException();
            }

            public override RuleActionEnum GetPolicyAction()
            {
                throw new NotSupportedException();
            }
        }
        public abstract partial class CpepmonFsFileEvent : CpepmonFsEvent
        {
            #region Attributes
            ImageInfo.VerdictSourceEnum _processing_result;
            bool _creating_process_associated;
            MaliciousFileInfo _fileInfo;
            bool _userReleasedFile;
            bool _processing_in_background;
            System.Threading.ManualResetEventSlim _eventReady;
            #endregion
            #region Properties
            /// <summary>
            /// Readable by anyone but writable only from inside this assembly.
            /// </summary>
            public ImageInfo.VerdictSourceEnum ProcessingResult { get => _processing_result; internal set => _processing_result = value; }
            public bool CreatingProcessAssociated { get => _creating_process_associated; set => _creating_process_associated = value; }
            public MaliciousFileInfo FileInfo { get => _fileInfo; set => _fileInfo = value; }
            public bool UserReleasedFile { get => _userReleasedFile; set => _userReleasedFile = value; }
 
            #endregion

            /// <summary>
            /// Consulted by IsProcessAssociatedWithFileInfo only when the accessing process is
            /// recognised as a browser. Its result then becomes the association decision.
            /// </summary>
            public abstract bool IsBrowserAssociated();
        }
        #endregion
        #region Attributes
        List<CpepmonBridge.CpepmonFsFileEvent> _currentFileEvents = new List<CpepmonFsFileEvent>();
        object _lock = new object();
        ManualResetEventSlim _isDeinitializing = new ManualResetEventSlim(false);
        List<Signature> _reportedSignatures = new List<Signature>();
        List<string> _eligibleExts = new List<string>();
        /// <summary>
        /// Maps a file's strong extension to the set of process paths associated with it.
        /// LookupProcessAssociation walks the set with a case-insensitive comparison and does not
        /// use the set's own lookup.
        /// </summary>
        Dictionary<string, HashSet<string>> _applicationAssociations = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Type passed as the source of every log entry written here.
        /// </summary>
        static System.Type _source = typeof(CpepmonBridge);
        /// <summary>
        /// Created once when the type initialises and shared by all bridge instances. GetFRService
        /// returns this same object.
        /// </summary>
        static readonly IFRService _frService = new FRService.Library.FRService();
        static object _SignatureLock = new object();
        uint _maxFileSize = 0;
        /// <summary>
        /// Drives DecideDefaultProcessingMode, and its name is written into every telemetry record.
        /// </summary>
        public OperatingModeEnum _OperatingMode = default(OperatingModeEnum);
        static byte[] _TestBuffer = new byte[_TestbufferSize];
        RegistryListMonitorHelper _registryMonitor = null;
        DateTime _lastRegistryUpdate = DateTime.MinValue;
        Timer _registryUpdateTimer = null;

        #endregion
        #region Methods

        /// <summary>
        /// Deletes every file under the configured backup directory, subdirectories included. The
        /// directories themselves stay. Attributes are reset to Normal first so read-only files can
        /// be removed, and a failure there is ignored. A failed delete is logged at Info and the
        /// loop moves on. A failure to list the directory, such as a missing path, is logged at
        /// Warning.
        /// </summary>
        void CleanupBackupDirectory()
        {
            try
            {
                string[] filesToDelete = Directory.GetFiles(SettingsProvider.Instance.StaticPolicy.BackupDir, "*.*", SearchOption.AllDirectories);
                foreach (var file in filesToDelete)
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    catch { }
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, ex);
            }
        }

        #region Telemetry

        /// <summary>
        /// Builds a record for a file taken from a benign archive. The type is fixed to
        /// FileFromBenignZip, durations and upload count are zero, there are no access entries, and
        /// no user release or acknowledgement is recorded. The path is stored as given. An
        /// exception is logged and the partly filled record is still returned.
        /// </summary>
        public CpepmonNotificationTelemetry CollectFileTelemetryforFileFromZip(Infrastructure.File.FileInfo fi)
        {
            var telemetry = new CpepmonNotificationTelemetry();
            try
            {
                telemetry.Trigger = new CpepmonNotificationTelemetry.FileTrigger();
                telemetry.Trigger.Path = fi.Path;
                telemetry.Trigger.OperatingMode = _OperatingMode.ToString();
                telemetry.Trigger.NotificationReason = fi.NotificationReason.ToString();
                telemetry.Trigger.NotificationReasonFlags = (int)fi.NotificationReason;
                telemetry.Trigger.NotificationType = NotificationType.FileFromBenignZip.ToString();
                telemetry.Trigger.StrongExtension = fi.StrongExt;
                telemetry.Trigger.Sha1 = fi.Sha1;
                telemetry.Trigger.Size = fi.Size;
                telemetry.Trigger.InformationCollectionDuration = 0;
                telemetry.Trigger.MatchingRule = null;

                if (fi.SignatureId.HasValue)
                    telemetry.Trigger.MagicExtension = fi.SignatureId.Value;

                telemetry.Access = new List<CpepmonNotificationTelemetry.FileAccess>();

                telemetry.Finish = new CpepmonNotificationTelemetry.FinishTrigger();
                telemetry.Finish.Verdict = fi.ImageStatus.ToString();
                telemetry.Finish.VerdictSource = fi.VerdictSource.ToString();
                telemetry.Finish.UserReleasedFile = false;
                telemetry.Finish.UserAcknowledgedBlocking = false;
                telemetry.Finish.TotalProcessingDuration = 0;
                telemetry.Finish.TimesUploaded = 0;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Telemetry collected for fi: {0}", fi.Path);
            }
            catch (Exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Failed to collect telemetry for file from Benign Zip: {0}", fi.Path);
            }

            return telemetry;
        }

        /// <summary>
        /// Returns null for a null trigger. Otherwise exceptions are not caught: the finally block
        /// still clears the trigger's access list and the exception propagates. Because the list is
        /// always cleared, calling this a second time yields an empty Access list.
        /// </summary>
        public CpepmonNotificationTelemetry CollectFileTelemetry(CpepmonFsFileEvent trigger)
        {
            if (trigger == null)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, " *** Failed to collect File telemetry for null trigger");
                return null;
            }
            MaliciousFileInfo fi = trigger.FileInfo;
            try
            {
                var telemetry = new CpepmonNotificationTelemetry();
                telemetry.Trigger = new CpepmonNotificationTelemetry.FileTrigger();
                telemetry.Trigger.Path = StringUtilities.DepersonalizePath(fi.Path);
                telemetry.Trigger.OperatingMode = _OperatingMode.ToString();
                telemetry.Trigger.NotificationReason = fi.NotificationReason.ToString();
                telemetry.Trigger.NotificationReasonFlags = (int)fi.NotificationReason;
                telemetry.Trigger.NotificationType = trigger.NotificationType.ToString();
                telemetry.Trigger.StrongExtension = fi.StrongExt;
                telemetry.Trigger.Sha1 = fi.Sha1;
                telemetry.Trigger.Size = fi.Size;
                // Seconds between construction and the moment the event was marked processed. For
                // example, created at 10:00:00 and processed at 10:00:02.5 gives 2.5.
                telemetry.Trigger.InformationCollectionDuration = (trigger.ProcessedTimestamp - trigger.CreationTimestamp).TotalSeconds;
                telemetry.Trigger.MatchingRule = trigger.MatchingRule;
                if (fi.SignatureId.HasValue)
                    telemetry.Trigger.MagicExtension = fi.SignatureId.Value;
                try
                {
                    // Seconds between event creation and the file's creation time on disk. Any
                    // failure, such as the file already being gone, leaves the field unset.
                    telemetry.Trigger.CreationTimeDelta = (trigger.CreationTimestamp - File.GetCreationTime(fi.Path)).TotalSeconds;
                }
                catch
                {
                }

                // Only these notification types attach process details: NewFile and Rename store
                // the creating process, non-local access stores the accessing process, and a
                // non-local run stores the starting process. Every other type leaves all three
                // unset.
                switch (trigger.NotificationType)
                {
                    case NotificationType.NewFile:
                    case NotificationType.Rename:
                        telemetry.Trigger.CreatingProcessInformation = fi.CreatingProcess;
                        break;

                    case NotificationType.AccessToNonLocalFile:
                        telemetry.Trigger.AccessingProcessInformation = (trigger as CpepmonFsEventAccessToNonLocalFile).AccessingProcess;
                        break;

                    case NotificationType.RunNonLocalProcess:
                        telemetry.Trigger.StartingProcessInformation = fi.CreatingProcess;
                        break;
                }

                telemetry.Access = new List<CpepmonNotificationTelemetry.FileAccess>();
                // The same lock guards this list in OnUserInteraction and in the finally block
                // below, so aggregation never overlaps with replies or clearing.
                lock (trigger.AccessToProcessingEventList)
                {
                    foreach (var access in trigger.AccessToProcessingEventList)
                    {
                        // Merges accesses that share rule, decision, process path and association
                        // flag into one entry with a count. For example, three allowed accesses by
                        // the same process path under the same rule give one entry with
                        // AccessCount 3. That entry keeps the processing duration of the first
                        // access.
                        IEnumerable<CpepmonNotificationTelemetry.FileAccess> q = telemetry.Access.Where(e => e.MatchingRule == access.MatchingRule && e.AccessControlDecision == access.AllowAccessControl && e.AccessingProcessInformation.ProcessPath == access.AccessingProcess.ProcessPath && e.IsProcessAssociated == access.AccessingProcessAssociated);
                        CpepmonNotificationTelemetry.FileAccess newAccess = new CpepmonNotificationTelemetry.FileAccess();
                        if (q.Any())
                        {
                            q.First().AccessCount++;
                        }
                        else
                        {
                            newAccess.AccessControlProcessingDuration = (access.ProcessedTimestamp - access.CreationTimestamp).TotalSeconds;
                            newAccess.AccessCount = 1;
                            newAccess.AccessingProcessInformation = access.AccessingProcess;
                            newAccess.MatchingRule = access.MatchingRule;
                            newAccess.AccessControlDecision = access.AllowAccessControl;
                            newAccess.IsProcessAssociated = access.AccessingProcessAssociated;
                            telemetry.Access.Add(newAccess);
                        }
                    }
                }

                telemetry.Finish = new CpepmonNotificationTelemetry.FinishTrigger();
                telemetry.Finish.Verdict = fi.ImageStatus.ToString();
                telemetry.Finish.VerdictSource = fi.VerdictSource.ToString();
                telemetry.Finish.UserReleasedFile = trigger.UserReleasedFile;
                telemetry.Finish.UserAcknowledgedBlocking = trigger.UserAcknowledgedBlocking;
                // Measured up to the moment telemetry is collected, not up to when processing
                // finished.
                telemetry.Finish.TotalProcessingDuration = (DateTime.Now - trigger.CreationTimestamp).TotalSeconds;
                telemetry.Finish.TimesUploaded = fi.TimesUploaded;
                return telemetry;
            }
            finally
            {
                // Runs whether or not the record was built, so pending accesses are never reported
                // twice.
                lock (trigger.AccessToProcessingEventList)
                {
                    trigger.AccessToProcessingEventList.Clear();
                }
            }
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Each handler below expects its state to be the matching event type. The as cast yields
        /// null for any other type, and the Process call then throws.
        /// </summary>
        private void CpepmonNewFileHandler(object state)
        {
            CpepmonFsEventNewFile newFile = state as CpepmonFsEventNewFile;
            newFile.Process();
        }

        private void CpepmonReprocessingHandler(object state)
        {
            CpepmonFsEventReprocessing operation = state as CpepmonFsEventReprocessing;
            operation.Process();
        }

        private void CpepmonRenameHandler(object state)
        {
            CpepmonFsEventRename rename = state as CpepmonFsEventRename;
            rename.Process();
        }

        private void CpepmonAccessToNonlocalHandler(object state)
        {
            CpepmonFsEventAccessToNonLocalFile access = state as CpepmonFsEventAccessToNonLocalFile;
            access.Process();
        }

        private void CpepmonRunNonlocalProcessHandler(object state)
        {
            CpepmonFsEventRunNonLocalProcess process = state as CpepmonFsEventRunNonLocalProcess;
            process.Process();
        }

        private void CpepmonAccessToProcessingFileHandler(object state)
        {
            CpepmonFsEventAccessToProcessingFile file = state as CpepmonFsEventAccessToProcessingFile;
            file.Process();
        }
        #endregion

        #region Support
        /// <summary>
        /// Appends the access event to its parent file event's statistics list. No lock is taken
        /// here.
        /// </summary>
        void CollectFsEventForTelemetry(CpepmonFsEventAccessToProcessingFile container)
        {
            container.FileEvent._fileAccessStats.Add(container);
        }

        /// <summary>
        /// Three outcomes. If there is no strong extension, no association entry for it, or no
        /// accessing process, the result is false. If the process file name is a browser, the file
        /// event's own browser rule decides. Otherwise an exact path match records the matched path
        /// on the file info and returns true. The ContainsKey check here is the precondition
        /// LookupProcessAssociation relies on.
        /// </summary>
        bool IsProcessAssociatedWithFileInfo(ProcessInformation accessingProcess, CpepmonFsFileEvent evt)
        {
            if (evt.FileInfo.StrongExt == null || !_applicationAssociations.ContainsKey(evt.FileInfo.StrongExt) || accessingProcess == null)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Type has no associations, path: '{0}', type: '{1}'", evt.FileInfo.Path, evt.FileInfo.StrongExt);
                return false;
            }
            else if (AssociatedApplicationsHelper.IsBrowserProcess(Path.GetFileName(accessingProcess.ProcessPath)))
            {
                if (evt.IsBrowserAssociated())
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Process is Browser! path: file '{0}' must be associated", evt.FileInfo.Path);
                else
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Process is Browser! path: file '{0}' must NOT be associated", evt.FileInfo.Path);
                return evt.IsBrowserAssociated();
            }
            else
            {
                string matchAssociation = LookupProcessAssociation(accessingProcess, evt.FileInfo);
                if (matchAssociation != null)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Type has association, path: '{0}', type: '{1}', association: '{2}'", evt.FileInfo.Path, evt.FileInfo.StrongExt, matchAssociation);
                    evt.FileInfo.AssociatedProcess = matchAssociation;
                    return true;
                }
                else
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Type associations didn't match processes, processing in Detect. Path: '{0}', type: '{1}'", evt.FileInfo.Path, evt.FileInfo.StrongExt);
                    return false;
                }
            }
        }

        /// <summary>
        /// Requires fileInfo.StrongExt to be a key of the association map, or the indexer throws.
        /// The full process path is compared without regard to case, and the stored spelling is
        /// returned. For example, a stored "C:\Apps\Viewer.exe" matches an accessing path
        /// "c:\apps\viewer.exe".
        /// </summary>
        string LookupProcessAssociation(ProcessInformation accessingProcess, MaliciousFileInfo fileInfo)
        {
            foreach (string association in _applicationAssociations[fileInfo.StrongExt])
                if (string.Compare(association, accessingProcess.ProcessPath, true) == 0)
                    return association;
            return null;
        }

        RuleActionEnum DecideDefaultProcessingMode(CpepmonFsFileEvent container)
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Deciding default processing mode. Path: '{0}', cpepmon mode: '{1}'",container.FileInfo.Path, _OperatingMode);

            if (container.FileInfo.StrongExt == "exe" && _OperatingMode == OperatingModeEnum.Prevent)
                return RuleActionEnum.Prevent;

            // Prevent mode maps to Prevent and Detect mode to Detect. Any other mode falls back to
            // Background processing.
            switch (_OperatingMode)
            {
                case OperatingModeEnum.Prevent:
                    return RuleActionEnum.Prevent;
                case OperatingModeEnum.Detect:
                    return RuleActionEnum.Detect;
                default:
                    return RuleActionEnum.Background;
            }
        }

        /// <summary>
        /// Only the OK and Release results act. OK denies every waiting access and asks for the
        /// finished notice. Release marks the file released and allows every waiting access. Any
        /// other result leaves the requests waiting. The list is not cleared here; its entries stay
        /// for telemetry aggregation.
        /// </summary>
        void OnUserInteraction(CpepmonFsFileEvent fileEvent, TEFileAnalysisUCResult result)
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "User decision: '{0}' for path: '{1}', Waiting Access Controls: {2}", result.Result, fileEvent.FileInfo.Path, fileEvent.AccessToProcessingEventList.Count);
            if (result.Result == TEFIleAnalysisState.OKButtonPressed)
            {
                fileEvent.FileInfo.shouldShowProcessingFinishedUc = true;
                lock (fileEvent.AccessToProcessingEventList)
                {
                    foreach (CpepmonFsEventAccessToProcessingFile access in fileEvent.AccessToProcessingEventList)
                    {
                        access.AllowAccessControl = false;
                        // Marking the access processed before replying stamps ProcessedTimestamp.
                        // Telemetry uses that timestamp as the access-control processing duration.
                        access.Processed = true;
                        access.ReplyMessage();
                    }
                }
            }
            else if (result.Result == TEFIleAnalysisState.ReleaseButtonPressed)
            {
                fileEvent.UserReleasedFile = true;
                lock (fileEvent.AccessToProcessingEventList)
                {
                    foreach (CpepmonFsEventAccessToProcessingFile access in fileEvent.AccessToProcessingEventList)
                    {
                        access.AllowAccessControl = true;
                        access.Processed = true;
                        access.ReplyMessage();
                    }
                }
            }
        }


        #endregion

        /// <summary>
        /// Returns the shared static instance created at type initialisation; no new service is
        /// built per call.
        /// </summary>
        public static IFRService GetFRService()
        {
            return _frService;
        }
        #endregion
    }
}
