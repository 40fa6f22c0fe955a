/*
 * Quarantines a file by backing it up, with its metadata, into quarantine and recording that
 * backup as a Quarantine row keyed by the request id. When remediation is requested, it also ends
 * the processes running from the file and deletes the original. The file comes either from a path
 * on disk or from content passed in by the caller, and that choice drives both the
 * QuarantineOperations flags and the backup method. The quarantine id equals the request id in
 * every constructor. Flags kept in the QuarantineRequest row let a stored request be rebuilt, and
 * process terminations are logged as ProcessTerminationRequest rows under the same request id.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Diagnostics;
using System.IO;
using EPNetUtils.Helper;
using QuarantineOperationsLib;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;

namespace RemediationServiceLib
{
    internal sealed class QuarantineHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(QuarantineHandler);

        private string _filePath;
        /// <summary>
        /// Non-null only when the content constructor is used; it switches execution to the stream
        /// backup path.
        /// </summary>
        private byte[] _fileContent;
        private RemediationType _remediationType;
        private readonly bool _ignoreReputation;

        /// <summary>
        /// Resumes a stored request. _remediationType is restored from the Remediate flag as
        /// Quarantine or None, since the exact type is not stored.
        /// </summary>
        public QuarantineHandler(long unfinishedRequestId)
            : base(unfinishedRequestId, RequestType.Quarantine)
        {
            Request request;

            _db.GetRequest(unfinishedRequestId, out request);
            QuarantineRequest quarantineRequest = request.QuarantineRequest;

            // The quarantine id is defined as the request id, matching the other constructors.
            _requestInfo.QuarantineId = _requestInfo.RequestId;
            _ignoreReputation = quarantineRequest.Flags.HasFlag(QuarantineFlags.IgnoreReputation);
            _remediationType = quarantineRequest.Flags.HasFlag(QuarantineFlags.Remediate) ?
                               RemediationType.Quarantine : RemediationType.None;
            _requestInfo.IncidentId = quarantineRequest.IncidentId;
            _filePath = quarantineRequest.FilePath ??
                RequestHandlerHelper.GetOriginalFilePath(_db, _requestInfo.QuarantineId);
        }

        public QuarantineHandler(string path, RemediationType type, bool ignoreReputation, 
                                 string incidentId, long requestId)
            : base(requestId, RequestType.Quarantine)
        {
            _ignoreReputation = ignoreReputation;
            _filePath = path;
            _requestInfo.IncidentId = incidentId;
            _requestInfo.QuarantineId = requestId;
            _remediationType = type;
        }

        /// <summary>
        /// Content-based request: _ignoreReputation stays false and _remediationType keeps its
        /// default value, so AddRequestDetails writes no IgnoreReputation flag.
        /// </summary>
        public QuarantineHandler(string fileName, byte[] fileContent, string incidentId, long requestId)
            : base(requestId, RequestType.Quarantine)
        {
            _requestInfo.IncidentId = incidentId;
            _fileContent = fileContent;
            _requestInfo.QuarantineId = requestId;
            _filePath = fileName;
        }

        protected override void AddRequestDetails()
        {
            // Encodes the request so it can be resumed. Any remediation type other than None
            // becomes the single Remediate flag; for example, Quarantine with ignoreReputation
            // true gives Remediate | IgnoreReputation.
            var flags = _remediationType == RemediationType.None ?
                      QuarantineFlags.None : QuarantineFlags.Remediate;
            if (_ignoreReputation)
            {
                flags |= QuarantineFlags.IgnoreReputation;
            }

            var quarantineRequest = new QuarantineRequest
			{
                RequestId = _requestInfo.RequestId,
                IncidentId = _requestInfo.IncidentId,
                FilePath = _filePath,
                Flags = flags
			};
            _db.AddRequest(quarantineRequest);
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for file {0}", _filePath);

            using (var wowHelper = new WowHelper(_filePath))
            {
                // With content in memory no flag is set, while a file on disk passes FileStream.
                // The same null test chooses BackupFileStream or BackupFile below.
                var flags = _fileContent != null ?
                                   QuarantineOperationsFlags.None :
                                   QuarantineOperationsFlags.FileStream;

                // Quarantine the file
                using (var quarantineOperations = new QuarantineOperations(_filePath, _fileContent, flags))
                {
                    // Backup the file and metadata
                    FileMetadata fileMetadata = null;
                    // The client is derived from the request id, the same way the base constructor
                    // fills _requestInfo.ClientId.
                    ClientIdentifier clientIdentifier = RequestIdHelper.GetClientFromRequestId(_requestInfo.RequestId);

                    // The false-positive check runs before any process is ended or anything is
                    // backed up, so a throw here leaves the file and its processes untouched.
                    quarantineOperations.CheckFalsePositives(_ignoreReputation);
                    if (_remediationType != RemediationType.None)
                    {
                        // When remediating, processes are ended before backup and deletion; a
                        // plain quarantine leaves them running.
                        TerminateProcessIfNeeded();
                    }

                    if (_fileContent != null)
                    {
                        fileMetadata = quarantineOperations.BackupFileStream(clientIdentifier);
                    }
                    else
                    {
                        fileMetadata = quarantineOperations.BackupFile(clientIdentifier);
                    }

                    TelemetryHelper.Instance.SetFileMetadata(fileMetadata);

                    // Save the metadata into the quarantine directory and database
                    SaveMetadata(fileMetadata);

                    // Delete the file after the above have succeeded
                    if (_remediationType != RemediationType.None)
                    {
                        quarantineOperations.DeleteFile();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the Quarantine row from backup metadata. ArchiveSize is read from the archive
        /// file on disk, the MD5 hex string is turned into bytes, and missing Attributes become 0.
        /// OriginalFileSize and LastModificationTime must have values, because .Value throws
        /// InvalidOperationException when they are null.
        /// </summary>
        public Quarantine MetadataToQuarantine(FileMetadata metadata)
        {
            FileSecurityInfo info = null;

            info = FileSecurityConverter.ToFileSecurityInfo(metadata.FileSecurity);

            var fileInfo = new FileInfo(metadata.QuarantinePath);
            ulong size = (ulong)fileInfo.Length;

            var quarantine = new Quarantine
            {
                RequestId = _requestInfo.RequestId,
                ArchivePath = metadata.QuarantinePath,
                ArchiveSize = size,
                MD5 = new Binary(StringHelper.HexStringToByteArray(metadata.MD5HashString)),
                Size = metadata.OriginalFileSize.Value,
                Attributes = metadata.Attributes ?? 0,
                LastModificationTime = metadata.LastModificationTime.Value,
                ExplicitDACL = info.DACL,
                ExplicitSACL = info.SACL,
                InheritsDACL = info.InheritDACL,
                InheritsSACL = info.InheritSACL,
                Owner = info.Owner,
                ClientID = metadata.ClientId,
                MachineName = metadata.MachineName
            };
            return quarantine;
        }

        public void SaveMetadata(FileMetadata metadata)
        {
            Quarantine quarantine = MetadataToQuarantine(metadata);
            // The Quarantine row goes into the same _db context as the request rows, with
            // RequestId equal to this request, which is also the quarantine id.
            _db.AddRequest(quarantine);
        }

        /// <summary>
        /// Looks up the processes running from the file path and ends them. The finally block
        /// records every process found, even when ending one of them throws.
        /// </summary>
        private void TerminateProcessIfNeeded()
        {           
            var processes = ProcessHelper.GetProcessByPath(_filePath);

            try
            {                
                RequestHandlerHelper.TerminateProcessHelper(processes, _ignoreReputation);
            }
            finally
            {
                AddProcessTerminationRequestDetails(processes);
            }
        }

        private void AddProcessTerminationRequestDetails(IEnumerable<Process> processes)
        {
            foreach (var process in processes)
            {
                // Writes one row per process, keyed by this request id; CreationTime is the
                // process start time in Unix milliseconds.
                var requestDetails = new ProcessTerminationRequest
                {
                    RequestId = _requestInfo.RequestId,
                    Pid = process.Id,
                    Path = _filePath,
                    CreationTime = process.StartTime.ToUnixTimeInMilliseconds(),
                    IncidentId = _requestInfo.IncidentId,
                    IgnoreFalsePositives = _ignoreReputation
                };
                _db.AddRequest(requestDetails);
            }
        }
    }
}
