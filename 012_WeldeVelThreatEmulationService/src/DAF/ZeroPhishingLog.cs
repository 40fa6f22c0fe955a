/*
 * Builds a Phishing Event record under Zero Phishing with event id 902108, using the same layout
 * as the password reuse record: the eight TPLogBase fields, then resource, browser, user agent,
 * trusted domain and additional info.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    public class ZeroPhishingLog : TPLogBase
    {
        public ZeroPhishingLog(LogConvertorSeverity severity, string desctiption = "SandBlast Agent Zero Phishing") : base("Zero Phishing", 902108, "Phishing Event", desctiption, severity)
        {
        }

        [EventLog(9)]
        public string Resource { get; set; }

        [EventLog(10)]
        public string Browser { get; set; }

        [EventLog(11)]
        public string UserAgent { get; set; }

        [EventLog(12)]
        public string TrustedDomain { get; set; }

        [EventLog(13)]
        public string AdditionalInfo { get; set; }
    }
}
