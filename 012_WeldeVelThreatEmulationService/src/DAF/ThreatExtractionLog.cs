/*
 * Builds a Threat Extraction record on the file log base, adding resource, browser, user agent and
 * additional info as fields 15 to 18 after the inherited policy and file fields. Properties only
 * store the values callers set; the base class collects and orders them when the record is sent or
 * printed.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    public class ThreatExtractionLog : TESvc.DAF.TPFilesLogBase
    {
        private string _resource;
        private string _browser;
        private string _userAgent;
        private string _additionalInfo;

        /// <summary>
        /// Product, event id 902107 and event name are fixed; only severity and description vary
        /// per instance.
        /// </summary>
        public ThreatExtractionLog(LogConvertorSeverity severity, string desctiption) : base("Threat Extraction", 902107, "TEX Event", desctiption, severity)
        {
        }

        /// <summary>
        /// Other records use orders 15 to 18 for different fields, but ordering is only compared
        /// within one type's properties, so the reuse does not clash.
        /// </summary>
        [EventLog(15)]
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

        [EventLog(16)]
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

        [EventLog(17)]
        public string UserAgent
        {
            get
            {
                return _userAgent;
            }

            set
            {
                _userAgent = value;
            }
        }

        [EventLog(18)]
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
    }
}
