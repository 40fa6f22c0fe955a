using System.ServiceModel;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// What a client asks of the remediation service. Each request call returns its request id at
    /// once; the outcome comes later through IRemediationServiceCallback.Notify.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRemediationServiceCallback), SessionMode = SessionMode.Required)]
    public interface IRemediationService
    {
        [OperationContract]
        long RemediateFile(ClientIdentifier clientId, string path, RemediationType type, string incidentId, bool ignoreReputation);

        [OperationContract]
        long RemediateFileStream(ClientIdentifier clientId, string fileName, byte[] fileContent, string incidentId);

        [OperationContract]
        long TerminateProcess(ClientIdentifier clientId, int pid, long creationTime, string incidentId, bool ignoreFalsePositives);

        [OperationContract]
        long DeleteFile(ClientIdentifier clientId, string path, bool ignoreReputation);

        [OperationContract]
        long RestoreFile(ClientIdentifier clientId, long quarantineId, string customRestorePath, FileRestoreFlags flags);

        [OperationContract]
        long DeleteQuarantinedFile(ClientIdentifier clientId, long quarantineId);

        [OperationContract]
        long DeleteAllQuarantinedFiles(ClientIdentifier clientId);

        [OperationContract]
        long[] GetQuarantineListByIncidentId(string incidentId);

        [OperationContract]
        Quarantine GetQuarantineById(long quarantineId);
    }

    public interface IRemediationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void Notify(RequestInfo requestInfo);
    }
}
