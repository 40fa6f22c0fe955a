/*
 * Builds the main Threat Emulation event record, extending the file log base with report, browsing
 * context, timing, verdict and tracking fields numbered 15 to 24. Each property is a plain
 * read/write wrapper over a private field, and nothing is validated or derived here. Callers fill
 * what they know and then call SendDataToLogServer. Fields left unset still hold their positions
 * in the sent value sequence.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    /// <summary>
    /// Internal, unlike the other event records, so only code in this assembly can build it.
    /// </summary>
    internal class TEEventLog : TESvc.DAF.TPFilesLogBase
    {
        private string _teReportGuid;
        private string _resource;
        private string _browser;
        private string _detectedOn;
        private string _analyzedOn;
        private string _verdict;
        private string _additionalInfo;
        private uint _logID;
        private string _eventFlags;
        private string _incidentGuid;

        /// <summary>
        /// Product, event id 902105 and event name are fixed; severity and description come from
        /// the caller and go into the header unchanged.
        /// </summary>
        public TEEventLog(LogConvertorSeverity severity, string desctiption)
            : base("Threat Emulation", 902105, "TE Event", desctiption, severity)
        {
        }

        [EventLog(15)]
        public string TEReportGUID
        {
            get
            {
                return _teReportGuid;
            }

            set
            {
                _teReportGuid = value;
            }
        }

        [EventLog(16)]
        public string Resource
        {
            get
            {
                return _resource;
            }

            set
            {
                _resource = value;
            }
        }

        [EventLog(17)]
        public string Browser
        {
            get
            {
                return _browser;
            }

            set
            {
                _browser = value;
            }
        }

        /// <summary>
        /// DetectedOn and AnalyzedOn are free strings; no format is imposed here.
        /// </summary>
        [EventLog(18)]
        public string DetectedOn
        {
            get
            {
                return _detectedOn;
            }

            set
            {
                _detectedOn = value;
            }
        }

        [EventLog(19)]
        public string AnalyzedOn
        {
            get
            {
                return _analyzedOn;
            }

            set
            {
                _analyzedOn = value;
            }
        }

        [EventLog(20)]
        public string Verdict
        {
            get
            {
                return _verdict;
            }

            set
            {
                _verdict = value;
            }
        }

        [EventLog(21)]
        public string AdditionalInfo
        {
            get
            {
                return _additionalInfo;
            }

            set
            {
                _additionalInfo = value;
            }
        }

        /// <summary>
        /// The only numeric field in this class; when unset it is 0 rather than null.
        /// </summary>
        [EventLog(22)]
        public uint LogID
        {
            get
            {
                return _logID;
            }

            set
            {
                _logID = value;
            }
        }

        [EventLog(23)]
        public string EventFlags
        {
            get
            {
                return _eventFlags;
            }

            set
            {
                _eventFlags = value;
            }
        }

        /// <summary>
        /// Order 24 is the highest, so IncidentGUID ends the value list after EventFlags.
        /// </summary>
        [EventLog(24)]
        public string IncidentGUID
        {
            get
            {
                return _incidentGuid;
            }

            set
            {
                _incidentGuid = value;
            }
        }
    }
}
