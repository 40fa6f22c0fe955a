using System;
using System.Collections.Generic;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationServiceLib.Helper
{
    /// <summary>
    /// A request id holds the client in its high 32 bits and the client's count of requests in
    /// its low 32 bits.
    /// </summary>
    internal static class RequestIdHelper
    {
        private static readonly Dictionary<ClientIdentifier, int> _lastIds = new Dictionary<ClientIdentifier, int>();

        /// <summary>
        /// The count goes on from the client's last id in the database, so ids never repeat across
        /// restarts.
        /// </summary>
        public static long NewRequestId(ClientIdentifier client)
        {
            lock (_lastIds)
            {
                int last;
                if (!_lastIds.TryGetValue(client, out last))
                {
                    last = RemediationDB.GetClientLastRequestId(client);
                }
                _lastIds[client] = ++last;
                return ((long)(int)client << 32) + last;
            }
        }

        public static ClientIdentifier GetClientFromRequestId(long requestId)
        {
            return (ClientIdentifier)(int)(requestId >> 32);
        }

        /// <summary>
        /// When the request was stored; null when it is not stored.
        /// </summary>
        public static DateTime? GetTimeFromRequestId(long requestId)
        {
            try
            {
                return RemediationDB.GetRequest(requestId).DateTime;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
