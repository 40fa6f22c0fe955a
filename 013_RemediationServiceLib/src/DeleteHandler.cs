/*
 * Deletes one file on disk as a request handler. The path and the IgnoreReputation choice come
 * either from the caller or from a stored deletion request being resumed. AddRequestDetails stores
 * them as a DeletionRequest row. ExecuteOperation, run by the base class, checks that the file
 * still exists, runs the false-positive check and only then deletes the file.
 */
using System;
using System.IO;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using QuarantineOperationsLib;
using EPNetUtils.Helper;

namespace RemediationServiceLib
{
    internal sealed class DeleteHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(DeleteHandler);

        private string _filePath;
        private readonly bool _ignoreReputation;

        /// <summary>
        /// Resumes a stored request by reading its DeletionRequest row through _db, which the base
        /// constructor has already created before this body runs.
        /// </summary>
        public DeleteHandler(long unfinishedRequestId)
            : base(unfinishedRequestId, RequestType.Delete)
        {
            Request request;

            _db.GetRequest(unfinishedRequestId, out request);
            DeletionRequest deletionRequest = request.DeletionRequest;
            _filePath = deletionRequest.FilePath ??
                RequestHandlerHelper.GetOriginalFilePath(_db, _requestInfo.QuarantineId);
            _ignoreReputation = deletionRequest.IgnoreReputation;
        }

        public DeleteHandler(string path, bool ignoreReputation, long requestId)
            : base(requestId, RequestType.Delete)
        {
            _filePath = path;
            _ignoreReputation = ignoreReputation;
        }

        protected override void AddRequestDetails()
        {
            var deletionRequest = new DeletionRequest
			{
                RequestId = _requestInfo.RequestId,
                FilePath = _filePath,
                IgnoreReputation = _ignoreReputation
			};
            _db.AddRequest(deletionRequest);
        }

        protected override void ExecuteOperation()
        {
            // Telemetry receives the path before the existence check below, so a request for a
            // missing file still carries the file name.
            _source.InfoFormat("ExecuteOperation called for file {0}", _filePath);

            // Set telemetry info
            TelemetryHelper.Instance.SetFileInfo(_filePath, null);

            using (var wowHelper = new WowHelper(_filePath))
            {
                // Verify that the file still exists
                if (!File.Exists(_filePath))
                {
                    // The base class retries the whole operation once under impersonation on
                    // FileNotFoundException. A second miss ends the request with status
                    // FileNotExist.
                    throw new FileNotFoundException(_filePath);
                }

                // delete the file
                using (var quarantineOperations = new QuarantineOperations(_filePath))
                {
                    // If this check throws, DeleteFile below is never reached and the file stays
                    // in place.
                    quarantineOperations.CheckFalsePositives(_ignoreReputation);
                    quarantineOperations.DeleteFile();
                }
            }
        }
    }
}
