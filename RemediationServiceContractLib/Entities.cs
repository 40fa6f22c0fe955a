using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Runtime.Serialization;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// One row per request; the kind-specific row shares its id.
    /// </summary>
    [Table]
    public class Request
    {
        private EntityRef<Quarantine> _quarantine;
        private EntityRef<QuarantineRequest> _quarantineRequest;
        private EntityRef<DeletionRequest> _deletionRequest;
        private EntityRef<RestorationRequest> _restorationRequest;
        private EntityRef<QuarantinedFileDeletionRequest> _quarantinedFileDeletionRequest;

        [Column(IsPrimaryKey = true)] public long Id { get; set; }
        [Column] public RequestType Type { get; set; }
        [Column] public RequestStatus Status { get; set; }
        [Column] public DateTime DateTime { get; set; }
        [Column] public DateTime? ReceivedTime { get; set; }
        [Column] public DateTime? CompletedTime { get; set; }

        [Association(Storage = "_quarantine", ThisKey = "Id", OtherKey = "RequestId")]
        public Quarantine Quarantine { get { return _quarantine.Entity; } set { _quarantine.Entity = value; } }

        [Association(Storage = "_quarantineRequest", ThisKey = "Id", OtherKey = "RequestId")]
        public QuarantineRequest QuarantineRequest { get { return _quarantineRequest.Entity; } set { _quarantineRequest.Entity = value; } }

        [Association(Storage = "_deletionRequest", ThisKey = "Id", OtherKey = "RequestId")]
        public DeletionRequest DeletionRequest { get { return _deletionRequest.Entity; } set { _deletionRequest.Entity = value; } }

        [Association(Storage = "_restorationRequest", ThisKey = "Id", OtherKey = "RequestId")]
        public RestorationRequest RestorationRequest { get { return _restorationRequest.Entity; } set { _restorationRequest.Entity = value; } }

        [Association(Storage = "_quarantinedFileDeletionRequest", ThisKey = "Id", OtherKey = "RequestId")]
        public QuarantinedFileDeletionRequest QuarantinedFileDeletionRequest { get { return _quarantinedFileDeletionRequest.Entity; } set { _quarantinedFileDeletionRequest.Entity = value; } }

        /// <summary>
        /// The path the file had before it was quarantined by this request.
        /// </summary>
        public string GetOriginalFilePath()
        {
            return QuarantineRequest?.FilePath;
        }
    }

    /// <summary>
    /// A quarantined file: its archive and what is needed to put it back. The id is the id of the
    /// quarantine request that made it.
    /// </summary>
    [Table]
    [DataContract]
    public class Quarantine
    {
        private EntityRef<Request> _request;

        [Column(IsPrimaryKey = true)] [DataMember] public long RequestId { get; set; }
        [Column] [DataMember] public string ArchivePath { get; set; }
        [Column] [DataMember] public ulong ArchiveSize { get; set; }
        [Column(DbType = "VarBinary(16)")] [DataMember] public Binary MD5 { get; set; }
        [Column] [DataMember] public ulong Size { get; set; }
        [Column] [DataMember] public FileAttributes Attributes { get; set; }
        [Column] [DataMember] public DateTime LastModificationTime { get; set; }
        /// <summary>SDDL of the explicit access rules.</summary>
        [Column] [DataMember] public string ExplicitDACL { get; set; }
        /// <summary>SDDL of the explicit audit rules.</summary>
        [Column] [DataMember] public string ExplicitSACL { get; set; }
        [Column] [DataMember] public bool InheritsDACL { get; set; }
        [Column] [DataMember] public bool InheritsSACL { get; set; }
        [Column] [DataMember] public string Owner { get; set; }
        [Column] [DataMember] public ClientIdentifier ClientID { get; set; }
        [Column] [DataMember] public string MachineName { get; set; }
        /// <summary>Id of the request that deleted the archive.</summary>
        [Column] [DataMember] public long? DeleteId { get; set; }
        /// <summary>Id of the request that restored the file.</summary>
        [Column] [DataMember] public long? RestoreId { get; set; }

        [Association(Storage = "_request", ThisKey = "RequestId", OtherKey = "Id")]
        public Request Request { get { return _request.Entity; } set { _request.Entity = value; } }

        /// <summary>
        /// The file's path before quarantine, as the service hands the entry to its clients.
        /// </summary>
        [DataMember] public string OriginalPath { get; set; }
    }

    [Table]
    public class QuarantineRequest
    {
        [Column(IsPrimaryKey = true)] public long RequestId { get; set; }
        [Column] public string IncidentId { get; set; }
        [Column] public string FilePath { get; set; }
        [Column] public QuarantineFlags Flags { get; set; }
    }

    [Table]
    public class DeletionRequest
    {
        [Column(IsPrimaryKey = true)] public long RequestId { get; set; }
        [Column] public string FilePath { get; set; }
        [Column] public bool IgnoreReputation { get; set; }
    }

    [Table]
    public class RestorationRequest
    {
        [Column(IsPrimaryKey = true)] public long RequestId { get; set; }
        [Column] public long QuarantineId { get; set; }
        [Column] public FileRestoreFlags Flags { get; set; }
        [Column] public string CustomRestorePath { get; set; }
    }

    [Table]
    public class QuarantinedFileDeletionRequest
    {
        [Column(IsPrimaryKey = true)] public long RequestId { get; set; }
        [Column] public long QuarantineId { get; set; }
    }

    /// <summary>
    /// One row per process ended by a request, so the key is the request and the pid.
    /// </summary>
    [Table]
    public class ProcessTerminationRequest
    {
        [Column(IsPrimaryKey = true)] public long RequestId { get; set; }
        [Column(IsPrimaryKey = true)] public int Pid { get; set; }
        [Column] public string Path { get; set; }
        [Column] public long CreationTime { get; set; }
        [Column] public string IncidentId { get; set; }
        [Column] public bool IgnoreFalsePositives { get; set; }
    }
}
