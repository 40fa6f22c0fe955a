using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EPNetDAF;
using EPNetUtils.Helper;
using InfrastructureTests;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.TEAntexConnector;
using WeldeVel.ThreatEmulation.TEAntexConnector.AppScanner;
using WeldeVel.ThreatEmulation.TEAntexConnector.VbscriptProtection;
using static WeldeVel.ThreatEmulation.Infrastructure.Globals.Enumerations;
using static WeldeVel.ThreatEmulation.Infrastructure.Configuration.SettingsProvider;

namespace TEAntexConnectorTests
{
    using File = System.IO.File;

    [TestClass]
    public class AntexTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        // What the engine stand-in was last given, and the file where it takes its triggers.
        private static readonly string EnginePolicy = Path.Combine(Bin, "antex_policy.xml");
        private static readonly string EngineTriggers = Path.Combine(Bin, "antex_triggers");

        private static string Image(string path)
        {
            return "<image path=\"" + path + "\"><protection id=\"1\" enabled=\"true\" mode=\"all\" /><protection id=\"2\" enabled=\"true\" mode=\"all\" /></image>";
        }

        private static string FilePolicy(string exe)
        {
            return "<antiExploit enabled=\"true\"><protectionGroup name=\"apps\" action=\"kill\">" + Image(@"C:\Windows\" + exe) + "</protectionGroup></antiExploit>";
        }

        private static void ApplyServerAntiExploit(string images)
        {
            string xml = TestEnvironment.TePolicyXml("").Replace("</TEPolicy>", "<antiExploit enabled=\"true\" action=\"kill\">" + images + "</antiExploit></TEPolicy>");
            Assert.AreEqual(PolicyUpdateResultEnum.Applied, SettingsProvider.Instance.ApplyPolicy(new PolicyContainer(xml, ePAC.GUIDB, ePolicyType.TE_POLICY)));
        }

        private static string WaitForEnginePolicy(string text, int seconds)
        {
            var clock = Stopwatch.StartNew();
            string policy = null;
            while (clock.Elapsed.TotalSeconds < seconds && (policy == null || !policy.Contains(text)))
            {
                System.Threading.Thread.Sleep(100);
                policy = File.Exists(EnginePolicy) ? File.ReadAllText(EnginePolicy) : null;
            }
            StringAssert.Contains(policy, text);
            return policy;
        }

        [TestCleanup]
        public void RestoreDefaults()
        {
            SettingsProvider.Instance.ApplyDefaultTEPolicy();
        }

        [TestMethod]
        public void PolicyFromTheLocalFileAndFromTheServerReachesTheEngine()
        {
            string local = Path.Combine(Utilities.AntexFolder, "AntexPolicy.xml");
            Directory.CreateDirectory(Utilities.AntexFolder);
            File.WriteAllText(local, FilePolicy("notepad.exe"));
            TEAntexConnector connector = TEAntexConnector.Instance;

            connector.Initialize();
            connector.PushPolicy();
            StringAssert.Contains(WaitForEnginePolicy("notepad.exe", 1), "<protectionGroup");

            // The file is watched: a changed policy is pushed again (after the connector's 5 s pause).
            File.WriteAllText(local, FilePolicy("wordpad.exe"));
            WaitForEnginePolicy("wordpad.exe", 20);

            // A server policy replaces the local file; every image gets protection 4.
            ApplyServerAntiExploit(Image(@"C:\Program Files\Office\WINWORD.EXE"));
            Assert.IsTrue(connector.PushPolicy());
            StringAssert.Contains(WaitForEnginePolicy("WINWORD.EXE", 1), "id=\"4\"");
            Assert.IsFalse(File.Exists(local));
        }

        [TestMethod]
        public void IncidentFromTheEngineRaisesAntexTrigger()
        {
            ApplyServerAntiExploit(Image(@"C:\Program Files\Office\WINWORD.EXE"));
            var raised = new BlockingCollection<DetectionNotificationEventArgs>();
            EventHandler<DetectionNotificationEventArgs> handler = (sender, e) => raised.Add(e);
            TEAntexConnector connector = TEAntexConnector.Instance;
            connector.AntexTrigger += handler;
            try
            {
                connector.Initialize();
                connector.PushPolicy();
                Process me = Process.GetCurrentProcess();
                // The first incident names no live process: it has no path and is dropped.
                File.WriteAllText(EngineTriggers, "4 999999999 gone\n11 " + me.Id + " stack pivot in winword\n");

                DetectionNotificationEventArgs incident;
                Assert.IsTrue(raised.TryTake(out incident, 10000));
                Assert.AreEqual(AntexAttackType.ANTEX_AK_STACK_PIVOT, incident.Detection);
                Assert.AreEqual((uint)me.Id, incident.ProcessId);
                Assert.AreEqual("stack pivot in winword", incident.Details);
                Assert.AreEqual(AntexResponseType.ANTEX_RESP_PREVENT, incident.Response);
                Assert.IsTrue(File.Exists(incident.ProcessPath));
                Assert.IsTrue(Math.Abs((me.StartTime.ToUniversalTime() - DateTime.FromFileTimeUtc((long)incident.ProcessCreationTime)).TotalSeconds) < 2);
                Assert.IsFalse(raised.TryTake(out incident, 500));
            }
            finally
            {
                connector.AntexTrigger -= handler;
            }
        }

        [TestMethod]
        public void ProtectionsOfInstalledSecurityProductsAndAddinsAreRemoved()
        {
            string excludeInfo = Path.Combine(Bin, "ExcludeInfo.xml");
            File.WriteAllText(excludeInfo, "<thirdPartyignoreList>" +
                "<addins><addin><name>^bar addin</name><ignoredProtections>ei</ignoredProtections><apps><app><name>excel.exe</name></app></apps></addin></addins>" +
                "<securityvendors><securityvendor><name>^foo antivirus</name><publisher>^foo security</publisher><ignoredProtections>rop</ignoredProtections>" +
                "<apps><app><name>winword.exe</name></app></apps></securityvendor></securityvendors></thirdPartyignoreList>");
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FooAV"))
            {
                app.SetValue("DisplayName", "Foo Antivirus 12");
                app.SetValue("Publisher", "Foo Security Ltd.");
            }
            using (RegistryKey addin = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Office\excel\Addins\Bar.Connect"))
            {
                addin.SetValue("FriendlyName", "Bar Addin");
                addin.SetValue("LoadBehavior", 3);
            }
            try
            {
                var scanner = new AppScannerManager();
                Assert.IsTrue(scanner.isStrarted);
                scanner.SetExcludedApps();

                var server = XMLHelper.XMLDeserializeObject<AntiExploit>("<antiExploit enabled=\"true\">" + Image(@"C:\Office\WINWORD.EXE") + Image("excel.exe") + Image("notepad.exe") + "</antiExploit>");
                var fromServer = XMLHelper.XMLDeserializeObject<AntiExploit>(scanner.GetExludedPolicyAccordingToServer(server));
                CollectionAssert.AreEqual(new[] { "2" }, fromServer.Image[0].Protection.Select(p => p.Id).ToArray());
                CollectionAssert.AreEqual(new[] { "1" }, fromServer.Image[1].Protection.Select(p => p.Id).ToArray());
                CollectionAssert.AreEqual(new[] { "1", "2" }, fromServer.Image[2].Protection.Select(p => p.Id).ToArray());

                // The local policy's groups are split by image, each with its own protections.
                var local = XMLHelper.XMLDeserializeObject<AntiExploitFromFile>("<antiExploit enabled=\"true\"><protectionGroup name=\"office\">" +
                    "<image path=\"winword.exe\" /><image path=\"notepad.exe\" /><protection id=\"1\" enabled=\"true\" /><protection id=\"2\" enabled=\"true\" /></protectionGroup></antiExploit>");
                var fromFile = XMLHelper.XMLDeserializeObject<AntiExploitFromFile>(scanner.GetExludedPolicyAccordingToFile(local));
                Assert.AreEqual("winword.exe", fromFile.ProtectionGroup[0].Image.Single().Path);
                CollectionAssert.AreEqual(new[] { "2" }, fromFile.ProtectionGroup[0].Protection.Select(p => p.Id).ToArray());
                CollectionAssert.AreEqual(new[] { "1", "2" }, fromFile.ProtectionGroup[1].Protection.Select(p => p.Id).ToArray());
            }
            finally
            {
                File.Delete(excludeInfo);
            }
        }

        [TestMethod]
        public void VbscriptProtectionIsAddedToTheBrowserInTheTePolicy()
        {
            string hooks = Path.Combine(Bin, "VbscriptProtection.xml");
            File.WriteAllText(hooks, "<protection id=\"3\" enabled=\"true\"><hook name=\"vbscript\" path=\"vbscript.dll\" enabled=\"true\" /></protection>");
            try
            {
                string policy = new VbscriptProtectionManager().AddProtectionToTEPolicy(
                    "<antiExploit enabled=\"true\">" + Image(@"C:\Program Files\Internet Explorer\IEXPLORE.EXE") + Image("winword.exe") + "</antiExploit>");

                var result = XMLHelper.XMLDeserializeObject<AntiExploit>(policy);
                Protection added = result.Image[0].Protection.Single(p => p.Id == "3");
                Assert.IsTrue(added.Enabled);
                Assert.AreEqual("vbscript.dll", added.Hooks.Single().Path);
                Assert.IsFalse(result.Image[1].Protection.Any(p => p.Id == "3"));
            }
            finally
            {
                File.Delete(hooks);
            }
        }
    }
}
