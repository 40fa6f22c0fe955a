/*
 * Bridges the threat-emulation service to a tray UI through a single shared instance: KickStart
 * opens the negotiator, subscribes to file-analysis answers and starts a background loop that
 * re-advises the current status every 10 seconds. Callers update that status through FillUiData,
 * ShutDown and Refresh, and show per-file dialogs through the ShowFile... methods. Blocking
 * file-analysis dialogs get a fresh GUID request id that is kept with a caller callback until the
 * tray answers or RemoveUserChecks withdraws it. Every public entry point is a no-op until
 * KickStart has set _isInitialized, and the pending-request map is only touched while holding the
 * lock on _uiBridge.
 */
using System;
using System.Collections.Generic;

namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    class UiWrapper
    {
        /// <summary>
        /// Single shared instance returned by Instance; all callers work on the same bridge, status
        /// snapshot and pending map.
        /// </summary>
        static readonly UiWrapper _instance = new UiWrapper();
        /// <summary>
        /// Source type passed to every log write from this class.
        /// </summary>
        private Type _source = typeof(UiWrapper);
        private bool _isInitialized = false;

        /// <summary>
        /// Created in KickStart; until then it is null, which is why each method that locks on it
        /// first checks _isInitialized.
        /// </summary>
        private EPNetUtils.EndpointUI.ZdxUiNegotiator _uiBridge = null;
        /// <summary>
        /// Status snapshot sent whole on every advise; it starts as Error/Paused with a placeholder
        /// policy name, version -1 and no cases until FillUiData replaces those values.
        /// </summary>
        private TEAdviseData _uiState = new TEAdviseData()
        {
            AnalyzedCases = new TEAnalyzedCasesData[0],
            ComponentVersion = Infrastructure.Misc.Utilities.GetEntryAssemblyVersion(),
            PolicyName = "Waiting to initialize ...",
            PolicyVersion = -1,
            Status = StatusEnum.Error,
            StatusMessage = StatusEnumMessage.Paused,
        };

        /// <summary>
        /// Receives the file event that was registered with the request, together with the tray's
        /// answer for it.
        /// </summary>
        public delegate void UserInteraction(Engine.CpepmonBridge.CpepmonFsFileEvent fi, TEFileAnalysisUCResult result);

        // Key: request id
        Dictionary<string, UserInteractionData> _pendingUserInteractions = new Dictionary<string, UserInteractionData>();

        /// <summary>
        /// Pairs a pending request id with the file event that caused it and the callback to run
        /// when the answer arrives.
        /// </summary>
        class UserInteractionData
        {
            public Engine.CpepmonBridge.CpepmonFsFileEvent FileEvent { get; set; }
            public UserInteraction Callback { get; set; }
            public string RequestId { get; set; }
        }

        public static UiWrapper Instance => _instance;

        /// <summary>
        /// Must run before any other member does anything, since each of them returns early while
        /// _isInitialized is false.
        /// </summary>
        public void KickStart()
        {
            try
            {
                _uiBridge = new EPNetUtils.EndpointUI.ZdxUiNegotiator();
                if (_uiBridge == null)
                {
                    EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, "Unable to initialize UI");
                    return;
                }

                _uiBridge.InitializeNegotiation("TE");
                // Tray answers tagged TEFileAnalysisUCAnswer are routed to
                // OnTEFileAnalysisUCResult, where they are matched to pending requests by
                // RequestId.
                _uiBridge.SubscribeToTrayMessages<TEFileAnalysisUCResult>("TEFileAnalysisUCAnswer", OnTEFileAnalysisUCResult);
                // Set only after negotiation and subscription succeed; an exception in either
                // leaves it false, so the class stays inert.
                _isInitialized = true;

                // Keep UI alive
                Infrastructure.Misc.ThreadingUtilities.QueueNonThrowingWorkItem(x =>
                {
                    // Re-sends the current _uiState every 10 s (10 * 1000 ms), so the UI sees the
                    // latest stored status even if no Refresh is called; the loop has no exit
                    // condition.
                    while (true)
                    {
                        System.Threading.Thread.Sleep(10 * 1000);
                        var res = _uiBridge.PerformZdxAdvise(_uiState);
                        // A failed periodic advise is logged at Info and retried on the next pass.
                        if (res != EPNetUtils.EndpointUI.ZdxUiNegotiator.OperationResult.Success)
                            EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "RepAdvised UI: {0}", res);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure during startup is logged and swallowed; callers are not told that
                // initialization did not complete.
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, ex);
            }
        }

        /// <summary>
        /// Runs when the tray answers a file-analysis dialog; the callback is invoked while the
        /// lock is held, so other UiWrapper calls from other threads wait until it returns.
        /// </summary>
        private void OnTEFileAnalysisUCResult(object msg)
        {
            lock (_uiBridge)
            {
                var m = (TEFileAnalysisUCResult)msg;
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "User interaction, request id: '{0}', user choice: '{1}'", m.RequestId, m.Result);
                // Answers whose id is no longer pending, for example because RemoveUserChecks
                // already withdrew the request, are logged and otherwise ignored.
                if (_pendingUserInteractions.ContainsKey(m.RequestId))
                {
                    _pendingUserInteractions[m.RequestId].Callback(_pendingUserInteractions[m.RequestId].FileEvent, m);
                    // Removal happens after the callback, so if the callback throws, the entry
                    // stays pending.
                    _pendingUserInteractions.Remove(m.RequestId);
                }
            }
        }

        public void ShutDown()
        {
            if (!_isInitialized)
                // Is uninitialized, nothing to shut down
                return;

            lock (_uiBridge)
            {
                // Marks the UI as Off/ShuttingDown before the connection is torn down, so this is
                // the last status the UI receives.
                _uiState.Status = StatusEnum.Off;
                _uiState.StatusMessage = StatusEnumMessage.ShuttingDown;
                // Must run before _isInitialized is cleared, because Refresh returns without
                // sending anything once the flag is false.
                Refresh();
                _uiBridge.DestroyConnections();
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Returns the new request id, or null when not initialized, when this file event already
        /// has a pending dialog, when the policy is not in Prevent mode, or when the bridge call
        /// fails; on success the callback is kept until the answer arrives.
        /// </summary>
        public string ShowFileBeingProcessedUserCheckWithCallback(Engine.CpepmonBridge.CpepmonFsFileEvent fileEvent, bool allowRelease, UserInteraction callback)
        {
            if (!_isInitialized)
                // If is uninitialized, cannot do anything
                return null;

            lock (_uiBridge)
            {
                // We don't want to show it twice in the UI!
                foreach (var userInteraction in _pendingUserInteractions.Values)
                {
                    // A file event that already has a pending entry is not shown a second time,
                    // and the caller gets null.
                    if (userInteraction.FileEvent == fileEvent)
                    {
                        EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Warn, "UI call failure, existing UC was already presented to the user. Path: '{0}'", fileEvent.FileInfo.Path);
                        return null;
                    }
                }

                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Warn, "Just before Blocking UI call. Path: '{0}', dbIndex: {1}", fileEvent.FileInfo.Path, fileEvent.DbIndex);
                var r = ShowFileBeingProcessedUserCheck(fileEvent.FileInfo, allowRelease);
                if (r == null)
                    return null;

                // Registered only after the bridge accepted the call, so every pending entry
                // corresponds to a dialog the UI was asked to show.
                _pendingUserInteractions[r] = new UserInteractionData()
                {
                    Callback = callback,
                    FileEvent = fileEvent,
                    RequestId = r
                };
                return r;
            }
        }

        /// <summary>
        /// Returns the request id of the dialog it asked the UI to show, or null; it is reached
        /// from inside the caller's lock, and re-entering the same lock on that thread is allowed.
        /// </summary>
        private string ShowFileBeingProcessedUserCheck(Infrastructure.File.FileInfo fi, bool allowRelease)
        {
            // Blocking dialogs are refused unless the BM policy's block mode is Prevent; any other
            // mode is logged as an error and yields null.
            if (Infrastructure.Configuration.SettingsProvider.Instance.BMPolicy.BlockMode != Infrastructure.Configuration.OperatingModeEnum.Prevent)
            {
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, "!!! ShowFileBeingProcessed: Trying to show Blocking UI in {0} mode", Infrastructure.Configuration.SettingsProvider.Instance.BMPolicy.BlockMode);
                return null;
            }

            lock (_uiBridge)
            {
                if (!_isInitialized)
                {
                    EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Warn, "UIWrapper not initialized!");
                    return null;
                }

                var call = new TEFileAnalysisUCData()
                {
                    FileName = fi.Path,
                    ReleaseButtonEnabled = allowRelease,
                    RequestId = Guid.NewGuid().ToString(),
                };

                EPNetUtils.EndpointUI.ZdxUiNegotiator.OperationResult r = _uiBridge.PerformZdxCall("ShowTEFileAnalysisUC", call, false);
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Show file analysis UC: {0}, request id: '{1}', path: '{2}', release enabled: '{3}'", r, call.RequestId, call.FileName, call.ReleaseButtonEnabled);
                if (r == EPNetUtils.EndpointUI.ZdxUiNegotiator.OperationResult.Success)
                    return call.RequestId;

                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Warn, "UIWrapper Zdx faile with code: {0}", r.ToString());
                return null;
            }
        }

        /// <summary>
        /// Withdraws every pending dialog for this file event and drops its entry, so a later
        /// answer for it is ignored and no callback runs.
        /// </summary>
        public void RemoveUserChecks(Engine.CpepmonBridge.CpepmonFsFileEvent fileEvent)
        {
            if (!_isInitialized)
                // If is uninitialized, cannot do anything
                return;

            lock (_uiBridge)
            {
                // Ids are collected first because removing from the dictionary while enumerating
                // its Values would invalidate the enumerator.
                var requestIdsToRemove = new List<string>();

                foreach (var userInteraction in _pendingUserInteractions.Values)
                {
                    if (userInteraction.FileEvent == fileEvent)
                        requestIdsToRemove.Add(userInteraction.RequestId);
                }

                foreach (var requestId in requestIdsToRemove)
                {
                    EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Warn, "Hiding existing UC already presented to the user. ID: '{0}', Path: '{1}'", _pendingUserInteractions[requestId].RequestId, fileEvent.FileInfo.Path);
                    RemoveUserCheck(_pendingUserInteractions[requestId].RequestId);
                    // The stored RequestId is the same string as its dictionary key, so this
                    // removes the entry looked up by requestId.
                    _pendingUserInteractions.Remove(_pendingUserInteractions[requestId].RequestId);
                }
            }
        }

        /// <summary>
        /// Called only from RemoveUserChecks while that method holds the lock; the bridge result is
        /// not checked.
        /// </summary>
        private void RemoveUserCheck(string id)
        {
            // If is uninitialized, cannot do anything
            if (!_isInitialized)
                return;

            var call = new RemoveUserCheckData
            {
                RequestId = id
            };
            _uiBridge.PerformZdxCall("RemoveUserCheck", call, false);
        }

        /// <summary>
        /// Shows a non-blocking verdict notice for a file; the verdict decides which details are
        /// displayed and how the action and detection type are reported.
        /// </summary>
        public void ShowFileProcessedUserCheck(Infrastructure.File.FileInfo fi, Reporting.DetectionSource detectionSource)
        {
            if (!_isInitialized)
                // If is uninitialized, cannot do anything
                return;

            lock (_uiBridge)
            {
                TEUserCheckData call = new TEUserCheckData();

                call.IncidentPath = fi.Path;

                // The primary image status is checked before the AV status, so a file marked
                // malicious by both takes this branch and gets its detection type from the source.
                if (fi.ImageStatus == Infrastructure.File.ImageInfo.ImageStatusEnum.Malicious)
                {
                    // Precondition: a file reported as malicious must be a MaliciousFileInfo,
                    // otherwise this cast throws.
                    var maliciousFi = (Infrastructure.File.MaliciousFileInfo)fi;

                    call.ShowMoreInfoText = true;
                    call.ShowDetailsButton = true;
                    call.ShowIncidentPath = true;
                    call.ActionTaken = TeToUiActionTaken(maliciousFi.EnforcementActionRequested);

                    call.DetectionSource = detectionSource;
                    // Sources not listed here leave DetectionType at its default value;
                    // ConfidenceLevel is not set in either malicious branch.
                    switch (detectionSource)
                    {
                        case Reporting.DetectionSource.AntiExploit:
                            call.DetectionType = DetectionType.Exploit;
                            break;
                        case Reporting.DetectionSource.ThreatEmulation:
                        case Reporting.DetectionSource.BrowserExtension:
                            call.DetectionType = DetectionType.Malicious;
                            break;
                        case Reporting.DetectionSource.StaticAnalysis:
                            call.DetectionType = DetectionType.Malicious;
                            call.DetectionSource = Reporting.DetectionSource.StaticAnalysis;
                            break;
                    }
                }
                else if (fi.avImageStatus == Infrastructure.File.ImageInfo.ImageStatusEnum.Malicious)
                {
                    // Same cast precondition as above; the AV path always reports Malicious
                    // whatever the detection source.
                    var maliciousFi = (Infrastructure.File.MaliciousFileInfo)fi;

                    call.ShowMoreInfoText = true;
                    call.ShowDetailsButton = true;
                    call.ShowIncidentPath = true;
                    call.ActionTaken = TeToUiActionTaken(maliciousFi.EnforcementActionRequested);

                    call.DetectionSource = detectionSource;
                    call.DetectionType = DetectionType.Malicious;
                }
                else
                {
                    // Benign verdicts hide path and details and are always shown as Ignored with
                    // High confidence.
                    call.ShowMoreInfoText = false;
                    call.ShowIncidentPath = false;
                    call.ShowDetailsButton = false;
                    call.ActionTaken = ActionType.Ignored;

                    call.DetectionSource = detectionSource;
                    call.DetectionType = DetectionType.Benign;
                    call.ConfidenceLevel = ConfidenceLevel.High;
                }

                EPNetUtils.EndpointUI.ZdxUiNegotiator.OperationResult r = _uiBridge.PerformZdxCall("ShowTEUserCheck", call, false);
                EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Show file processed user check: {0}", r);
            }
        }

        /// <summary>
        /// Null arguments keep the current values; all supplied parts are written into _uiState
        /// first and then pushed with a single Refresh. For example, FillUiData(status: Running)
        /// sets On/Monitoring and leaves policy and cases as they were.
        /// </summary>
        public void FillUiData(Engine.EngineState.StateEnum? status = null, Infrastructure.Configuration.PolicyContainer policy = null, List<Database.InfectionEntry> infections = null)
        {
            if (!_isInitialized)
                // If is uninitialized, cannot do anything
                return;

            if (status != null)
                UpdateEngineState(status.Value);
            if (infections != null)
                InfectionEntriesToAnalyzedCases(infections);
            if (policy != null)
            {
                _uiState.PolicyName = policy.PolicyInfo.PolicyName;
                _uiState.PolicyVersion = policy.PolicyInfo.PolicyVersion;
            }
            Refresh();
        }

        /// <summary>
        /// Pushes _uiState right away instead of waiting for the next 10-second pass of the
        /// keep-alive loop.
        /// </summary>
        public void Refresh()
        {
            if (!_isInitialized)
                // If is uninitialized, cannot do anything
                return;

            EPNetUtils.EndpointUI.ZdxUiNegotiator.OperationResult r = _uiBridge.PerformZdxAdvise(_uiState);
            EPNetUtils.Helper.Log.CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Advised UI: {0}", r);
        }

        /// <summary>
        /// Maps the file's enforcement action onto the UI's action values; any value not listed
        /// becomes NotTreated.
        /// </summary>
        private ActionType TeToUiActionTaken(Infrastructure.File.FileInfo.EnforcementActionEnum action)
        {
            switch (action)
            {
                case Infrastructure.File.FileInfo.EnforcementActionEnum.Ignored:
                    return ActionType.Ignored;
                case Infrastructure.File.FileInfo.EnforcementActionEnum.Deleted:
                    return ActionType.Deleted;
                case Infrastructure.File.FileInfo.EnforcementActionEnum.BackedUp:
                    return ActionType.BackedUp;
                case Infrastructure.File.FileInfo.EnforcementActionEnum.Quarantined:
                    return ActionType.Quarantined;
                case Infrastructure.File.FileInfo.EnforcementActionEnum.Prevented:
                    return ActionType.Prevented;
                case Infrastructure.File.FileInfo.EnforcementActionEnum.Detected:
                    return ActionType.Detected;
                default:
                    return ActionType.NotTreated;
            }
        }

        /// <summary>
        /// Maps the cloud verdict confidence onto the UI scale; any value not listed becomes
        /// Unknown.
        /// </summary>
        private ConfidenceLevel TeToUiConfidenceLevel(Infrastructure.Cloud.VerdictConfidenceEnum confidence)
        {
            switch (confidence)
            {
                case Infrastructure.Cloud.VerdictConfidenceEnum.High:
                    return ConfidenceLevel.High;
                case Infrastructure.Cloud.VerdictConfidenceEnum.Medium:
                    return ConfidenceLevel.Medium;
                case Infrastructure.Cloud.VerdictConfidenceEnum.Low:
                    return ConfidenceLevel.Low;
                default:
                    return ConfidenceLevel.Unknown;
            }
        }

        /// <summary>
        /// Replaces the whole AnalyzedCases array with the first entries of the list, in list
        /// order; an empty list clears it.
        /// </summary>
        private void InfectionEntriesToAnalyzedCases(List<Database.InfectionEntry> cases)
        {
            // With 200 entries, numCases is 150 and only indices 0 to 149 are copied; with 40
            // entries, all 40 are copied.
            var numCases = Math.Min(cases.Count, 150); // GUI supports only up to 150 cases

            TEAnalyzedCasesData[] analyzedCasesArr = new TEAnalyzedCasesData[numCases];

            for (int i = 0; i < numCases; ++i)
            {
                TEAnalyzedCasesData analyzedCase = new TEAnalyzedCasesData();

                analyzedCase.ReportPath = cases[i].PdfReportPath;
                analyzedCase.IncidentPath = cases[i].FilePath;
                analyzedCase.IncidentTime = cases[i].DetectionTime;
                analyzedCase.IncidentID = cases[i].IncidentId;

                // Action and confidence are stored as strings in the entry and are parsed back
                // into enums before being mapped to UI values.
                analyzedCase.ActionTaken = TeToUiActionTaken(Infrastructure.Misc.Utilities.ParseEnum<Infrastructure.File.FileInfo.EnforcementActionEnum>(cases[i].EnforcementAction));
                analyzedCase.Confidence = TeToUiConfidenceLevel(Infrastructure.Misc.Utilities.ParseEnum<Infrastructure.Cloud.VerdictConfidenceEnum>(cases[i].VerdictConfidence));
                // The DetectionType column is parsed as a DetectionSource value, not as a
                // DetectionType.
                analyzedCase.DetectionType = Infrastructure.Misc.Utilities.ParseEnum<Reporting.DetectionSource>(cases[i].DetectionType);

                analyzedCasesArr[i] = analyzedCase;
            }

            _uiState.AnalyzedCases = analyzedCasesArr;
        }

        /// <summary>
        /// Converts the engine state into the status/message pair the UI shows; an engine that is
        /// Paused is still shown as On, with the Paused message.
        /// </summary>
        private void UpdateEngineState(Engine.EngineState.StateEnum engineState)
        {
            switch (engineState)
            {
                case Engine.EngineState.StateEnum.Off:
                case Engine.EngineState.StateEnum.ShuttingDown:
                    _uiState.Status = StatusEnum.Off;
                    _uiState.StatusMessage = StatusEnumMessage.Paused;
                    break;
                case Engine.EngineState.StateEnum.Initializing:
                    _uiState.Status = StatusEnum.Initializing;
                    _uiState.StatusMessage = StatusEnumMessage.Paused;
                    break;
                case Engine.EngineState.StateEnum.Paused:
                    _uiState.Status = StatusEnum.On;
                    _uiState.StatusMessage = StatusEnumMessage.Paused;
                    break;
                case Engine.EngineState.StateEnum.Warning:
                    _uiState.Status = StatusEnum.Warning;
                    _uiState.StatusMessage = StatusEnumMessage.NoConnection;
                    break;
                case Engine.EngineState.StateEnum.Running:
                    _uiState.Status = StatusEnum.On;
                    _uiState.StatusMessage = StatusEnumMessage.Monitoring;
                    break;
                // Any state not listed above is shown as Error with the Paused message.
                default:
                    _uiState.Status = StatusEnum.Error;
                    _uiState.StatusMessage = StatusEnumMessage.Paused;
                    break;
            }
        }
    }

    /// <summary>
    /// The payload sent by every advise call; UiWrapper never assigns the daily totals or the
    /// button flags, so they are sent with their default values.
    /// </summary>
    public class TEAdviseData
    {
        public string PolicyName
        {
            get;
            set;
        }

        /// <summary>
        /// Starts at -1 in the snapshot until a policy is passed to FillUiData.
        /// </summary>
        public int PolicyVersion
        {
            get;
            set;
        }

        public string ComponentVersion
        {
            get;
            set;
        }

        public int TotalFilesScannedLastDay
        {
            get;
            set;
        }

        public int TotalThreatsFoundLastDay
        {
            get;
            set;
        }

        public StatusEnum Status
        {
            get;
            set;
        }

        public StatusEnumMessage StatusMessage
        {
            get;
            set;
        }

        public bool IsShowDeleteButton
        {
            get;
            set;
        }

        public bool IsShowRestoreButton
        {
            get;
            set;
        }

        /// <summary>
        /// At most 150 entries when filled from infection entries.
        /// </summary>
        public TEAnalyzedCasesData[] AnalyzedCases
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One row of the analyzed-cases list, built from a single infection entry.
    /// </summary>
    public class TEAnalyzedCasesData
    {
        public string IncidentID
        {
            get;
            set;
        }

        public string IncidentPath
        {
            get;
            set;
        }

        public ActionType ActionTaken
        {
            get;
            set;
        }

        public ConfidenceLevel Confidence
        {
            get;
            set;
        }

        public DateTime IncidentTime
        {
            get;
            set;
        }

        public string ReportPath
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the parsed detection source of the entry, not a DetectionType value.
        /// </summary>
        public Reporting.DetectionSource DetectionType
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Payload for the ShowTEUserCheck call; ShowFileProcessedUserCheck sets the three Show flags
    /// together, all true for malicious verdicts and all false for benign ones.
    /// </summary>
    public class TEUserCheckData
    {
        public string IncidentPath
        {
            get;
            set;
        }

        public Reporting.DetectionSource DetectionSource
        {
            get;
            set;
        }

        public DetectionType DetectionType
        {
            get;
            set;
        }

        public ConfidenceLevel ConfidenceLevel
        {
            get;
            set;
        }

        public ActionType ActionTaken
        {
            get;
            set;
        }

        public bool ShowMoreInfoText
        {
            get;
            set;
        }

        public bool ShowDetailsButton
        {
            get;
            set;
        }

        public bool ShowIncidentPath
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Payload for the ShowTEFileAnalysisUC call; its RequestId becomes the key under which the
    /// caller's callback waits for the tray's answer.
    /// </summary>
    public class TEFileAnalysisUCData
    {
        public string RequestId
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Taken directly from the allowRelease argument of the calling method.
        /// </summary>
        public bool ReleaseButtonEnabled
        {
            get;
            set;
        }
    }
}
