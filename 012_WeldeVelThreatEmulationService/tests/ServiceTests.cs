using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using EPNetUtils.Helper;
using InfrastructureTests;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationCommon;
using RemediationServiceHost;


namespace ThreatEmulationServiceTests
{
    using File = System.IO.File;

    /// <summary>
    /// The built program, run as a user runs it (mono in a terminal, mono-service with -s), with
    /// the remediation service hosted here, the management server's TE policy in the agent
    /// stand-in's folder and the machine of TestEnvironment (its %ProgramData% and registry).
    /// </summary>
    [TestClass]
    public class ServiceTests
    {
        private const string ExtensionId = "INTERNAL_EXTENSION_ID_PLACEHOLDER";
        private const string ForceList = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        private const string Extensions = @"SOFTWARE\Policies\Google\Chrome\3rdparty\extensions\";
        private const string Product = @"SOFTWARE\wow6432node\WeldeVel\Endpoint Security\";
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Log = Path.Combine(Dir, "Logs", "ThreatEmulationService.log");
        private static string _quarantine;
        private long _logStart;
        private DateTime _started;

        [ClassInitialize]
        public static void Init(TestContext context)
        {
            _quarantine = Path.Combine(TestEnvironment.Root, "Quarantine");
            string efr = "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><RemediationPolicy><ExclusionList /><QuarantinePolicy>" +
                "<QuarantineCopyDestination /><QuarantineFolder>" + _quarantine + "</QuarantineFolder></QuarantinePolicy></RemediationPolicy></EFRPolicy>";
            Directory.CreateDirectory(Path.Combine(Dir, "DAF"));
            File.WriteAllText(Path.Combine(Dir, "DAF", "eEFRServerPolicy.xml"), efr);
            SettingsPolicies settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            settings.Settings.DataDirectory = Path.Combine(TestEnvironment.Root, "RemediationData");
            settings.EFRPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(efr);
            RemediationWinService.Start();

            // The service finds the remediation service at the tests' port.
            File.WriteAllText(Path.Combine(Dir, "ThreatEmulationService.exe.config"), "<configuration><appSettings><add key=\"RemediationServicePort\" value=\"" +
                ConfigurationManager.AppSettings["RemediationServicePort"] + "\" /></appSettings></configuration>");
            // The management server's TE policy: the browser extension on, with its id.
            File.WriteAllText(Path.Combine(Dir, "DAF", "TE_POLICY.xml"), TestEnvironment.TePolicyXml("").Replace("<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled>",
                "<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled><ChromeExtensionId>" + ExtensionId + "</ChromeExtensionId>"));
            // The installer's part: the anti-exploit folder with the local policy, the backup folder.
            string antex = Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "Antex");
            Directory.CreateDirectory(antex);
            File.Copy(Path.Combine(Dir, "AntexPolicy.xml"), Path.Combine(antex, "AntexPolicy.xml"), true);
            Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "TE", "Backup"));
            SetRegistry(Product, "AllowProcessStopService", "TRUE");
        }

        [ClassCleanup]
        public static void Cleanup()
        {
            RemediationWinService.Stop();
        }

        [TestInitialize]
        public void MarkLog()
        {
            _logStart = File.Exists(Log) ? new System.IO.FileInfo(Log).Length : 0;
        }

        /// <summary>
        /// A copy of the program that a failed test left running would refuse the next one.
        /// </summary>
        [TestCleanup]
        public void EndLeftovers()
        {
            foreach (string proc in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Split('\0').Contains("ThreatEmulationService.exe"))
                        Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
                }
                catch (Exception)
                {
                    // It ended meanwhile.
                }
            }
        }

        #region helpers

        /// <summary>
        /// Mono keeps each registry key as values.xml in a folder of its own; the program reads
        /// what is written there (the tests' own registry may hold an older copy).
        /// </summary>
        private static string KeyFile(string key)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        private static void SetRegistry(string key, string name, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(key)));
            File.WriteAllText(KeyFile(key), "<values>\n<value name=\"" + name + "\"\ntype=\"string\">" + SecurityElement.Escape(value) + "</value>\n</values>\n");
        }

        private static string GetRegistry(string key, string name)
        {
            if (!File.Exists(KeyFile(key)))
                return null;
            return XDocument.Load(KeyFile(key)).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private static Process Start(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// The program in a terminal, where Ctrl+C reaches it.
        /// </summary>
        private Process StartInConsole()
        {
            _started = DateTime.UtcNow;
            return Start("script", "-qfc \"mono ThreatEmulationService.exe\" /dev/null");
        }

        private static void CtrlC(Process console)
        {
            console.StandardInput.Write("\x03");
            console.StandardInput.Flush();
            Assert.IsTrue(console.WaitForExit(30000), "the service did not stop");
            Assert.AreEqual(0, console.ExitCode);
        }

        private string LogSinceStart()
        {
            using (var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(_logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private string WaitForLog(string text, int seconds = 40)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (File.Exists(Log) && LogSinceStart().Contains(text))
                    return LogSinceStart();
            Assert.Fail("not in the service's log: " + text + "\n" + (File.Exists(Log) ? LogSinceStart() : ""));
            return null;
        }

        /// <summary>
        /// Posts as the browser extension does, to the port and with the token of its policy
        /// (Mono writes a changed registry key out within a few seconds).
        /// </summary>
        private string Post(string action, string json)
        {
            string policy = KeyFile(Extensions + ExtensionId + @"\policy");
            for (int i = 0; i < 100 && (!File.Exists(policy) || File.GetLastWriteTimeUtc(policy) < _started); i++)
                Thread.Sleep(200);
            using (var client = new WebClient())
            {
                client.Headers["authorization"] = GetRegistry(Extensions + ExtensionId + @"\policy", "authorization");
                client.Headers["action"] = action;
                return client.UploadString("http://localhost:" + GetRegistry(Extensions + ExtensionId + @"\policy", "port") + "/", json);
            }
        }

        #endregion

        [TestMethod]
        public void Console_StartsEveryPart_RefusesASecondCopy_StopsOnCtrlC()
        {
            Process console = StartInConsole();
            string log = WaitForLog("Engine running");
            foreach (string part in new[] { "policy", "TLS verifier", "database", "UI", "enforcement", "anti-exploit connector", "updates manager", "static analysis", "extensions connector" })
                StringAssert.Contains(log, "Engine " + part + ": started");
            // No cpepmon driver here: the bridge's start fails, is logged, and the rest runs.
            StringAssert.Contains(log, "Engine cpepmon bridge: failed: System.DllNotFoundException: fltlib.dll");
            Assert.AreEqual("Success", Post("Ping", "{\"Pingjson\":{\"browser\":\"chrome\",\"userAgent\":\"UA\",\"pingMessage\":\"chrome ping\"}}"));

            Process second = Start("mono", "ThreatEmulationService.exe");
            Assert.IsTrue(second.WaitForExit(30000));
            Assert.AreEqual(255, second.ExitCode);

            CtrlC(console);
            log = WaitForLog("Engine stopped");
            Assert.IsTrue(log.IndexOf("stop extensions connector: started") < log.IndexOf("stop UI: started"));
        }

        [TestMethod]
        public void MonoService_RunsWithS_AndStopsOnSigterm()
        {
            string lockFile = Path.Combine(TestEnvironment.Root, "TEService.lock");
            Start("mono-service", "-d:" + Dir + " -l:" + lockFile + " ThreatEmulationService.exe -s").WaitForExit(30000);
            StringAssert.Contains(WaitForLog("Engine running"), "Engine initializing (Service)");
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            WaitForLog("Engine stopped");
            for (int i = 0; i < 100 && File.Exists(lockFile); i++)
                Thread.Sleep(200);
            Assert.IsFalse(File.Exists(lockFile), "mono-service did not end");
        }

        [TestMethod]
        public void ExtensionRemoval_RemovesTheDeployment_OrExitsWithOne()
        {
            SetRegistry(ForceList, "1", "deployedextension");
            SetRegistry(Extensions + @"deployedextension\policy", "authorization", "token");
            Process removal = Start("mono", "ThreatEmulationService.exe --extension_removal");
            Assert.IsTrue(removal.WaitForExit(30000));
            Assert.AreEqual(0, removal.ExitCode);
            Assert.IsNull(GetRegistry(ForceList, "1"));
            Assert.IsFalse(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(KeyFile(Extensions + @"deployedextension\policy")))));

            // A deployment key that can't be opened (a name longer than the registry allows).
            SetRegistry(ForceList, "1", new string('x', 300));
            removal = Start("mono", "ThreatEmulationService.exe --extension_removal");
            Assert.IsTrue(removal.WaitForExit(30000));
            Assert.AreEqual(1, removal.ExitCode);
        }

        private static string UpdaterMessage(string id)
        {
            SetRegistry(Product + @"TPCommon\Updater\UpdaterMsg", "Message",
                "<Message ID=\"" + id + "\"><ReloadServices><Service Name=\"TESvc\"><File Name=\"AntexPolicy.xml\" /></Service></ReloadServices></Message>");
            for (int i = 0; i < 100 && !(GetRegistry(Product + @"TPCommon\Updater\ServiceMsg", "TESvc") ?? "").StartsWith(id + "_"); i++)
                Thread.Sleep(200);
            return GetRegistry(Product + @"TPCommon\Updater\ServiceMsg", "TESvc");
        }

        [TestMethod]
        public void UpdaterMessage_PushesTheAntexPolicyAgain_AndAnswers()
        {
            string local = Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "Antex", "AntexPolicy.xml");
            Process console = StartInConsole();
            try
            {
                WaitForLog("Engine running");
                Assert.AreEqual("7_Succeed", UpdaterMessage("7"));
                // A local policy that can't be read is not pushed.
                File.WriteAllText(local, "<antiExploit");
                Assert.AreEqual("8_Failed", UpdaterMessage("8"));
            }
            finally
            {
                File.Copy(Path.Combine(Dir, "AntexPolicy.xml"), local, true);
                CtrlC(console);
            }
        }

        [TestMethod]
        public void TeEventFromTheGateway_IsReportedEnforcedAndKeptAcrossARestart()
        {
            string server = Path.Combine(Dir, "DAF", "server.log");
            string ui = Path.Combine(Dir, "endpointui.log");
            File.Delete(server);
            File.Delete(ui);
            Process console = StartInConsole();
            WaitForLog("Engine running");
            Assert.AreEqual("Success", Post("TEEvent", "{\"TEjson\":{\"browser\":\"chrome\",\"file_name\":\"invoice.pdf\",\"file_size\":\"17\",\"file_type\":\"PDF\"," +
                "\"file_sha1\":\"a9993e364706816aba3e25717850c26c9cd0d89d\",\"file_url\":\"http://evil.test/invoice.pdf\",\"log_date\":\"Fri Mar 15 2019 14:03:07 GMT+0200\"," +
                "\"te_cookie\":\"c\",\"file_b64\":\"" + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("malicious payload")) + "\"," +
                "\"te\":{\"combined_verdict\":\"malicious\",\"confidence\":2,\"severity\":\"High\",\"images\":[{\"id\":\"win7\",\"status\":\"found\",\"report\":{\"verdict\":\"malicious\"}}]},\"userAgent\":\"UA\"}}"));
            StringAssert.Contains(WaitForLog("Extension enforcement action success for 'invoice.pdf'"), "status Finished");
            Assert.IsTrue(Directory.GetFiles(_quarantine, "*", SearchOption.AllDirectories).Any(), "nothing quarantined");
            WaitForLog("Call Forensics analysis parameters: DAF Output: Success");
            string[] reported = File.ReadAllLines(server);
            string log = reported.Single(l => l.Split('\t')[1] == "log");
            StringAssert.Contains(log, "\t902105\tTE Event\tHigh\t");
            StringAssert.Contains(log, "invoice.pdf");
            string incident = reported.Single(l => l.Split('\t')[1] == "incident").Split('\t')[2];
            StringAssert.Contains(File.ReadAllText(ui), "ShowTEUserCheck");
            CtrlC(console);

            // After a restart the infection comes from the local database into the tray's list.
            MarkLog();
            File.Delete(ui);
            console = StartInConsole();
            WaitForLog("Engine running");
            CtrlC(console);
            StringAssert.Contains(File.ReadAllLines(ui).First(l => l.Contains("\tAdvise\t")), incident);
        }
    }
}
