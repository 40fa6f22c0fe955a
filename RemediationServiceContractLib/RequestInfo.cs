using System;
using System.Runtime.Serialization;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// The outcome of one request, sent back to the client's callback.
    /// </summary>
    [DataContract]
    public class RequestInfo
    {
        [DataMember] public long RequestId { get; set; }
        [DataMember] public RequestStatus Status { get; set; }
        [DataMember] public ClientIdentifier ClientId { get; set; }
        [DataMember] public long QuarantineId { get; set; }
        [DataMember] public string IncidentId { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public DateTime? ReceivedTime { get; set; }
        [DataMember] public DateTime? CompletedTime { get; set; }
    }
}
