using System;
using System.Threading;
using RemediationProxyLib;
using RemediationServiceContractLib;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Service.Misc
{
    /// <summary>
    /// Hands a remediation callback to the proxy and lets the caller wait for the request's result.
    /// </summary>
    public class RemediationCallbackWrapper
    {
        private static readonly System.Type _source = typeof(RemediationCallbackWrapper);
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        private RequestInfo _result;

        public void Notify(RequestInfo requestInfo)
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Remediation result: request {0}, status {1}, quarantine id {2}, incident {3}, error '{4}'",
                requestInfo.RequestId, requestInfo.Status, requestInfo.QuarantineId, requestInfo.IncidentId, requestInfo.ErrorMessage);
            _result = requestInfo;
            _done.Set();
        }

        public RemediationCallback GetRemediationCallback()
        {
            return new RemediationCallback(Notify);
        }

        /// <summary>
        /// The request's result, or null when none came within two minutes.
        /// </summary>
        public RequestInfo WaitResult()
        {
            _done.Wait(Timeout);
            return _result;
        }
    }
}
