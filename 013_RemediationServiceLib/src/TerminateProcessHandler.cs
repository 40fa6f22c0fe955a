using System;
using System.Diagnostics;
using EPNetUtils.Helper;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;

namespace RemediationServiceLib
{
    /// <summary>
    /// Ends one process, given by its id, after its false-positive check.
    /// </summary>
    internal sealed class TerminateProcessHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(TerminateProcessHandler);

        private readonly int _pid;
        private readonly long _creationTime;
        private readonly bool _ignoreFalsePositives;

        public TerminateProcessHandler(long unfinishedRequestId)
            : base(unfinishedRequestId, RequestType.Terminate)
        {
            ProcessTerminationRequest terminationRequest;

            _db.GetProcessTermination(unfinishedRequestId, out terminationRequest);
            _pid = terminationRequest.Pid;
            _creationTime = terminationRequest.CreationTime;
            _ignoreFalsePositives = terminationRequest.IgnoreFalsePositives;
            _requestInfo.IncidentId = terminationRequest.IncidentId;
        }

        public TerminateProcessHandler(long requestId, int pid, long creationTime, string incidentId, bool ignoreFalsePositives)
            : base(requestId, RequestType.Terminate)
        {
            _pid = pid;
            _creationTime = creationTime;
            _ignoreFalsePositives = ignoreFalsePositives;
            _requestInfo.IncidentId = incidentId;
        }

        protected override void AddRequestDetails()
        {
            string path = null;
            Process process = GetProcess();
            if (process != null)
            {
                ProcessHelper.TryGetFullPath(process, out path);
            }
            _db.AddRequest(new ProcessTerminationRequest
            {
                RequestId = _requestInfo.RequestId,
                Pid = _pid,
                Path = path,
                CreationTime = _creationTime,
                IncidentId = _requestInfo.IncidentId,
                IgnoreFalsePositives = _ignoreFalsePositives
            });
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for process {0}", _pid);

            Process process = GetProcess();
            if (process == null)
            {
                throw new ProcessNotFoundException(string.Format("process {0}", _pid));
            }
            var processes = new[] { process };
            TelemetryHelper.Instance.SetProcessInfo(processes, _creationTime);
            RequestHandlerHelper.TerminateProcessHelper(processes, _ignoreFalsePositives);
        }

        private Process GetProcess()
        {
            try
            {
                return Process.GetProcessById(_pid);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
