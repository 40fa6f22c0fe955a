/*
 * Runs process remediation for detections through a singleton that forwards termination requests
 * to a remediation service proxy. Initialize must run first: until it has created the proxy, or if
 * it failed, EnforceAction only logs and returns. Enforce walks every root tree of a forensics
 * event and applies the event's action to each flattened node. Only the Terminate action issues a
 * call, using the pid and creation time parsed from the node's underscore-joined PidCreationTime
 * string. The outcome comes back through a callback wrapper that logs the request status.
 */
using EPNetUtils.Helper;
using NGAV.Core.Reporting;
using NGAV.Core.Reporting.Information;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Logging;
using RemediationProxyLib;
using RemediationServiceContractLib;
using System;

namespace NGAV.Core.Enforcement
{
    public class Remediation
    {
        /// <summary>
        /// Stays null if Initialize never ran or threw before construction; EnforceAction checks
        /// this field to skip remediation.
        /// </summary>
        private RemediationProxy _proxy = null;

        private static readonly Remediation _instance = new Remediation();
        static private Type _source = typeof(Remediation);

        public static Remediation Instance { get { return _instance; } }

        private Remediation()
        {
        }

        public void Initialize()
        {
            try
            {
                // The library-wide Initialize runs before a proxy instance is built; if either
                // step throws, _proxy stays null and the exception goes to telemetry instead of
                // propagating.
                RemediationProxy.Initialize(ClientIdentifier.NGAV);
                _proxy = new RemediationProxy();
                Logger.Instance.Log(LogLevel.Info, _source, "Remediation initialized");
            }
            catch (Exception ex)
            {
                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, "Failed to initialize remidiation exception");
            }
        }

        public void Deinitialize()
        {
            // Deinitializes the proxy library only when Initialize got as far as creating a proxy.
            if (_proxy != null)
            {
                RemediationProxy.Deinitialize();
            }
            Logger.Instance.Log(LogLevel.Info, _source, "Remediation deinitialized");
        }

        public void Enforce(ForensicsEvent fileForensics)
        {
            foreach (var tree in fileForensics.Roots)
            {
                // Every node of every root gets the same event's action, so one event can lead to
                // several termination requests.
                tree.FlattenTreeNodes.ForEach(node =>
                {
                    EnforceAction(fileForensics, node);
                });
            }
        }

        public void EnforceAction(ForensicsEvent fileForensics, ProcessExecutionTreeBase processExecutionTree)
        {
            Logger.Instance.Log(LogLevel.Info, _source, @"  Enforcing action for: 
                    PidCreationTime: {0}
                    Path: {1}
                    EnforcementType: {2}
                    EnforcementAction: {3}
                    IncidentId: {4}",
                processExecutionTree.PidCreationTime,
                processExecutionTree.Path,
                fileForensics.EnforcementType.ToString(),
                fileForensics.EnforcementAction.ToString(),
                fileForensics.incidentId);

            if (_proxy == null)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Ignoring remediation, proxy is null");
                return;
            }
            // A new wrapper per node; its delegate is handed to the proxy so the asynchronous
            // result is logged.
            var rcw = new RemediationCallbackWrapper();
            switch (fileForensics.EnforcementAction)
            {
                case Const.EnforcementAction.Terminate:
                    int pid;
                    Int64 creationTime;
                    // On a parse failure the error is reported inside TrySplitPidCreationTime and
                    // this node is skipped.
                    if (TrySplitPidCreationTime(processExecutionTree.PidCreationTime, out pid, out creationTime))
                    {
                        _proxy.TerminateProcess(pid, creationTime, fileForensics.incidentId, true, rcw.GetRemediationCallback());
                    }
                    break;
                // Any action other than Terminate is logged above and otherwise ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Expects "pid_creationTime", for example "1234_5678" gives pid 1234 and creationTime
        /// 5678; segments after the second are ignored. A missing underscore, non-numeric or
        /// overflowing text, or a null string throws inside the try, so the method reports it, sets
        /// both outputs to 0 and returns false.
        /// </summary>
        private bool TrySplitPidCreationTime(string pidCreationTime, out int pid, out Int64 creationTime)
        {
            try
            {
                string[] pidCreationTimeArray = pidCreationTime.Split('_');
                pid = int.Parse(pidCreationTimeArray[0]);
                creationTime = Int64.Parse(pidCreationTimeArray[1]);
            }
            catch (Exception ex)
            {
                pid = 0;
                creationTime = 0;
                string message = String.Format("Faild to parse pidCreationTime in remidiation : {0}{1}", Environment.NewLine, ex.Message);
                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, message);

                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Adapts Notify into the RemediationCallback delegate type that the proxy accepts.
    /// </summary>
    public class RemediationCallbackWrapper
    {
        /// <summary>
        /// Writes each field of the returned RequestInfo to the log at Info level.
        /// </summary>
        public void Notify(RequestInfo requestInfo)
        {
            Logger.Instance.Log(LogLevel.Info, _source, @"
                QuarantineId: {0}
                RequestId ID: {1}
                Status: {2}
                IncidentId: {3}
                ErrorMessage: {4}",
                requestInfo.QuarantineId,
                requestInfo.RequestId,
                requestInfo.Status,
                requestInfo.IncidentId,
                requestInfo.ErrorMessage);
        }

        public RemediationCallback GetRemediationCallback()
        {
            return new RemediationCallback(Notify);
        }

        private static Type _source = typeof(RemediationCallbackWrapper);
    }
}
