/*
 * Deletes the archive copy of one quarantined file, identified by its quarantine id rather than by
 * a path. The id is kept both in _quarantineId and in the shared _requestInfo, and it is stored as
 * a QuarantinedFileDeletionRequest row. At execution the id is used to load the Quarantine record,
 * resolve its archive path and delete that file. The protected constructors take the request type,
 * which lets a derived handler record its own type while reusing these steps.
 */
using System;
using System.IO;
using EPNetUtils.Helper;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationServiceLib
{
    internal class DeleteQuarantinedFileHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(DeleteQuarantinedFileHandler);

        /// <summary>
        /// Protected and mutable, so a derived handler can point it at another quarantine between
        /// ExecuteOperation calls.
        /// </summary>
        protected long _quarantineId;

        /// <summary>
        /// Passing an enum value selects the protected (long, RequestType) overload, which reads
        /// the stored request instead of taking a quarantine id.
        /// </summary>
        public DeleteQuarantinedFileHandler(long unfinishedRequestId)
            : this(unfinishedRequestId, RequestType.DeleteQuarantined)
        {
        }

        public DeleteQuarantinedFileHandler(long requestId, long quarantineId)
            : this(requestId, quarantineId, RequestType.DeleteQuarantined)
        {
        }

        protected DeleteQuarantinedFileHandler(long unfinishedRequestId, RequestType requestType)
            : base(unfinishedRequestId, requestType)
        {
            Request request;

            _db.GetRequest(unfinishedRequestId, out request);
            QuarantinedFileDeletionRequest deletionRequest = request.QuarantinedFileDeletionRequest;
            _quarantineId = deletionRequest.QuarantineId;
            _requestInfo.QuarantineId = _quarantineId;
        }

        protected DeleteQuarantinedFileHandler(long requestId, long quarantineId, RequestType requestType)
            : base(requestId, requestType)
        {
            _quarantineId = quarantineId;
            _requestInfo.QuarantineId = _quarantineId;
        }

        protected override void AddRequestDetails()
        {
            var deletionRequest = new QuarantinedFileDeletionRequest
            {
                RequestId = _requestInfo.RequestId,
                QuarantineId = _quarantineId
            };
            _db.AddRequest(deletionRequest);
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for id {0}", _quarantineId);

            Quarantine quarantine;
            _db.GetQuarantine(_quarantineId, out quarantine);
            string archivePath = PathProvider.QuarantineFullPath(quarantine.ArchivePath);

            // Do the actual deletion:
            var fileInfo = new FileInfo(archivePath);
            // DeleteId is assigned only after Delete returns, so a failed deletion leaves the
            // record unmarked.
            fileInfo.Delete();

            // Success
            quarantine.DeleteId = _requestInfo.RequestId;
        }
    }
}
