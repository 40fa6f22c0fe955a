using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using EPNetDAF;
using InfrastructureTests;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.ExtensionsConnector;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Protection;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.IEngine;
using static WeldeVel.ThreatEmulation.Infrastructure.Configuration.SettingsProvider;
using static WeldeVel.ThreatEmulation.Infrastructure.Globals.Enumerations;

namespace ExtensionsConnectorTests
{
    using File = System.IO.File;

    /// <summary>
    /// The engine's part, which the threat-emulation service's engine plays in the program:
    /// records what reaches it.
    /// </summary>
    internal class RecordingEngine : IEngine
    {
        public readonly BlockingCollection<object> Calls = new BlockingCollection<object>();

        public void NotifyTeEvent(MaliciousFromExtensionFileInfo mfefi, bool isDebugMode = false) { Calls.Add(mfefi); }
        public void NotifyTexEvent(ExtractedFromExtensionFileInfo efi) { Calls.Add(efi); }
        public void NotifyZeroPhishingEvent(global::File.ExtractedFromExtensionPhishingInfo efi) { Calls.Add(efi); }
        public void NotifyInfoLogEvent(string reason, string desctiption) { Calls.Add(reason + ": " + desctiption); }

        public T Next<T>()
        {
            object call;
            Assert.IsTrue(Calls.TryTake(out call, 5000), "nothing reached the engine");
            return (T)call;
        }
    }

    [TestClass]
    public class ExtensionsConnectorTests
    {
        private const string ExtensionId = "INTERNAL_EXTENSION_ID_PLACEHOLDER";
        private const string PolicyKey = @"SOFTWARE\Policies\Google\Chrome\3rdparty\extensions\" + ExtensionId + @"\policy";
        private const string LogDate = "Fri Mar 15 2019 14:03:07 GMT+0200";

        private static void ApplyTePolicy(string browserExtension, string flags = "")
        {
            string xml = TestEnvironment.TePolicyXml(flags).Replace("<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled>",
                "<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled><ChromeExtensionId>" + ExtensionId + "</ChromeExtensionId>" + browserExtension);
            Assert.AreEqual(PolicyUpdateResultEnum.Applied, SettingsProvider.Instance.ApplyPolicy(new PolicyContainer(xml, ePAC.GUIDB, ePolicyType.TE_POLICY)));
        }

        /// <summary>
        /// Posts as the extension does, to the port and with the token that the extension policy gives it.
        /// </summary>
        private static string Post(string action, string json, string token = null)
        {
            using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(PolicyKey))
            using (var client = new WebClient())
            {
                client.Headers["authorization"] = token ?? (string)policy.GetValue("authorization");
                client.Headers["action"] = action;
                return client.UploadString("http://localhost:" + policy.GetValue("port") + "/", json);
            }
        }

        [TestCleanup]
        public void RestoreDefaults()
        {
            SettingsProvider.Instance.ApplyDefaultTEPolicy();
        }

