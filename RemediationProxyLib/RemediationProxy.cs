using System.Collections.Generic;
using System.ServiceModel;
using RemediationServiceContractLib;

namespace RemediationProxyLib
{
    public delegate void RemediationCallback(RequestInfo requestInfo);

    /// <summary>
    /// A client's way to the remediation service. Initialize connects the process once, as the
    /// given client. Each request returns its id at once; its outcome later goes to the callback
    /// passed with it.
    /// </summary>
    public class RemediationProxy
    {
        private static ClientIdentifier _clientId;
        private static DuplexChannelFactory<IRemediationService> _factory;
        private static IRemediationService _service;
        private static Callbacks _callbacks;

        public static void Initialize(ClientIdentifier clientId)
        {
            _clientId = clientId;
            _callbacks = new Callbacks();
            _factory = new DuplexChannelFactory<IRemediationService>(new InstanceContext(_callbacks),
                RemediationServiceEndpoint.CreateBinding(), new EndpointAddress(RemediationServiceEndpoint.Address));
            _service = _factory.CreateChannel();
            ((IClientChannel)_service).Open();
        }

        public static void Deinitialize()
        {
            ((IClientChannel)_service).Abort();
        }

        public long RemediateFile(string path, RemediationType type, string incidentId, bool ignoreReputation, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.RemediateFile(_clientId, path, type, incidentId, ignoreReputation), callback);
        }

        public long RemediateFileStream(string fileName, byte[] fileContent, string incidentId, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.RemediateFileStream(_clientId, fileName, fileContent, incidentId), callback);
        }

        public long TerminateProcess(int pid, long creationTime, string incidentId, bool ignoreFalsePositives, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.TerminateProcess(_clientId, pid, creationTime, incidentId, ignoreFalsePositives), callback);
        }

        public long DeleteFile(string path, bool ignoreReputation, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.DeleteFile(_clientId, path, ignoreReputation), callback);
        }

        public long RestoreFile(long quarantineId, string customRestorePath, FileRestoreFlags flags, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.RestoreFile(_clientId, quarantineId, customRestorePath, flags), callback);
        }

        public long DeleteQuarantinedFile(long quarantineId, RemediationCallback callback)
        {
            return _callbacks.Expect(_service.DeleteQuarantinedFile(_clientId, quarantineId), callback);
        }

        public long DeleteAllQuarantinedFiles(RemediationCallback callback)
        {
            return _callbacks.Expect(_service.DeleteAllQuarantinedFiles(_clientId), callback);
        }

        public void GetQuarantineListByIncidentId(string incidentId, out long[] quarantineIds)
        {
            quarantineIds = _service.GetQuarantineListByIncidentId(incidentId);
        }

        public void GetQuarantineById(long quarantineId, ref Quarantine quarantine)
        {
            quarantine = _service.GetQuarantineById(quarantineId);
        }

        /// <summary>
        /// Matches each outcome to its request's callback. An outcome can arrive before the call
        /// that sent the request has returned its id; it waits here for that id.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Callbacks : IRemediationServiceCallback
        {
            private readonly Dictionary<long, RemediationCallback> _waiting = new Dictionary<long, RemediationCallback>();
            private readonly Dictionary<long, RequestInfo> _arrived = new Dictionary<long, RequestInfo>();

            public long Expect(long requestId, RemediationCallback callback)
            {
                RequestInfo requestInfo;
                lock (this)
                {
                    if (!_arrived.TryGetValue(requestId, out requestInfo))
                    {
                        _waiting[requestId] = callback;
                        return requestId;
                    }
                    _arrived.Remove(requestId);
                }
                callback?.Invoke(requestInfo);
                return requestId;
            }

            public void Notify(RequestInfo requestInfo)
            {
                RemediationCallback callback;
                lock (this)
                {
                    if (!_waiting.TryGetValue(requestInfo.RequestId, out callback))
                    {
                        _arrived[requestInfo.RequestId] = requestInfo;
                        return;
                    }
                    _waiting.Remove(requestInfo.RequestId);
                }
                callback?.Invoke(requestInfo);
            }
        }
    }
}
