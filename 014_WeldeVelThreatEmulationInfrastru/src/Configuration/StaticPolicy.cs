/*
 * Binds the StaticPolicy XML root, whose elements carry no namespace, to one object of logging,
 * database, file-path, interval and upload-limit settings, and declares the
 * BrowserExtensionPolicyAttribute marker that the policy v1 classes use. Most properties simply
 * wrap a private field, and value types are nullable so a missing element stays null instead of
 * becoming false or 0. LogThreshold is the exception: it is a non-nullable LogLevel. CloudSecret
 * has no field at all and reads and writes the License of the process-wide
 * SettingsProvider.Instance.licenseHolder, so serializing or deserializing this class touches that
 * shared object.
 */
using System.Xml.Serialization;
using EPNetUtils.Core;
using System.ComponentModel;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// class that manages default policy
    /// </summary>
    [XmlRoot(ElementName = "StaticPolicy")]
    public class StaticPolicy : Setting
    {
        /// <summary>
        /// Each field keeps the value of one XML element; null means the element was absent from
        /// the policy.
        /// </summary>
        private bool? _logEnabled;
        private bool? _tepsmonLogEnabled;
        private string _logFileName;
        /// <summary>
        /// Not nullable, so an absent logThreshold element leaves the default LogLevel value, and
        /// an element naming no LogLevel member makes deserialization throw.
        /// </summary>
        private LogLevel _logTreashold;
        private string _dataDir;

        private bool? _startForensicsAnalysis;
        private int? _tryTriggerAnalysisCount;

        private int? _triggerWaitIncreaseBy;

        private string _dbFileName;
        private string _dbSqlScript;
        private string _dbPassword;
        private int? _dbVersion;
        private int? _dbSizeLimit;

        private string _signaturesFile;
        private string _complexExclusionFile;

        private string _processExclusionFile;
        private string _pdfReportGenInfra;
        private bool? _useImageIncrimination;

        private string _reportDir;
        private int? _backupDirSizeLimit;
        private string _backupDir;

        private int? _gcTriggerInterval;
        private int? _netFailUiWarningInterval;
        private int? _teCloudQueryInterval;
        private int? _dispatcherQuant;

        private int? _zeroSizedFileChecks;
        private int? _zeroSizedFileInterval;
        private int? _reuploadForReportTimes;
        private bool? _useUploadScheduler;
        private int? _uploadLimitPerDay;
        private int? _uploadLimitPerDayPerType;
        private int? _concurrentFilesProcessed;
        private int? _uploadInterval;
        private bool? _startDAF;
        private int? _maxFileReCheckCount;
        private int? _maliciousVerdictTtl;
        private bool? _sendExtensionBenignLog;

        /// <summary>
        /// true - save logs to file
        /// false - don't save
        /// </summary>
        [XmlElement(ElementName = "logEnabled")]
        public bool? LogEnabled
        {
            // Null means the policy did not specify it, which readers can tell apart from an
            // explicit false.
            get { return this._logEnabled; }
            set { this._logEnabled = value; }
        }

        [XmlElement(ElementName = "tepsmonLogEnabled")]
        public bool? TepsmonLogEnabled
        {
            // An independent flag; nothing in this class links it to LogEnabled.
            get { return this._tepsmonLogEnabled; }
            set { this._tepsmonLogEnabled = value; }
        }

        /// <summary>
        /// logfile name
        /// </summary>
        [XmlElement(ElementName = "logFileName")]
        [EnvironmentVariables]
        public string LogFileName
        {
            // The getter returns the stored text unchanged; this class does no processing tied to
            // the EnvironmentVariables marker.
            get { return this._logFileName; }
            set { this._logFileName = value; }
        }

        /// <summary>
        /// logging threashold
        /// </summary>
        [XmlElement(ElementName = "logThreshold")]
        public LogLevel LogThreshold
        {
            get { return this._logTreashold; }
            set { this._logTreashold = value; }
        }

        /// <summary>
        /// data location dir
        /// </summary>
        [XmlElement(ElementName = "dataDir")]
        [EnvironmentVariables]
        public string DataDir
        {
            // Marked with EnvironmentVariables, like the other path-like strings here:
            // LogFileName, DbFileName, DbSqlScript, the three rule files, PdfReportGenInfra,
            // ReportDir and BackupDir.
            get { return this._dataDir; }
            set { this._dataDir = value; }
        }

        [XmlElement(ElementName = "startForensicsAnalysis")]
        public bool? StartForensicsAnalysis
        {
            get { return this._startForensicsAnalysis; }
            set { this._startForensicsAnalysis = value; }
        }

        [XmlElement(ElementName = "tryTriggerAnalysisCount")]
        public int? TryTriggerAnalysisCount
        {
            // Any int is accepted, including zero or negative values; the class has no range
            // check.
            get { return this._tryTriggerAnalysisCount; }

            set { this._tryTriggerAnalysisCount = value; }
        }

        [XmlElement(ElementName = "triggerWaitIncreaseBy")]
        public int? TriggerWaitIncreaseBy
        {
            // Stored as given, with its units left to whatever reads it.
            get { return this._triggerWaitIncreaseBy; }
            set { this._triggerWaitIncreaseBy = value; }
        }

        /// <summary>
        /// db file name
        /// </summary>
        [XmlElement(ElementName = "dbFileName")]
        [EnvironmentVariables]
        public string DbFileName
        {
            get { return this._dbFileName; }
            set { this._dbFileName = value; }
        }

        /// <summary>
        /// db script file
        /// </summary>
        [XmlElement(ElementName = "dbSqlScript")]
        [EnvironmentVariables]
        public string DbSqlScript
        {
            get { return this._dbSqlScript; }
            set { this._dbSqlScript = value; }
        }

        /// <summary>
        /// database password
        /// </summary>
        [XmlElement(ElementName = "dbPassword")]
        public string DbPassword
        {
            // Held as an ordinary string, and written back out as element text whenever this
            // object is serialized.
            get { return this._dbPassword; }
            set { this._dbPassword = value; }
        }

        /// <summary>
        /// database version
        /// </summary>
        [XmlElement(ElementName = "dbVersion")]
        public int? DbVersion
        {
            // Nullable, so a policy without dbVersion gives null rather than 0.
            get { return this._dbVersion; }
            set { this._dbVersion = value; }
        }

        /// <summary>
        /// db size limit on disk
        /// </summary>
        [XmlElement(ElementName = "dbSizeLimit")]
        public int? DbSizeLimit
        {
            // XML text outside the int range makes deserialization throw instead of clamping.
            get { return this._dbSizeLimit; }
            set { this._dbSizeLimit = value; }
        }

        /// <summary>
        /// ep signature file
        /// </summary>
        [XmlElement(ElementName = "signaturesFile")]
        [EnvironmentVariables]
        public string SignaturesFile
        {
            get { return this._signaturesFile; }
            set { this._signaturesFile = value; }
        }

        /// <summary>
        /// complex exclusion file
        /// </summary>
        [XmlElement(ElementName = "complexExclusionFile")]
        [EnvironmentVariables]
        public string ComplexExclusionFile
        {
            get { return this._complexExclusionFile; }
            set { this._complexExclusionFile = value; }
        }

        /// <summary>
        /// exclusions file
        /// </summary>
        [XmlElement(ElementName = "processExclusionFile")]
        [EnvironmentVariables]
        public string ProcessExclusionFile
        {
            get { return this._processExclusionFile; }
            set { this._processExclusionFile = value; }
        }

        /// <summary>
        /// report gen location
        /// </summary>
        [XmlElement(ElementName = "pdfReportGenInfra")]
        [EnvironmentVariables]
        public string PdfReportGenInfra
        {
            get { return this._pdfReportGenInfra; }
            set { this._pdfReportGenInfra = value; }
        }

        /// <summary>
        /// use image incirmination
        /// </summary>
        [XmlElement(ElementName = "useImageIncrimination")]
        public bool? UseImageIncrimination
        {
            get { return this._useImageIncrimination; }
            set { this._useImageIncrimination = value; }
        }

        /// <summary>
        /// cloud secret, kept by the license holder
        /// </summary>
        [XmlElement(ElementName = "cloudSecret")]
        public string CloudSecret
        {
            // Has no backing field: reading it during serialization returns the shared License,
            // and deserializing a policy with cloudSecret overwrites that License for every holder
            // of the singleton. Without the element, License is left as it was. If Instance or
            // licenseHolder is null, either accessor throws NullReferenceException.
            get { return SettingsProvider.Instance.licenseHolder.License; }
            set { SettingsProvider.Instance.licenseHolder.License = value; }
        }

        /// <summary>
        /// report path
        /// </summary>
        [XmlElement(ElementName = "reportDir")]
        [EnvironmentVariables]
        public string ReportDir
        {
            get { return this._reportDir; }
            set { this._reportDir = value; }
        }

        /// <summary>
        /// backup directory size limit
        /// </summary>
        [XmlElement(ElementName = "backupDirSizeLimit")]
        public int? BackupDirSizeLimit
        {
            // Accepts any int; nothing here checks it against the actual size of BackupDir.
            get { return this._backupDirSizeLimit; }
            set { this._backupDirSizeLimit = value; }
        }

        /// <summary>
        /// backup directory
        /// </summary>
        [XmlElement(ElementName = "backupDir")]
        [EnvironmentVariables]
        public string BackupDir
        {
            get { return this._backupDir; }
            set { this._backupDir = value; }
        }

        /// <summary>
        /// GC trigger interval
        /// </summary>
        [XmlElement(ElementName = "gcTriggerInterval")]
        public int? GcTriggerInterval
        {
            // Intervals here are raw nullable ints, with no unit conversion and no minimum.
            get { return this._gcTriggerInterval; }
            set { this._gcTriggerInterval = value; }
        }

        /// <summary>
        /// inteval after which event of network faiure is raised
        /// </summary>
        [XmlElement(ElementName = "netFailUiWarningInterval")]
        public int? NetFailUiWarningInterval
        {
            get { return this._netFailUiWarningInterval; }
            set { this._netFailUiWarningInterval = value; }
        }


        /// <summary>
        /// get cloud check inteval
        /// </summary>
        [XmlElement(ElementName = "teCloudQueryInterval")]
        public int? TeCloudQueryInterval
        {
            // A zero or negative value passes through unchanged; only the code reading this value
            // decides what it means.
            get { return this._teCloudQueryInterval; }
            set { this._teCloudQueryInterval = value; }
        }

        /// <summary>
        /// disaptcher quant
        /// </summary>
        [XmlElement(ElementName = "dispatcherQuant")]
        public int? DispatcherQuant
        {
            get { return this._dispatcherQuant; }
            set { this._dispatcherQuant = value; }
        }

        /// <summary>
        /// read zero sized file attempts
        /// </summary>
        [XmlElement(ElementName = "zeroSizedFileChecks")]
        public int? ZeroSizedFileChecks
        {
            // Stored independently of ZeroSizedFileInterval; the class does not require both to be
            // set together.
            get { return this._zeroSizedFileChecks; }
            set { this._zeroSizedFileChecks = value; }
        }

        /// <summary>
        /// Gets or sets zero sized file interval
        /// </summary>
        [XmlElement(ElementName = "zeroSizedFileInterval")]
        public int? ZeroSizedFileInterval
        {
            get { return this._zeroSizedFileInterval; }
            set { this._zeroSizedFileInterval = value; }
        }

        /// <summary>
        /// Gets or sets reuploadForReportTime times
        /// </summary>
        [XmlElement(ElementName = "reuploadForReportTimes")]
        public int? ReuploadForReportTimes
        {
            get { return this._reuploadForReportTimes; }
            set { this._reuploadForReportTimes = value; }
        }

        /// <summary>
        /// start upload scheduler
        /// </summary>
        [XmlElement(ElementName = "useUploadScheduler")]
        public bool? UseUploadScheduler
        {
            // Nothing here makes UploadInterval or the per-day limits depend on this flag.
            get { return this._useUploadScheduler; }
            set { this._useUploadScheduler = value; }
        }

        /// <summary>
        /// upload limit per day
        /// </summary>
        [XmlElement(ElementName = "uploadLimitPerDay")]
        public int? UploadLimitPerDay
        {
            // This limit and UploadLimitPerDayPerType are separate values; the class does not
            // require the per-type limit to stay at or below the daily one.
            get { return this._uploadLimitPerDay; }
            set { this._uploadLimitPerDay = value; }
        }

        /// <summary>
        /// upload limit per day per type
        /// </summary>
        [XmlElement(ElementName = "uploadLimitPerDayPerType")]
        public int? UploadLimitPerDayPerType
        {
            get { return this._uploadLimitPerDayPerType; }
            set { this._uploadLimitPerDayPerType = value; }
        }

        /// <summary>
        /// concurrent files processed.
        /// </summary>
        [XmlElement(ElementName = "concurrentFilesProcessed")]
        public int? ConcurrentFilesProcessed
        {
            // Zero or negative values are accepted as stored.
            get { return this._concurrentFilesProcessed; }
            set { this._concurrentFilesProcessed = value; }
        }

        /// <summary>
        /// upload scheduler interval
        /// </summary>
        [XmlElement(ElementName = "uploadInterval")]
        public int? UploadInterval
        {
            get { return this._uploadInterval; }
            set { this._uploadInterval = value; }
        }

        //Gets or sets whether to start DAF
        [XmlElement(ElementName = "startDAF")]
        public bool? StartDAF
        {
            // Null when startDAF is absent, as with the other flags.
            get { return this._startDAF; }
            set { this._startDAF = value; }
        }


        [XmlElement(ElementName = "maxFileReCheckCount")]
        public int? MaxFileReCheckCount
        {
            // Stored as given, with no range check.
            get { return this._maxFileReCheckCount; }
            set { this._maxFileReCheckCount = value; }
        }


        [XmlElement(ElementName = "maliciousVerdictTtl")]
        public int? MaliciousVerdictTtl
        {
            // The time unit is not fixed by this class; the value is kept exactly as parsed.
            get { return this._maliciousVerdictTtl; }
            set { this._maliciousVerdictTtl = value; }
        }

        /// <summary>
        /// Gets or sets SendExtensionBenigntLog
        /// </summary>
        [XmlElement(ElementName = "sendExtensionBenignLog")]
        public bool? SendExtensionBenignLog
        {
            // Null when sendExtensionBenignLog is absent, which readers can tell apart from false.
            get { return this._sendExtensionBenignLog; }
            set { this._sendExtensionBenignLog = value; }
        }


    }

    /// <summary>
    /// Applied as [BrowserExtensionPolicy(Key = ...)], since C# lets the Attribute suffix be
    /// dropped. The class declares no members of its own, so the settable Key used in those named
    /// arguments must come from StringAttribute.
    /// </summary>
    public class BrowserExtensionPolicyAttribute : EPNetUtils.Attribute.StringAttribute
    {
        /// <summary>
        /// Only this parameterless constructor exists, so the key cannot be passed positionally and
        /// must be set by name.
        /// </summary>
        public BrowserExtensionPolicyAttribute()
        {
        }
    }
}
