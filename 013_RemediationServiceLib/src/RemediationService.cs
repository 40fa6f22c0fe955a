using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using EPNetUtils.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using RemediationServiceLib.RequestsHandlers;

namespace RemediationServiceLib
{
    /// <summary>
    /// The remediation service: each request gets an id, is carried out by its handler on a
    /// worker thread, and its outcome goes to the sender's callback. Queries are answered from the
    /// database.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RemediationService : IRemediationService
    {
        private static readonly Type _source = typeof(RemediationService);

        public long RemediateFile(ClientIdentifier clientId, string path, RemediationType type, string incidentId, bool ignoreReputation)
        {
            return Run(clientId, id => new QuarantineHandler(path, type, ignoreReputation, incidentId, id));
        }

        public long RemediateFileStream(ClientIdentifier clientId, string fileName, byte[] fileContent, string incidentId)
        {
            return Run(clientId, id => new QuarantineHandler(fileName, fileContent, incidentId, id));
        }

        public long TerminateProcess(ClientIdentifier clientId, int pid, long creationTime, string incidentId, bool ignoreFalsePositives)
        {
            return Run(clientId, id => new TerminateProcessHandler(id, pid, creationTime, incidentId, ignoreFalsePositives));
        }

        public long DeleteFile(ClientIdentifier clientId, string path, bool ignoreReputation)
        {
            return Run(clientId, id => new DeleteHandler(path, ignoreReputation, id));
        }

        public long RestoreFile(ClientIdentifier clientId, long quarantineId, string customRestorePath, FileRestoreFlags flags)
        {
            return Run(clientId, id => new RestoreHandler(id, quarantineId, customRestorePath, flags));
        }

        public long DeleteQuarantinedFile(ClientIdentifier clientId, long quarantineId)
        {
            return Run(clientId, id => new DeleteQuarantinedFileHandler(id, quarantineId));
        }

        public long DeleteAllQuarantinedFiles(ClientIdentifier clientId)
        {
            return Run(clientId, id => new DeleteAllQuarantineFilesHandler(id));
        }

        public long[] GetQuarantineListByIncidentId(string incidentId)
        {
            return RemediationDB.GetQuarantineListByIncidentId(incidentId);
        }

        /// <summary>
        /// Null for an id that is no quarantine (the database throws for an unknown request).
        /// </summary>
        public Quarantine GetQuarantineById(long quarantineId)
        {
            if (Array.IndexOf(RemediationDB.GetQuarantieList(), quarantineId) < 0)
            {
                return null;
            }
            using (var db = new RemediationDB())
            {
                Quarantine quarantine;
                db.GetQuarantine(quarantineId, out quarantine);
                if (quarantine != null)
                {
                    quarantine.OriginalPath = quarantine.Request.GetOriginalFilePath();
                }
                return quarantine;
            }
        }

        private static long Run(ClientIdentifier clientId, Func<long, RequestHandlerBase> createHandler)
        {
            long requestId = RequestIdHelper.NewRequestId(clientId);
            RequestHandlerBase handler = createHandler(requestId);
            ClientCallback.Register(requestId, OperationContext.Current.GetCallbackChannel<IRemediationServiceCallback>());
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    handler.ProcessIncomingRequest();
                }
                finally
                {
                    handler.Dispose();
                    ClientCallback.Unregister(requestId);
                }
            });
            return requestId;
        }

        /// <summary>
        /// Carries out, one after another, the requests that were still running when the service
        /// last stopped (read before the service takes new ones, which are stored as running too).
        /// </summary>
        public static void ResumeUnfinishedRequests(IList<Request> unfinished)
        {
            foreach (Request request in unfinished)
            {
                try
                {
                    using (RequestHandlerBase handler = CreateHandler(request))
                    {
                        handler.ProcessRequest();
                    }
                }
                catch (Exception e)
                {
                    _source.Error(string.Format("[{0}] Resuming the request failed", request.Id), e);
                }
            }
        }

        private static RequestHandlerBase CreateHandler(Request request)
        {
            switch (request.Type)
            {
                case RequestType.Quarantine:
                    return new QuarantineHandler(request.Id);
                case RequestType.Delete:
                    return new DeleteHandler(request.Id);
                case RequestType.Restore:
                    return new RestoreHandler(request.Id);
                case RequestType.DeleteQuarantined:
                    return new DeleteQuarantinedFileHandler(request.Id);
                case RequestType.DeleteAll:
                    // Has no details to read back: the request itself is all there is.
                    return new DeleteAllQuarantineFilesHandler(request.Id);
                default:
                    return new TerminateProcessHandler(request.Id);
            }
        }
    }
}
