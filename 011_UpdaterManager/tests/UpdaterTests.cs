using System;
using System.IO;
using System.Linq;
using System.Threading;
using EPNetDAF;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Telemetry;
using UpdaterManager;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace UpdaterManagerTests
{
    using File = System.IO.File;

    [TestClass]
    public class UpdaterTests
    {
        private static string _root;

        [ClassInitialize]
        public static void Init(TestContext context)
        {
            _root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_root, "registry"));
            SettingsProvider.Instance.ApplyDefaultPolicy(applyTE: false);
        }

        [ClassCleanup]
        public static void Cleanup()
        {
            Directory.Delete(_root, true);
        }

        [TestInitialize]
        public void ApplyPolicies()
        {
            Apply(ePolicyType.EFR_POLICY, "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"efr\" policyVersion=\"2\" />" +
                "<log /><ThreatEmulation><EnforcementActions><Low>Detected</Low><Medium>Detected</Medium><High>Quarantine</High></EnforcementActions></ThreatEmulation>" +
                "<Updatability><Enabled>true</Enabled><IntervalHours>12</IntervalHours><Destination>Release_7</Destination></Updatability></EFRPolicy>");
            Apply(ePolicyType.CLIENT_SETTINGS, "<CPSettings xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"cs\" policyVersion=\"2\" /><telemetry AllowTelemetry=\"true\" /></CPSettings>");
        }

        [TestMethod]
        public void UpdaterTask_WithoutACloudKey_AsksTheAgentAndStartsNoUpdater()
        {
            // The policy holds no cloud key and the agent's licence server refuses: the licence
            // check stays in force and no updater is started.
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EPNetUpdater", "EPNetUpdater.exe");
            string log = Path.Combine(Path.GetDirectoryName(updater), "EPNetUpdater.log");
            File.Delete(log);
            Utilities.WriteSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdaterExecutePathRegValue, updater);

            var task = UpdaterTasks.CreateUpdaterTask();
            Assert.AreEqual(TimeSpan.FromHours(12), task.occursEach);
            task.Run(null);

            Thread.Sleep(500);
            Assert.IsFalse(File.Exists(log));
        }

        [TestMethod]
        public void WeeklyHeartbeatReachesTelemetry()
        {
            UpdaterTasks.CreateUpdaterPingTask().Run(null);

            string record = File.ReadAllLines(EPTelemetry.LogFile).Last();
            StringAssert.Contains(record, "TelemetryInformation.UpdaterWeeklyHeartBeat");
            StringAssert.Contains(record, "\"strField6\":\"_release_7\"");
            StringAssert.Contains(record, "\"strField10\":\"FDT\"");
            StringAssert.Contains(record, "\"intField2\":12");
        }

        [TestMethod]
        public void MonthlyUpdateMapsTheDestinationTag()
        {
            Utilities.WriteSoftwareRegistryKeyValue(Constants.TPCommonRegKey, Constants.MonthlyUpdate, "1");
            Utilities.WriteSoftwareRegistryKeyValue(Utilities.EPRegKey, "Version", Constants.FermiumHF1Version);
            Utilities.WriteSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdateVersion, "3");

            MonthlyUpdateManager.Initialize();

            Assert.AreEqual("Monthly_Release_v3", SettingsProvider.Instance.Updatability.Destination);
            Assert.AreEqual("Monthly_v1", MonthlyUpdateManager.GetMonthlyUpdateUpdaterTag("Beta", Constants.FermiumHF1Version, null));
            Assert.AreEqual("Release_7", MonthlyUpdateManager.GetMonthlyUpdateUpdaterTag("Release_7", "80.70.0300", "3"));
        }

        [TestMethod]
        public void UpdatabilityWithoutIntervalOrDestination_RunsEverySixHoursUnderTheDefaultMonthlyTag()
        {
            Apply(ePolicyType.EFR_POLICY, "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"efr\" policyVersion=\"2\" />" +
                "<log /><ThreatEmulation><EnforcementActions><Low>Detected</Low><Medium>Detected</Medium><High>Quarantine</High></EnforcementActions></ThreatEmulation>" +
                "<Updatability><Enabled>true</Enabled></Updatability></EFRPolicy>");
            Utilities.WriteSoftwareRegistryKeyValue(Constants.TPCommonRegKey, Constants.MonthlyUpdate, "1");
            Utilities.WriteSoftwareRegistryKeyValue(Utilities.EPRegKey, "Version", Constants.FermiumHF1Version);
            Utilities.WriteSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdateVersion, "3");

            Assert.AreEqual(TimeSpan.FromHours(6), UpdaterTasks.CreateUpdaterTask().occursEach);
            UpdaterTasks.CreateUpdaterPingTask().Run(null);
            StringAssert.Contains(File.ReadAllLines(EPTelemetry.LogFile).Last(), "\"intField2\":6");
            MonthlyUpdateManager.Initialize();
            Assert.AreEqual("Monthly_v3", SettingsProvider.Instance.Updatability.Destination);
        }

        private static void Apply(ePolicyType type, string xml)
        {
            var pc = new PolicyContainer(xml, ePAC.GUIDB, type);
            Assert.AreEqual(SettingsProvider.PolicyUpdateResultEnum.Applied, SettingsProvider.Instance.ApplyPolicy(pc));
        }
    }
}
