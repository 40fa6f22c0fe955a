using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationCommon;
using RemediationCommon.Helper;
using RemediationCommon.Telemetry;
using RemediationServiceContractLib;
using Telemetry;

namespace RemediationCommonTests
{
    [TestClass]
    public class RemediationCommonTests
    {
        private static string Policy(int version, string quarantineFolder, bool overrideList, params string[] entries)
        {
            return "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\">" +
                   "<UepmPolicyInfo policyName=\"Server\" policyVersion=\"" + version + "\" /><RemediationPolicy>" +
                   "<ExclusionPolicy><OverridePredefineExclusionList>" + (overrideList ? "true" : "false") + "</OverridePredefineExclusionList></ExclusionPolicy>" +
                   "<ExclusionList>" + string.Concat(entries) + "</ExclusionList>" +
                   "<QuarantinePolicy><QuarantineFolder>" + quarantineFolder + "</QuarantineFolder><MaxQuarantineSizeMB>5</MaxQuarantineSizeMB></QuarantinePolicy>" +
                   "</RemediationPolicy></EFRPolicy>";
        }

        private static readonly string WinDir = Path.Combine(Path.GetTempPath(), "windir");

        /// <summary>
        /// The agent's self-protection configuration, read once when the first check runs.
        /// </summary>
        [ClassInitialize]
        public static void SelfProtectionConfiguration(TestContext context)
        {
            Environment.SetEnvironmentVariable("WINDIR", WinDir);
            Directory.CreateDirectory(EPNetDAF.DAFWrapper.PolicyFolder);
            File.WriteAllText(Path.Combine(EPNetDAF.DAFWrapper.PolicyFolder, "vsconfig.xml"), "<?xml version=\"1.0\"?><vsconfig><rulegroup name=\"protourfiles\">" +
                "<ruleentry allow=\"false\"><itementry param=\"filename\" value=\"WINSYSDIR/agent.dll\" /></ruleentry></rulegroup></vsconfig>");
        }

        private static string Entry(string type, string value) => "<entry ListType=\"" + type + "\">" + value + "</entry>";

        private static string RemediationPolicyOf(string efrPolicy)
        {
            var policy = EPNetUtils.Helper.XMLHelper.XMLDeserializeObject<EFRPolicy>(efrPolicy);
            return EPNetUtils.Helper.XMLHelper.XMLSerialize(policy.RemediationPolicy, false, false);
        }

        [TestMethod]
        public void Policy_LoadsTheDefaultThenTheOneTheServerPushes()
        {
            SettingsPolicies policies = SettingsPolicyProvider.Instance.SettingsPolicies;
            Assert.AreEqual("Default", policies.EFRPolicy.UepmPolicyInfo.policyName);
            Assert.AreEqual(1024L * 1024 * 1024, policies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes);
            Assert.AreEqual(16, policies.Settings.Password.Length);
            Assert.AreEqual("/var/lib/weldevel/remediation/Working", PathProvider.WorkingFolder);

            var received = new ManualResetEventSlim();
            SettingsPolicyProvider.Instance.PolicyReceived += (s, e) => received.Set();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "policy.tmp"), Policy(7, "/srv/quarantine", false));
            File.Copy(Path.Combine(folder, "policy.tmp"), Path.Combine(folder, "eEFRServerPolicy.xml"), true);

