/*
 * Builds a low-severity Threat Emulation info record directly on EventLogBase, so it carries only
 * its own five fields: the policy name, install value and version read from settings, a reason,
 * and additional info.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    public class InfoEventLog : EventLogBase
    {
        public InfoEventLog(string reason, string desctiption) : base("Threat Emulation", 902106, "TE Info Event", desctiption, LogConvertorSeverity.LCS_LOW)
        {
            PolicyName = Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.PolicyName;
            PolicyVersion = Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.PolicyVersion;
            PolicyDate = System.Int64.Parse(Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.InstalledOn) / 1000;
            Reason = reason;
            // Starts as an empty string rather than null; callers may overwrite it before sending.
            AdditionalInfo = "";
        }

        [EventLog(1)]
        public string PolicyName { get; set; }

        [EventLog(2)]
        public long PolicyDate { get; set; }

        [EventLog(3)]
        public int PolicyVersion { get; set; }

        [EventLog(4)]
        public string Reason { get; set; }

        [EventLog(5)]
        public string AdditionalInfo { get; set; }   

    }
}