        [TestMethod]
        public void GatewayPassesAuthorizedEventsToTheEngine()
        {
            ApplyTePolicy("");
            var engine = new RecordingEngine();
            Assert.IsTrue(ExtensionsConnector.Instance.StartExtensionsConnector(engine));
            try
            {
                Assert.IsTrue(ExtensionsConnector.Instance.StartExtensionsConnector(engine)); // already running
                Assert.AreEqual("Success", Post("TEEvent", "{\"TEjson\":{\"browser\":\"chrome\",\"file_name\":\"invoice.pdf\",\"file_size\":\"1234\",\"file_type\":\"PDF\"," +
                    "\"file_sha1\":\"a9993e364706816aba3e25717850c26c9cd0d89d\",\"file_url\":\"http://example.test/invoice.pdf\",\"log_date\":\"" + LogDate + "\"," +
                    "\"te_cookie\":\"cookie\",\"te\":{\"combined_verdict\":\"benign\",\"images\":[]},\"userAgent\":\"UA\"}}"));
                var te = engine.Next<MaliciousFromExtensionFileInfo>();
                Assert.AreEqual("invoice.pdf", te.Name);
                Assert.AreEqual("pdf", te.NaiveExt);
                Assert.AreEqual(1234, te.Size);
                Assert.AreEqual(ImageInfo.ImageStatusEnum.Benign, te.ImageStatus);

                Post("TEXEvent", "{\"TEXjson\":{\"browser\":\"chrome\",\"file_name\":\"report.docx\",\"file_type\":\"DOCX\",\"log_date\":\"" + LogDate + "\"," +
                    "\"tex\":{\"method\":\"pdf\",\"output_file_name\":\"cmVwb3J0.pdf\",\"extraction_data\":{\"risk\":\"3\",\"scrub_method\":\"convert\"}}}}");
                var tex = engine.Next<ExtractedFromExtensionFileInfo>();
                Assert.AreEqual("report.pdf", tex.OutputFileName);
                Assert.AreEqual(3, tex.risk);

                Post("LogEvent", "{\"Logjson\":{\"browser\":\"chrome\",\"url\":\"http://phish.test/\",\"verdict\":\"phishing\",\"log_date\":\"" + LogDate + "\"}}");
                Assert.AreEqual("http://phish.test/", engine.Next<global::File.ExtractedFromExtensionPhishingInfo>().Url);

                ExtensionsConnector.Instance.HandleRecievedInfoLogEvent("Extension", "installed");
                Assert.AreEqual("Extension: installed", engine.Next<string>());

                Assert.AreEqual("Success", Post("Ping", "{\"Pingjson\":{\"browser\":\"chrome\",\"userAgent\":\"UA\",\"pingMessage\":\"chrome ping\"}}"));
                Assert.IsTrue(ExtensionsConnector.Instance.isChromeAlive.Last_ext_ping > DateTime.Now.AddMinutes(-1));

                var refused = Assert.ThrowsException<WebException>(() => Post("TEEvent", "{}", Guid.NewGuid().ToString()));
                Assert.AreEqual(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
                var unknown = Assert.ThrowsException<WebException>(() => Post("Unknown", "{}"));
                Assert.AreEqual(HttpStatusCode.BadRequest, ((HttpWebResponse)unknown.Response).StatusCode);
                object call;
                Assert.IsFalse(engine.Calls.TryTake(out call, 300));
            }
            finally
            {
                ExtensionsConnector.Instance.StopExtensionsConnector();
            }
        }

        [TestMethod]
        public void ExtensionPolicyIsPushedWithoutALicenceAndTheDeploymentRemoved()
        {
            ApplyTePolicy("<fail_close>true</fail_close>", "te=silent");
            Assert.IsTrue(ExtensionsConnector.Instance.StartExtensionsConnector(new RecordingEngine()));
            try
            {
                using (RegistryKey forceList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist"))
                    Assert.AreEqual(ExtensionId, forceList.GetValue(ExtensionId));
                using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(PolicyKey))
                {
                    Assert.IsTrue((int)policy.GetValue("port") > 0);
                    Assert.AreEqual(36, ((string)policy.GetValue("authorization")).Length);
                    Assert.AreEqual(1, policy.GetValue("fail_close"));
                    Assert.AreEqual("silent", policy.GetValue("te"));
                }

                // The licence comes from the agent's licences, and the agent's stand-in refuses them:
                // nothing is pushed.
                Assert.IsFalse(ExtensionsConnector.Instance.ConfigureCloudLicense(DAFWrapper.Instance.DAFBridge.GetLicenses()));
                using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(PolicyKey))
                    Assert.IsNull(policy.GetValue("cloud_license"));
            }
            finally
            {
                ExtensionsConnector.Instance.StopExtensionsConnector();
            }

            Assert.IsTrue(ExtensionsConnector.DeleteExtensionDeployment());
            using (RegistryKey forceList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist"))
                Assert.IsNull(forceList.GetValue(ExtensionId));
            Assert.IsNull(Registry.LocalMachine.OpenSubKey(PolicyKey));
        }

        [TestMethod]
        public void AliveMonitoringReportsABrowserWhoseExtensionStoppedPinging()
        {
            string chrome = Path.Combine(TestEnvironment.Root, "chrome");
            File.Copy("/bin/sleep", chrome);
            Process.Start("chmod", "+x " + chrome).WaitForExit();
            string telemetry = Telemetry.EPTelemetry.LogFile;
            long seen = File.Exists(telemetry) ? new System.IO.FileInfo(telemetry).Length : 0;
            var hourly = (System.Timers.Timer)typeof(ExtensionDeploymentMonitoring).GetField("aTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ExtensionDeploymentMonitoring.Extension_ID = ExtensionId;
            var monitor = new ExtensionDeploymentMonitoring((int)BrowserType.CHROME, new RecordingEngine());
            using (Process browser = Process.Start(chrome, "60"))
            {
                try
                {
                    hourly.Interval = 100;
                    monitor.Last_ext_ping = DateTime.Now.AddHours(-2);
                    monitor.checkIfExtensionIsAlive();

                    string reported = null;
                    for (int i = 0; i < 50 && reported == null; i++)
                    {
                        Thread.Sleep(100);
                        reported = File.Exists(telemetry) ? File.ReadAllText(telemetry).Substring((int)seen).Split('\n').FirstOrDefault(l => l.Contains("KillBrowserProcess")) : null;
                    }
                    StringAssert.Contains(reported, "chrome process is running without the SandBlast Agent for browsers");
                }
                finally
                {
                    monitor.removeExtensionAliveCheck();
                    hourly.Interval = 3600000;
                    browser.Kill();
                }
            }
        }

        [TestMethod]
        public void ProtectedRegistryValueIsRestoredAfterAChange()
        {
            const string key = @"SOFTWARE\Policies\Test\Protected";
            var protection = new RegistryKeysProtection();
            var changed = new ManualResetEventSlim();
            protection.RegisterChanged += (sender, e) => changed.Set();
            protection.Add(RegistryBaseKey.LocalMachine, key, "mode", RegistryValueKind.String, "on");
            protection.Start();
            try
            {
                using (RegistryKey watched = Registry.LocalMachine.OpenSubKey(key, true))
                    watched.SetValue("mode", "off");

                Assert.IsTrue(changed.Wait(5000));
                string value = null;
                for (int i = 0; i < 20 && value != "on"; i++)
                {
                    Thread.Sleep(100);
                    using (RegistryKey watched = Registry.LocalMachine.OpenSubKey(key))
                        value = (string)watched.GetValue("mode");
                }
                Assert.AreEqual("on", value);
            }
            finally
            {
                protection.Stop();
            }
        }
    }
}
