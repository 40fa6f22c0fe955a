using System;
using System.IO;
using System.Security.AccessControl;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RemediationCommon.Helper;
using RemediationServiceContractLib;

namespace RemediationCommon.Entities
{
    /// <summary>
    /// What is known of a quarantined file; stored as XML beside the file in its archive.
    /// </summary>
    public class FileMetadata
    {
        public string OriginalPath { get; set; }
        public string MD5HashString { get; set; }
        public string SHAHashString { get; set; }
        public string QuarantinePath { get; set; }
        public string QuarantineFileName { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public FileSecurity FileSecurity { get; set; }

        /// <summary>
        /// FileSecurity in SDDL form, which is how it is written out.
        /// </summary>
        public string FileSecuritySddl
        {
            get { return FileSecurity?.GetSecurityDescriptorSddlForm(AccessControlSections.All); }
            set { FileSecurity = value == null ? null : FileSecurityConverter.FromSddl(value); }
        }

        public FileAttributes? Attributes { get; set; }
        public bool InheritsAccess { get; set; }
        public bool InheritsAudit { get; set; }
        public bool IsFileStream { get; set; }
        public ClientIdentifier ClientId { get; set; }
        public DateTime QuarantineDate { get; set; }
        public string ServiceVersion { get; set; }
        public string MachineName { get; set; }
        public string FileOwner { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public ulong? OriginalFileSize { get; set; }
    }
}
