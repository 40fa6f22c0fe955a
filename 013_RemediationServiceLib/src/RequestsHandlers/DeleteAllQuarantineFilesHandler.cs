/*
 * Deletes the archives of every quarantine that is not yet marked deleted. It reuses the
 * single-quarantine deletion from the base handler by pointing _quarantineId at each id in turn.
 * Failures are gathered rather than stopping the loop, and the outcome is raised as an exception
 * that ProcessRequest turns into a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;

using EPNetUtils.Helper;

namespace RemediationServiceLib.RequestsHandlers
{
    internal class DeleteAllQuarantineFilesHandler : DeleteQuarantinedFileHandler
    {
        private static readonly Type _source = typeof(DeleteQuarantinedFileHandler);
        private const long UNDEFINED_QUARANTINE_ID = 0;

        /// <summary>
        /// Starts with quarantine id 0 in _requestInfo; no detail row is written, and
        /// ExecuteOperation supplies each real id.
        /// </summary>
        public DeleteAllQuarantineFilesHandler(long requestId)
            : base(requestId, UNDEFINED_QUARANTINE_ID, RequestType.DeleteAll)
        {
        }

        protected override void AddRequestDetails()
        {
            // Nothing to do here
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for id {0}", _requestInfo.RequestId);

            var quarantinesToDelete = RemediationDB.GetNotDeletedQuarantineList();
            var failedToDelete = new List<long>();

            foreach (long quarantineId in quarantinesToDelete)
            {
                _quarantineId = quarantineId;
                try
                {
                    base.ExecuteOperation();
                }
                catch (Exception e)
                {
                    _source.InfoFormat("Failed deleting quarantine {0} : {1}", _quarantineId, e.ToString());
                    failedToDelete.Add(quarantineId);
                }
            }

            // Example: 5 ids with 2 failures throws PartialFailureException (status
            // PartialFailure), and 5 failures throws Exception (status Error). An empty list, or
            // no failures, returns normally (status Finished).
            if (failedToDelete.Count != 0)
            {
                //If all of the quarantine files are unable to be deleted throw a generic exception
                if (quarantinesToDelete.Count() == failedToDelete.Count)
                {
                   throw new Exception("Failure deleting all quarantined files");
                }

                throw new PartialFailureException("Failed to delete some quarantined files");
            }
        }
    }
}
