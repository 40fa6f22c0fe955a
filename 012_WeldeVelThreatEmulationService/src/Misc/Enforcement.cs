/*
 * Turns verdicts on malicious files into remediation requests sent through one RemediationProxy.
 * KickStart must succeed first; until then DecideAndEnforce only logs and returns. There are three
 * paths: endpoint files are remediated by path, files reported by the extension are remediated
 * from their base64 content, and anti-exploit incidents terminate processes and clear browser
 * session data. Each path makes its own RemediationCallbackWrapper, passes its callback to the
 * proxy and then blocks on WaitResult. It writes the outcome into the info object's
 * IsEnforcementSuccessful.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;
using WeldeVel.ThreatEmulation.Service.Engine;
using WeldeVel.ThreatEmulation.Service.Misc;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationProxyLib;
using RemediationServiceContractLib;

namespace WeldeVel.ThreatEmulation.Service.Misc
{
    internal class Enforcement
    {
        /// <summary>
        /// Source type passed to every log call in this class.
        /// </summary>
        private readonly System.Type _source = typeof (Enforcement);
        /// <summary>
        /// Stays null until KickStart gets past both initialization steps. DecideAndEnforce treats
        /// null as "remediation unavailable", and the finalizer uses it to decide whether to
        /// deinitialize.
        /// </summary>
        private RemediationProxy _remediationProxy;

        /// <summary>
        /// The static Initialize has to run before the instance is constructed. If either step
        /// throws, the error is logged and reported to telemetry and false is returned, leaving
        /// _remediationProxy null.
        /// </summary>
        public bool KickStart()
        {
            try
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Initializing remediation...");
                RemediationProxy.Initialize(ClientIdentifier.EndPointSecurityAgent);
                _remediationProxy = new RemediationProxy();
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
                DataAggregator.Instance.ReportException(ex, TelemetryStability.TaasServerInitFailed, string.Empty);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread. It calls the static Deinitialize only
        /// when this instance got a proxy, which matches the Initialize done in KickStart.
        /// </summary>
        ~Enforcement()
        {
            if (_remediationProxy != null)
            {
                RemediationProxy.Deinitialize();
            }
        }

        /// <summary>
        /// For endpoint files, the requested action comes from settings keyed by verdict
        /// confidence, and success is reset to false before anything runs. Extension files keep
        /// their incoming values, and their action is looked up again in
        /// EnforceActionFromExtension. When isComingfromExtension is true, mfi must be a
        /// MaliciousFromExtensionFileInfo; otherwise the as-cast yields null and the call below
        /// throws into the catch.
        /// </summary>
        public void DecideAndEnforce(MaliciousFileInfo mfi, bool isComingfromExtension)
        {
            MaliciousFromExtensionFileInfo extensionFileInfo = null;

            if (!isComingfromExtension)
            {
                mfi.EnforcementActionRequested = SettingsProvider.Instance.EnforcementActionsDictionary[mfi.VerdictConfidence];
                mfi.IsEnforcementSuccessful = false;
            }
            else
            {
                extensionFileInfo = mfi as MaliciousFromExtensionFileInfo;
            }

            // Logged before the proxy check, so the request is recorded even when no remediation
            // can follow.
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info,
                "Enforcement action requested for '{0}' is '{1}', from extension: {2}", mfi.Path, mfi.EnforcementActionRequested, isComingfromExtension);

            // No proxy means KickStart was not called or failed. An endpoint file then keeps
            // IsEnforcementSuccessful false.
            if (_remediationProxy == null)
            {
                return;
            }

            try
            {
                if (!isComingfromExtension)
                {
                    EnforceAction(mfi);
                }
                else
                {
                    EnforceActionFromExtension(extensionFileInfo);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either path are logged and reported but not rethrown, so the
                // caller carries on. IsEnforcementSuccessful keeps whatever value it last had.
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
                DataAggregator.Instance.ReportException(ex, TelemetryStability.TaasServerInitFailed, string.Empty);
            }
        }

        #region Endpoint

        public void EnforceAction(MaliciousFileInfo mfi, bool secondChance = false)
        {
            var remediationCallbackWrapper = new RemediationCallbackWrapper();

            //Cannot quarantine if file was moved
            var lastRenameDevicePath = Dispatcher.Instance.CheckRenameAndGetLatestDevicePath(mfi);
            // The original path is kept so it can be restored after the remediation request. The
            // latest rename path is used only while the request is made.
            var originalDevicePath = mfi.DevicePath;
            if (!String.IsNullOrEmpty(lastRenameDevicePath) && lastRenameDevicePath != originalDevicePath)
            {
                mfi.DevicePath = lastRenameDevicePath;
            }

            // Prevent maps to Quarantine, Delete to DeleteFile and Sanitize to Reconstruct. Each
            // is requested by mfi.Path, and each returned id is stored in QuarantineId.
            switch (mfi.EnforcementActionRequested)
            {
                case FileInfo.EnforcementActionEnum.Prevent:
                    mfi.QuarantineId = _remediationProxy.RemediateFile(mfi.Path, RemediationType.Quarantine, mfi.IncidentId.ToString(), true, remediationCallbackWrapper.GetRemediationCallback());
                    break;
                case FileInfo.EnforcementActionEnum.Delete:
                    mfi.QuarantineId = _remediationProxy.RemediateFile(mfi.Path, RemediationType.DeleteFile, mfi.IncidentId.ToString(), true, remediationCallbackWrapper.GetRemediationCallback());
                    break;
                case FileInfo.EnforcementActionEnum.Sanitize:
                    mfi.QuarantineId = _remediationProxy.RemediateFile(mfi.Path, RemediationType.Reconstruct, mfi.IncidentId.ToString(), true, remediationCallbackWrapper.GetRemediationCallback());
                    break;
                // Terminate and any other value make no remediation request and skip the wait.
                // IsEnforcementSuccessful is left as the caller set it, which is false when coming
                // through DecideAndEnforce.
                case FileInfo.EnforcementActionEnum.Terminate:
                default:
                    return;
            }

            //give back the original device path to the MaliciousFileInfo object, in case it was overridden before enforcement
            if (mfi.DevicePath != originalDevicePath)
            {
                mfi.DevicePath = originalDevicePath;
            }

            // Blocks until the remediation callback reports. A null result counts as failure, and
            // so does any status other than Finished.
            var remediationInfo = remediationCallbackWrapper.WaitResult();
            if (remediationInfo != null &&
                remediationInfo.Status == RequestStatus.Finished)
            {
                mfi.IsEnforcementSuccessful = true;
            }
            else
            {
                mfi.IsEnforcementSuccessful = false;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warn, "TE enforcement action failed for '{0}'", mfi.Path);
            }
        }

        /// <summary>
        /// The action is read again from settings by verdict confidence, not from
        /// mfi.EnforcementActionRequested. Prevent and Delete both send the decoded bytes through
        /// RemediateFileStream. Sanitize and other values return without touching
        /// IsEnforcementSuccessful.
        /// </summary>
        public void EnforceActionFromExtension(MaliciousFromExtensionFileInfo mfi)
        {
            var remediationCallbackWrapper = new RemediationCallbackWrapper();

            switch (SettingsProvider.Instance.EnforcementActionsDictionary[mfi.VerdictConfidence])
            {
                case FileInfo.EnforcementActionEnum.Prevent:
                case FileInfo.EnforcementActionEnum.Delete:
                    // With no usable content there is nothing to hand to the proxy, so the method
                    // returns before any request or wait.
                    if (StringHelper.IsNullOrWhiteSpace(mfi.file_b64))
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warn, "Need to backup the file, but its base64 is empty");
                        return;
                    }
                    // Convert.FromBase64String throws FormatException on malformed input. Called
                    // through DecideAndEnforce, that lands in its catch.
                    _remediationProxy.RemediateFileStream(mfi.Name, Convert.FromBase64String(mfi.file_b64), mfi.IncidentId.ToString(), remediationCallbackWrapper.GetRemediationCallback());
                    break;
                case FileInfo.EnforcementActionEnum.Sanitize:
                default:
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "No enforcement action taken for file from extension");
                    return;
            }

            var remediationInfo = remediationCallbackWrapper.WaitResult();
            if (remediationInfo != null &&
                remediationInfo.Status == RequestStatus.Finished)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Extension enforcement action success for '{0}'", mfi.Path);
                mfi.IsEnforcementSuccessful = true;
            }
            else
            {
                mfi.IsEnforcementSuccessful = false;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warn, "Extension enforcement action failed for '{0}'", mfi.Path);
            }
        }

        #endregion

        #region ExploitDetection

        /// <summary>
        /// Only Terminate issues remediation requests. Detect marks success without any action, and
        /// Error or other values log and leave the info object unchanged.
        /// </summary>
        public void EnforceActionFromAntex(MaliciousFromAntexFileInfo mfi)
        {
            var remediationCallbackWrapper = new RemediationCallbackWrapper();
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Anti-exploit try enforce action info, ID: {0}, EnforcementActionRequested: {1} ", mfi.IncidentId.ToString(), mfi.EnforcementActionRequested.ToString());
            
            switch (mfi.EnforcementActionRequested)
            {
                case FileInfo.EnforcementActionEnum.Terminate:
                    var lines = new List<Process>();
                    // When the application path contains the EdgeCP name, processes named Edge are
                    // collected too, so both process names are terminated.
                    if (mfi.AppPath.Contains(Utilities.EdgeCP))
                    {
                        // GetProcessesByName returns an empty array when nothing matches. The loop
                        // then issues no terminate requests, but the browser session cleanup below
                        // still runs.
                        lines.AddRange(Process.GetProcessesByName(mfi.ProcessName));
                        lines.AddRange(Process.GetProcessesByName(Utilities.Edge));
                    }
                    else
                    {
                        lines.AddRange(Process.GetProcessesByName(mfi.ProcessName));
                    }
                    // All terminate requests share one callback wrapper, and only one WaitResult
                    // follows the loop.
                    foreach (var line in lines)
                    {
                        try
                        {
                            // Process start time as milliseconds since 1970-01-01. For example, a
                            // start at 00:00:01 UTC that day gives 10,000,000 ticks / 10,000 =
                            // 1000.
                            var epoch = (line.StartTime.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;

                            // The start time is sent along with the id, which lets the proxy tell
                            // this process from a later one that reuses the same id.
                            _remediationProxy.TerminateProcess(line.Id, epoch,
                                                               mfi.IncidentId.ToString(), false, remediationCallbackWrapper.GetRemediationCallback());
                        }
                        catch(Exception ex)
                        {
                            // Reading StartTime or sending the request can throw, for example when
                            // the process has already exited or access is denied. The failure is
                            // logged at Info and the loop moves on to the next process.
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, ex.ToString());
                        }
                    }
					// Session cleanup runs after all terminate requests are issued but before
					// waiting for their result, so it happens whatever the termination outcome is.
					DeleteBrowserTab(mfi);
                    break;
                case FileInfo.EnforcementActionEnum.Detect:
                    mfi.IsEnforcementSuccessful = true;
                    return;
                case FileInfo.EnforcementActionEnum.Error:
                default:
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "No enforcement action taken for Anti-exploit");
                    return;
            }

            var remediationInfo = remediationCallbackWrapper.WaitResult();
            // Success is set before the status check on purpose: a failed terminate does not mark
            // the incident unsuccessful, it lowers the recorded action to Detect instead.
            // ProcessNotExist (already terminated) counts as success here because the process is gone either
            // way.
            mfi.IsEnforcementSuccessful = true;
           
            if (remediationInfo == null ||
                (remediationInfo.Status != RequestStatus.Finished &&
                 remediationInfo.Status != RequestStatus.ProcessNotExist))
            {
                // Lowering the action to Detect is the only record that termination did not
                // complete; IsEnforcementSuccessful stays true.
                mfi.EnforcementActionRequested = FileInfo.EnforcementActionEnum.Detect;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warn, "Anti-exploit enforcement action failed for: {0}, changing do detect action", mfi.IncidentId);
            }
        }

		/// <summary>
		/// Picks a browser by exact process name and removes its saved session data, so terminated
		/// tabs are not restored. Edge, EdgeCP and IE delete a recovery directory, Chrome deletes
		/// one recovery file, and Firefox clears every profile's backup folder.
		/// </summary>
		public void DeleteBrowserTab(MaliciousFromAntexFileInfo mfi)
        {
		    if (mfi.ProcessName == Utilities.Edge || mfi.ProcessName == Utilities.EdgeCP)
		    {
                // Folder lookup and deletion both happen inside the impersonation scope, which is
                // released when the using block ends. Each branch opens its own scope.
                using (var imp = ImpersonatorHelper.Impersonate())
                {
                    var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Utilities.EdgeTabsRecoveryPath);
                    // Utilities.Retry is passed as the retry setting, and the message template
                    // receives the deleted path.
                    IOUtilities.DeletePath(path, Utilities.Retry, "Anti-exploit cleaned Edge browsing session at {0}");
                }                
            }
            else if (mfi.ProcessName == Utilities.IE)
            {
                using (var imp = ImpersonatorHelper.Impersonate())
                {
                    var recoveryPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Utilities.IETabsRecoveryPath);
                    IOUtilities.DeletePath(recoveryPath, Utilities.Retry, "Anti-exploit cleaned IE browsing session at {0}");
                }             
            }
            else if (mfi.ProcessName == Utilities.Chrome)
            {
                using (var imp = ImpersonatorHelper.Impersonate())
                {
                    var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Utilities.ChromeTabsRecoveryFile);
                    IOUtilities.DeleteFile(path, Utilities.Retry, "Anti-exploit cleaned Chrome browsing session at {0}");
                }
            }
            else if (mfi.ProcessName == Utilities.FireFox)
            {
                using (var imp = ImpersonatorHelper.Impersonate())
                {
                    var profilesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Utilities.FirefoxTabsProfilePath);
                    // If the profiles folder is missing, Directory.GetDirectories throws
                    // DirectoryNotFoundException. EnforceActionFromAntex does not catch it.
                    var folderList = System.IO.Directory.GetDirectories(profilesPath);
                    foreach (string profileFolder in folderList)
                    {
                        // Each profile keeps its session backups in a sessionstore-backups
                        // subfolder, which is deleted one profile at a time.
                        var recoveryPath = System.IO.Path.Combine(profileFolder, @"sessionstore-backups");
                        IOUtilities.DeletePath(recoveryPath, Utilities.Retry, "Anti-exploit cleaned FireFox browsing session at {0}");
                    }
                }
            } 
        }

	    #endregion
    }
}
