using System;
using System.Collections.Generic;
using EPNetUtils.Helper;
using RemediationServiceContractLib;

namespace RemediationServiceLib.Helper
{
    /// <summary>
    /// The callback channel of the client that sent each running request. A resumed request has
    /// none: its outcome is only stored.
    /// </summary>
    internal static class ClientCallback
    {
        private static readonly Type _source = typeof(ClientCallback);
        private static readonly Dictionary<long, IRemediationServiceCallback> _callbacks = new Dictionary<long, IRemediationServiceCallback>();

        public static void Register(long requestId, IRemediationServiceCallback callback)
        {
            lock (_callbacks)
            {
                _callbacks[requestId] = callback;
            }
        }

        public static void Unregister(long requestId)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(requestId);
            }
        }

        /// <summary>
        /// A client that has gone away loses the result; the request stays done.
        /// </summary>
        public static void Notify(RequestInfo requestInfo)
        {
            IRemediationServiceCallback callback;
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(requestInfo.RequestId, out callback))
                {
                    return;
                }
            }
            try
            {
                callback.Notify(requestInfo);
            }
            catch (Exception e)
            {
                _source.Warn(string.Format("[{0}] The client could not be notified", requestInfo.RequestId), e);
            }
        }
    }
}
