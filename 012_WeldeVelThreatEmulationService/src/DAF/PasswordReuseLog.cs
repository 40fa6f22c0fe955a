/*
 * Builds a Password Reuse record under the Zero Phishing product, adding resource, browser, user
 * agent, trusted domain and additional info at orders 9 to 13 after the eight inherited TPLogBase
 * fields.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    public class PasswordReuseLog : TPLogBase
    {
        public PasswordReuseLog(LogConvertorSeverity severity, string desctiption = "SandBlast Agent Password Reuse") : base("Zero Phishing", 902109, "Password Reuse", desctiption, severity)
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
