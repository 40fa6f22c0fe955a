using System;
using System.IO;
using EPNetDAF;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using static WeldeVel.ThreatEmulation.Infrastructure.Configuration.SettingsProvider;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace InfrastructureTests
{
    using File = System.IO.File;

    [TestClass]
    public class PolicyTests
    {
        private static SettingsProvider Settings
        {
            get { return SettingsProvider.Instance; }
        }

        [TestCleanup]
        public void RestoreDefaults()
        {
            Settings.ApplyDefaultTEPolicy();
        }

        [TestMethod]
        public void DefaultPoliciesLoadFromTheAssembly()
        {
            Settings.ApplyDefaultPolicy();

            Assert.AreEqual(Path.Combine(TestEnvironment.Root, "WeldeVel/Endpoint Security/TE/Data"), Settings.StaticPolicy.DataDir);
            Assert.AreEqual(EnforcementActionEnumOf("Quarantine"), Settings.EnforcementActionsDictionary[VerdictConfidenceEnum.High]);
            Assert.AreEqual(6, Settings.Updatability.IntervalHours);
            CollectionAssert.Contains(Settings.FileMonitoringFileExtensions, "exe");
            Assert.AreEqual(SAModeEnum.Off, Settings.SAPolicy.Monitoring);
            Assert.AreEqual(OperatingModeEnum.Silent, Settings.GetCpepmonOperatingMode());
        }

        [TestMethod]
        public void PolicyFromTheManagementServerIsApplied()
        {
            Directory.CreateDirectory(DAFWrapper.PolicyFolder);
            File.WriteAllText(Path.Combine(DAFWrapper.PolicyFolder, "TE_POLICY.xml"), TestEnvironment.TePolicyXml("te_bm_status=on;sa_mode=Detect;upload_limit_per_day=7"));
            File.WriteAllText(Path.Combine(DAFWrapper.PolicyFolder, "CLIENT_SETTINGS.xml"),
                "<CPSettings xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"cs\" policyVersion=\"2\" /><telemetry AllowTelemetry=\"true\" /></CPSettings>");
            DAFBridge bridge = DAFWrapper.Instance.DAFBridge;

            foreach (ePolicyType type in new[] { ePolicyType.TE_POLICY, ePolicyType.CLIENT_SETTINGS })
            {
                var pc = new PolicyContainer(bridge.GetPolicy(type, ePAC.GUIDB), ePAC.GUIDB, type);
                Assert.AreEqual(PolicyUpdateResultEnum.Applied, Settings.ApplyPolicy(pc));
            }

            Assert.AreEqual(7, Settings.StaticPolicy.UploadLimitPerDay);
            Assert.AreEqual(SAModeEnum.Detect, Settings.SAPolicy.Monitoring);
            Assert.AreEqual(OperatingModeEnum.Block, Settings.GetCpepmonOperatingMode());
            Assert.IsTrue(Settings.AllowTelemetry);
        }

        [TestMethod]
        public void IncompletePolicyFailsAndUnknownKindIsIgnored()
        {
            var pc = new PolicyContainer("<TEPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"broken\" policyVersion=\"3\" /></TEPolicy>",
                ePAC.GUIDB, ePolicyType.TE_POLICY);
            Assert.AreEqual(PolicyUpdateResultEnum.Failed, Settings.ApplyPolicy(pc));

            pc.PolicyType = ePolicyType.eEFRServerPolicy;
            Assert.AreEqual(PolicyUpdateResultEnum.Unknown, Settings.ApplyPolicy(pc));
        }

        [TestMethod]
        public void BMRuleMatchesFileAndProcess()
        {
            BMPolicyInfo policy = WeldeVel.ThreatEmulation.Infrastructure.Misc.StringUtilities.DeserializeXmlFromString<BMPolicyInfo>(
                "<BMPolicyInfo xmlns=\"http://schema.weldevel.com/policy/v1/\"><BlockMode>Block</BlockMode>" +
                "<BMRules><RuleConditions><RuleType>ProcessPath</RuleType><RuleValue>*/trusted.exe</RuleValue></RuleConditions>" +
                "<RuleConditions><RuleType>FileType</RuleType><RuleValue>exe</RuleValue></RuleConditions><RuleAction>Ignore</RuleAction></BMRules>" +
                "<BMRules><RuleConditions><RuleType>FileSha1</RuleType><RuleValue>ABCDEF</RuleValue></RuleConditions><RuleAction>Block</RuleAction></BMRules>" +
                "</BMPolicyInfo>");
            var file = new FileInfo { Path = "/tmp/setup.exe", StrongExt = "exe", Sha1 = "abcdef" };

            Assert.AreEqual(RuleActionEnum.Ignore, policy.GetPolicyActionForFileInfo(file, new ProcessInformation { ProcessPath = "/opt/trusted.exe" }));
            // The second rule blocks, but the default policies keep the file monitor silent.
            Assert.AreEqual(RuleActionEnum.Detect, policy.GetPolicyActionForFileInfo(file, new ProcessInformation { ProcessPath = "/opt/other.exe" }));
            file.Sha1 = "123456";
            Assert.AreEqual(RuleActionEnum.Default, policy.GetPolicyActionForFileInfo(file, new ProcessInformation { ProcessPath = "/opt/other.exe" }));
        }

        private static FileInfo.EnforcementActionEnum EnforcementActionEnumOf(string name)
        {
            return (FileInfo.EnforcementActionEnum)Enum.Parse(typeof(FileInfo.EnforcementActionEnum), name);
        }
    }
}