            Assert.IsTrue(received.Wait(TimeSpan.FromSeconds(15)));
            Assert.AreEqual(7, SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion);
            Assert.AreEqual("/srv/quarantine", PathProvider.QuarantineFolder);
            Assert.AreEqual(5L * 1024 * 1024, SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes);
        }

        [TestMethod]
        public void UpdatePolicy_KeepsThePreviousPolicyWhenTheXmlIsInvalid()
        {
            string before = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.ToString();

            Assert.ThrowsException<XmlException>(() => SettingsPolicyProvider.Instance.UpdatePolicy("<EFRPolicy><UepmPolicyInfo"));
            Assert.IsFalse(SettingsPolicyProvider.Instance.UpdatePolicy(" "));

            Assert.AreEqual(before, SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.ToString());
        }

        [TestMethod]
        public void FalsePositives_FollowTheDefaultAndServerExclusionLists()
        {
            string[] noHashes = new string[0];
            ExclusionListHelper.Instance.UpdateExclusionList(RemediationPolicyOf(Policy(1, "/q", false, Entry("File", "/opt/agent/tool.exe"))), true);
            ExclusionListHelper.Instance.UpdateExclusionList(RemediationPolicyOf(Policy(2, "/q", false,
                Entry("Folder", "/srv/safe"), Entry("FileExtension", ".txt"), Entry("MD5", "ABCD"), Entry("Setting", "EnableVerboseTelemetry"))), false);

            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion("/opt/agent/tool.exe", "00", noHashes, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion("/srv/safe/sub/x.exe", "00", noHashes, false));
            Assert.IsFalse(FalsePositiveHelper.CheckFalsePositiveDeletion("/srv/safer/x.exe", "00", noHashes, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion("/tmp/README.TXT", "00", noHashes, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion("/tmp/x.exe", "abcd", noHashes, false));
            Assert.IsFalse(FalsePositiveHelper.CheckFalsePositiveDeletion("/tmp/x.exe", "ffff", new[] { "ffff", "eeee" }, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveTermination("/tmp/x.exe", System.Diagnostics.Process.GetCurrentProcess().Id, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion(Path.Combine(WinDir, "SysWOW64", "agent.dll"), "00", noHashes, false));

            ExclusionListHelper.Instance.UpdateExclusionList(RemediationPolicyOf(Policy(3, "/q", true, Entry("Folder", "/srv/safe"))), false);

            Assert.IsFalse(FalsePositiveHelper.CheckFalsePositiveDeletion("/opt/agent/tool.exe", "00", noHashes, false));
            Assert.IsTrue(FalsePositiveHelper.CheckFalsePositiveDeletion("/srv/safe/x.exe", "00", noHashes, false));
        }

        [TestMethod]
        public void Telemetry_PostsFailedRequestsAndBusyIncidents()
        {
            File.Delete(EPTelemetry.LogFile);
            TelemetryHelper.Instance.SetRequestStatusException(RequestStatus.Error, new IOException("disk"), "General Exception");
            TelemetryHelper.Instance.SetRequestInfo(new RequestInfo { RequestId = 1, Status = RequestStatus.Error }, RequestType.Quarantine);
            TelemetryHelper.Instance.Post();

            var start = DateTime.UtcNow;
            var requests = Enumerable.Range(0, 11).Select(i => new StatisticsSender.RequestInfo
            {
                IncidentId = "inc",
                FilePath = "/tmp/f" + (i % 10),
                Request = new Request { Type = RequestType.Quarantine, DateTime = start, ReceivedTime = start, CompletedTime = start.AddSeconds(i) }
            }).Concat(new[] { new StatisticsSender.RequestInfo { IncidentId = "quiet", Request = new Request() } });
            StatisticsSender.CalculateAndSend(requests);

            string[] lines = new string[0];
            for (int i = 0; i < 50 && lines.Length < 2; i++)
            {
                Thread.Sleep(100);
                lines = File.Exists(EPTelemetry.LogFile) ? File.ReadAllLines(EPTelemetry.LogFile) : lines;
            }
            Assert.AreEqual(2, lines.Length);
            string failure = lines.Single(l => l.Contains("TelemetryStability.ExceptionV2"));
            StringAssert.Contains(failure, "disk");
            string stats = lines.Single(l => l.Contains("TelemetryStatistics.IncidentStats"));
            StringAssert.Contains(stats, "\\\"DuplicateRequestCount\\\":1");
            StringAssert.Contains(stats, "\\\"SessionTime\\\":10");
        }
    }
}
