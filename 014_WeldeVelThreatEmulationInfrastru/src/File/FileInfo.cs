namespace WeldeVel.ThreatEmulation.Infrastructure.File
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using static Cloud.LoadManager;
    using Misc;
    /// <summary>
    ///     File for analysis
    /// </summary>
    [DataContract]
    public class FileInfo : ImageInfo
    {
        private string _path;
        private string _devicePath;
        #region Fields
        public bool shouldShowProcessingFinishedUc = false;

        private ulong _id;
        private string _name;
        private string _associatedProcess;
        private string _backupPath;
        private bool _isOnNetworkDrive;
        private bool _isOnRemovableDrive;
        private int _failCount;
        private string _naiveExt;
        private string _strongExt;
        private string _magicExt;
        private ushort? _signatureId;
        private InspectionSite _inspectedOn;
        private int _timeUploaded;
        private FileAttributes _attributes;
        private DateTime _uploadTime;
        private ProcessInformation _creatingProcess;
        private FileNotificationReason _notificationReason;
        [DataMember]
        public bool FileFromNonLocal = false;
        [DataMember]
        public KernelFileMapping KernelMapping = null;
        public Stream UnmanagedFileStream = null;
        #endregion

        [DataMember]
        public string CopiedFileDevicePath = null;
        [DataMember]
        public volatile bool FileUpdated;

        private static readonly Random _idRandom = new Random();

        /// <summary>
        ///     Constructor
        /// </summary>
        public FileInfo()
        {
            // Id is a random 64-bit value over the full ulong range, drawn from one Random shared
            // by all instances: fresh ones seeded in the same tick would give the same Id.
            lock (_idRandom)
                Id = Utilities.RandomUInt64(0x0, 0xFFFFFFFFFFFFFFFF, _idRandom);
            FileUpdated = false;
        }

        #region Properties
        [DataMember]
        public ulong Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// New files start as NotProcessed until a processor updates them.
        /// </summary>
        [DataMember]
        public FileStatusEnum FileStatus = FileStatusEnum.NotProcessed;

        public volatile bool IsBackupDone = false;


        /// <summary>
        /// UInt32.MaxValue marks an index that has not been assigned.
        /// </summary>
        [DataMember]
        public uint CpepmonDbIndex = UInt32.MaxValue;
        /// <summary>
        ///     Original name of file
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        ///     Path of file
        /// </summary>
        [DataMember]
        public string Path
        {
            get { return _path; }
            // Setting Path does not update DevicePath, so the two can disagree after this setter
            // runs.
            set {
                _path = value;
            }
        }

        [DataMember]
        public string DevicePath
        {
            get { return _devicePath; }
            // Setting DevicePath also overwrites Path with the converted form, so assign Path
            // after DevicePath if both are set, or the Path value is lost.
            set {
                _devicePath = value;
                _path = Utilities.GlorifyCpepmonPath(value);
            }
        }

        [DataMember]
        public ProcessInformation CreatingProcess
        {
            get { return _creatingProcess; }
            set { _creatingProcess = value; }
        }

        /// <summary>
        ///     Name of process associated with file
        /// </summary>
        [DataMember]
        public string AssociatedProcess
        {
            get { return _associatedProcess; }
            set { _associatedProcess = value; }
        }

        /// <summary>
        ///     Path of backup file
        /// </summary>
        [DataMember]
        public string BackupPath
        {
            get { return _backupPath; }
            set { _backupPath = value; }
        }

        /// <summary>
        ///     On network drive?
        /// </summary>
        [DataMember]
        public bool IsOnNetworkDrive
        {
            get { return _isOnNetworkDrive; }
            set { _isOnNetworkDrive = value; }
        }

        /// <summary>
        ///     On removable drive?
        /// </summary>
        [DataMember]
        public bool IsOnRemovableDrive
        {
            get { return _isOnRemovableDrive; }
            set { _isOnRemovableDrive = value; }
        }

        /// <summary>
        ///     Number of times tried to upload
        /// </summary>
        [DataMember]
        public int FailCount
        {
            get { return _failCount; }
            set { _failCount = value; }
        }

        /// <summary>
        ///     Naive extension
        /// </summary>
        /// <remarks>
        ///     Based on file extension
        /// </remarks>
        [DataMember]
        public string NaiveExt
        {
            get { return _naiveExt; }
            set { _naiveExt = value; }
        }

        /// <summary>
        ///     Strong extension
        /// </summary>
        /// <remarks>
        ///     Based on magic file comparison
        /// </remarks>
        [DataMember]
        public string StrongExt
        {
            get { return _strongExt; }
            set { _strongExt = value; }
        }

        /// <summary>
        ///     Magic file extension
        /// </summary>
        /// <remarks>
        ///     Will be the same as strong extension in strong file type policy
        /// </remarks>
        [DataMember]
        public string MagicExt
        {
            get { return _magicExt; }
            set { _magicExt = value; }
        }

        /// <summary>
        ///     Signature DB id of the file
        /// </summary>
        [DataMember]
        public ushort? SignatureId
        {
            get { return _signatureId; }
            set { _signatureId = value; }
        }

        /// <summary>
        ///     Where is or was the file inspected
        /// </summary>
        [DataMember]
        public InspectionSite InspectedOn
        {
            get { return _inspectedOn; }
            set { _inspectedOn = value; }
        }

        /// <summary>
        ///     Number of times file was uploaded
        /// </summary>
        [DataMember]
        public int TimesUploaded
        {
            get { return _timeUploaded; }
            set { _timeUploaded = value; }
        }

        /// <summary>
        ///     File attributes bitflags
        /// </summary>
        /// <remarks>
        ///     See System.IO.FileAttributes
        /// </remarks>
        [DataMember]
        public FileAttributes Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }

        /// <summary>
        ///     Upload time
        /// </summary>
        public DateTime UploadTime
        {
            // UploadTime has no DataMember, so it is not part of the serialized contract.
            get { return _uploadTime; }
            set { _uploadTime = value; }
        }

        /// <summary>
        ///     The reason to notify on this file.
        /// </summary>
        /// <remarks>
        ///     Since some files may get to processing from multiple reasons, this is a flags variable.
        /// </remarks>
        [DataMember]
        public FileNotificationReason NotificationReason
        {
            get { return _notificationReason; }
            set { _notificationReason = value; }
        }

        public virtual string GetFileType
        {
            get {
                // An empty StrongExt falls back to NaiveExt; the result is null when both are
                // unset.
                return string.IsNullOrEmpty(StrongExt) ? NaiveExt :
                    StrongExt;
            }
        }
        /// <summary>
        /// The base type has no protection name; subtypes override this.
        /// </summary>
        public virtual string GetProtectionName
        {
            get {
                return String.Empty;
            }
        }
        #endregion

        [DataContract]
        public enum EnforcementActionEnum
        {
            Ignore,
            Backup,
            Delete,
            Quarantine,
            Prevented,
            NotTreated,
            Detected,
            HandledByExtension,
            // The service's (012) and the extension connector's (004) names: the action asked
            // for (block is quarantine, detect is detected), and what was done.
            Sanitize,
            Terminate,
            Error,
            NotApplicable,
            AllowWithPolicyMngOverride,
            Prevent = Quarantine,
            BlockFile = Quarantine,
            Detect = Detected,
            DetectFile = Detected,
            Ignored = Ignore,
            Deleted = Delete,
            BackedUp = Backup,
            Quarantined = Quarantine
        }

        [DataContract]
        public enum FileStatusEnum
        {
            NotProcessed,
            BeingProcessed,
            Postponed,
            FailedToRead,
            FailedToEmulate,
            OtherFailure,
            Processed,
            Browser,
            Skipped
        };

        /// <summary>
        /// Flags enum: values combine, e.g. NetActivity | LocalCopy = 0x0021, so test bits rather
        /// than comparing for equality.
        /// </summary>
        [Flags]
        [DataContract]
        public enum FileNotificationReason : uint
        {
            None = 0x0000,
            NetActivity = 0x0001,
            ProcessAccessNonLocalFile = 0x0002,
            ProcessAccessedArchive = 0x0004,
            ForeignProcess = 0x0008,
            FileWasAppended = 0x0010,
            LocalCopy = 0x0020,
            AssociatedProcessCreateNonLocalFile = 0x0040,
            // A copy of another local file (the driver's value is not known here; chosen free).
            FileCopy = 0x0080,
            /// <summary>
            /// Set apart from the low bits, so adding members between 0x0040 and 0x8000 keeps
            /// existing values unchanged.
            /// </summary>
            FileFromBenignZip = 0x8000
        }

        /// <summary>
        /// Two files with a Sha1 on both sides compare by the base class; otherwise they compare
        /// only by the hash codes of their paths.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is FileInfo))
                return false;
            else if (Sha1 != null && (other as FileInfo).Sha1 != null)
                return base.Equals(other);
            // Throws if either Path is null. Distinct paths with equal string hashes also compare
            // as equal here.
            return Path.GetHashCode() == (other as FileInfo).Path.GetHashCode();
        }

        /// <summary>
        /// Hashes by Path even when Equals compared by Sha1, so two objects equal by Sha1 but at
        /// different paths can get different hash codes in a hash set or dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            return Path.GetHashCode();
        }
    }
}
