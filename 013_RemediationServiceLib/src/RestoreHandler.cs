/*
 * Restores a quarantined file from its archive to a target path and, when asked, deletes the
 * archive afterwards. The target is fixed at construction: a custom path if one is given,
 * otherwise the file's original path, with a bare file name placed under the configured
 * FolderToRestoreFileStreams. At execution the Quarantine record is turned back into FileMetadata,
 * including security and MD5, and handed to QuarantineOperations.RestoreFile. The record is then
 * marked with this request's id as restored and, if the archive was deleted, as deleted.
 */
using System;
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
    internal sealed class RestoreHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(RestoreHandler);

        private string _filePath;
        private readonly FileRestoreFlags _flags;
        private readonly string _customRestorePath;

        public RestoreHandler(long unfinishedRequestId) 
            : base(unfinishedRequestId, RequestType.Restore)
        {
            Request request;

            _db.GetRequest(unfinishedRequestId, out request);
            RestorationRequest restorationRequest = request.RestorationRequest;

            _requestInfo.QuarantineId = restorationRequest.QuarantineId;
            _flags = restorationRequest.Flags;
            _customRestorePath = restorationRequest.CustomRestorePath;
            // GetRestorePath reads from _db, which the base constructor has already created.
            _filePath = GetRestorePath(_customRestorePath, _requestInfo.QuarantineId);            
        }

        public RestoreHandler(long requestId, long quarantineId, string customRestorePath, 
            FileRestoreFlags flags) 
            : base(requestId, RequestType.Restore)
        {
            _requestInfo.QuarantineId = quarantineId;
            _flags = flags;
            _customRestorePath = customRestorePath;
            _filePath = GetRestorePath(customRestorePath, quarantineId);
        }

        /// <summary>
        /// Example: with no custom path, an original path of report.txt has no directory, so it
        /// becomes FolderToRestoreFileStreams combined with report.txt. A full path such as
        /// C:\data\report.txt is returned as is, and a null or empty original path is returned
        /// unchanged.
        /// </summary>
        private string GetRestorePath(string customRestorePath, long quarantineId)
        {
            if (customRestorePath != null)
            {
                return customRestorePath;
            }
            
            var originalFilePath = RequestHandlerHelper.GetOriginalFilePath(_db, quarantineId);
            if (!string.IsNullOrEmpty(originalFilePath) && string.IsNullOrEmpty(Path.GetDirectoryName(originalFilePath)))
            {
                return Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, originalFilePath);
            }

            return originalFilePath;
        }

        /// <summary>
        /// Rebuilds the metadata that QuarantineHandler stored. With no stored owner, administrator
        /// file security is used instead of the saved ACLs, and the MD5 bytes are turned back into
        /// a hex string.
        /// </summary>
        private FileMetadata QuarantineToMetadata(Quarantine quarantine)
        {
            Request request = quarantine.Request;
            var md = new FileMetadata
            {
                Attributes = quarantine.Attributes,
                OriginalPath = request.GetOriginalFilePath(),
                QuarantinePath = PathProvider.QuarantineFullPath(quarantine.ArchivePath),
                FileSecurity = string.IsNullOrEmpty(quarantine.Owner) ? 
                                    FileSecurityConverter.MakeAdministratorFileSecurity() : 
                                    FileSecurityConverter.MakeFileSecurity(
                                    quarantine.ExplicitDACL, quarantine.InheritsDACL,
                                    quarantine.ExplicitSACL, quarantine.InheritsSACL,
                                    quarantine.Owner),
                InheritsAccess = quarantine.InheritsDACL,
                InheritsAudit = quarantine.InheritsSACL,
                MD5HashString = StringHelper.ByteArrayToHexString(quarantine.MD5.ToArray())
            };

            // Applies the same bare-name rule as GetRestorePath, here to the path recorded on the
            // request.
            if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(md.OriginalPath)))
            {
                // If OriginalPath is just a file name, then FolderToRestoreFileStreams is stored in the path. 
                md.OriginalPath = Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, md.OriginalPath);
            }

            return md;
        }

        protected override void AddRequestDetails()
        {
            var restorationRequest = new RestorationRequest
            {
                RequestId = _requestInfo.RequestId,
                QuarantineId = _requestInfo.QuarantineId,
                Flags = _flags,
                CustomRestorePath = _customRestorePath
            };
            _db.AddRequest(restorationRequest);
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for file {0}", _filePath);
            
            using (var wowHelper = new WowHelper(_filePath))
            {
                using (var quarantineOperations = new QuarantineOperations(_filePath, null, QuarantineOperationsFlags.None))
                {
                    Quarantine quarantine;
                    _db.GetQuarantine(_requestInfo.QuarantineId, out quarantine);
                    // OverwriteDestIfExist and DeleteQuarantine are independent bits of _flags;
                    // either, both or neither may be set.
                    bool overwrite = _flags.HasFlag(FileRestoreFlags.OverwriteDestIfExist);
                    FileMetadata fileMetadata = QuarantineToMetadata(quarantine);
                    TelemetryHelper.Instance.SetFileMetadata(fileMetadata);

                    quarantineOperations.RestoreFile(_filePath, fileMetadata, overwrite);

                    // The archive is deleted only after RestoreFile has returned, so a failed
                    // restore keeps the archive.
                    if (_flags.HasFlag(FileRestoreFlags.DeleteQuarantine))
                    {
                        string archivePath = PathProvider.QuarantineFullPath(quarantine.ArchivePath);

                        // Do the actual deletion:
                        var fileInfo = new FileInfo(archivePath);
                        fileInfo.Delete();

                        quarantine.DeleteId = _requestInfo.RequestId;
                    }

                    // Set last, so RestoreId is recorded only when the restore and any requested
                    // archive deletion have both returned.
                    quarantine.RestoreId = _requestInfo.RequestId;
                }
            }
        }
    }
}
