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
        private static readonly Guid PdfReportId = Guid.NewGuid(), XmlReportId = Guid.NewGuid();
        private const string Malicious = "MZ malicious sample", Benign = "MZ benign sample", LowMalicious = "MZ low-confidence sample";
        private const string Held = "MZ sample held in prevent mode", Allowed = "MZ sample opened in detect mode";
        private static readonly string Replies = Path.Combine(Dir, "cpepmon_replies.log");
        private static string _quarantine;
        private static Process _cloud;
        private static string _cloudAddress;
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
            string config = Path.Combine(Dir, "ThreatEmulationService.exe.config");
            XDocument xconfig = XDocument.Load(config);
            xconfig.Root.Elements("appSettings").Remove();
            xconfig.Root.Add(new XElement("appSettings", new XElement("add", new XAttribute("key", "RemediationServicePort"),
                new XAttribute("value", ConfigurationManager.AppSettings["RemediationServicePort"]))));
            xconfig.Save(config);
            // The TE cloud stand-in, with its verdicts and reports: of the malicious sample's, only
            // the XML one is there.
            string cloud = Path.Combine(TestEnvironment.Root, "tecloud");
            Directory.CreateDirectory(Path.Combine(cloud, "reports"));
            File.WriteAllText(Path.Combine(cloud, "reports", PdfReportId + ".pdf"), "%PDF-1.4 report");
            File.WriteAllText(Path.Combine(cloud, "reports", XmlReportId + ".xml"), "<report><reportDate>2024-01-01</reportDate><ThreatType>Trojan</ThreatType></report>");
            File.WriteAllText(Path.Combine(cloud, "verdicts.json"), "{\"" + Sha1(Malicious) + "\": {\"verdict\": \"malicious\", \"confidence\": \"High\", \"severity\": \"Critical\", \"pdf_report\": \"" +
                Guid.NewGuid() + "\", \"xml_report\": \"" + XmlReportId + "\", \"after_upload\": true}, \"" + Sha1(LowMalicious) + "\": {\"verdict\": \"malicious\", \"confidence\": \"Low\", \"severity\": \"Low\", \"pdf_report\": \"" + PdfReportId + "\"}, \"" + Sha1(Benign) + "\": {\"verdict\": \"benign\"}" +
                string.Concat(new[] { Held, Allowed }.Select(c => ", \"" + Sha1(c) + "\": {\"verdict\": \"malicious\", \"confidence\": \"High\", \"severity\": \"High\", \"after_upload\": true}")) + "}");
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _cloud = Process.Start(new ProcessStartInfo("python3", "TECloud/tecloud-server \"" + cloud + "\" " + port) { UseShellExecute = false, WorkingDirectory = Dir });
            // Listening before the service's first query, however loaded the machine is.
            for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) break; }
                catch (System.Net.Sockets.SocketException) { Assert.IsTrue(watch.Elapsed.TotalSeconds < 30, "the TE cloud stand-in did not start"); }
            }
            _cloudAddress = "http://127.0.0.1:" + port + "/tecloud/api/v1/file/";
            WriteTePolicy("on");
            // The management server's file-monitor rules: sleep is kept from files being processed.
            File.WriteAllText(Path.Combine(TestEnvironment.Root, "BMPolicy.xml"), "<BMPolicyInfo xmlns=\"http://schema.weldevel.com/policy/v1/\"><BMRules><RuleConditions>" +
                "<RuleType>ProcessPath</RuleType><RuleValue>*/sleep</RuleValue></RuleConditions><RuleAction>Block</RuleAction></BMRules></BMPolicyInfo>");
            // The installer's part: the anti-exploit folder with the local policy, the backup folder.
            string antex = Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "Antex");
            Directory.CreateDirectory(antex);
            File.Copy(Path.Combine(Dir, "AntexPolicy.xml"), Path.Combine(antex, "AntexPolicy.xml"), true);
            Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "TE", "Backup"));
            SetRegistry(Product, "AllowProcessStopService", "TRUE");
            // The UI framework's folder holds utils/wkhtmltopdf.exe, which turns reports into PDF.
            string installed = Path.Combine(TestEnvironment.Root, "UIFramework");
            Directory.CreateDirectory(Path.Combine(installed, "utils"));
            Process.Start("ln", "-sf /usr/bin/wkhtmltopdf \"" + Path.Combine(installed, "utils", "wkhtmltopdf.exe") + "\"").WaitForExit();
            SetRegistry(Product + "UIFramework", "InstalledDirectory", installed);
        }

        /// <summary>
        /// The management server's TE policy: the browser extension on, with its id; the given
        /// file-monitor mode (on: prevent, off: detect) and rules; the cloud stand-in; a daily
        /// limit of one upload more than the cloud stand-in has had.
        /// </summary>
        private static void WriteTePolicy(string bmStatus)
        {
            string uploads = Path.Combine(TestEnvironment.Root, "tecloud", "uploads");
            int limit = (Directory.Exists(uploads) ? Directory.GetFiles(uploads).Length : 0) + 1;
            File.WriteAllText(Path.Combine(Dir, "DAF", "TE_POLICY.xml"), TestEnvironment.TePolicyXml("te_bm_status=" + bmStatus + ";bm_policy_path=" + Path.Combine(TestEnvironment.Root, "BMPolicy.xml") +
                ";sa_mode=Detect;upload_limit_per_day=" + limit, _cloudAddress).Replace("<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled>",
                "<BrowserExtensionsEnabled>true</BrowserExtensionsEnabled><ChromeExtensionId>" + ExtensionId + "</ChromeExtensionId>"));
        }

        [ClassCleanup]
        public static void Cleanup()
        {
            RemediationWinService.Stop();
            _cloud.Kill();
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

        private static string Sha1(string content)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A file made here, named to the driver stand-in as the driver names it, and what the
        /// replies log says of it once the answer (reply or finish) is there.
        /// </summary>
        private static string Feed(string kind, string path, string content, string answer, int pid = 0, string keys = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (content != null)
                File.WriteAllText(path, content);
            long start = File.Exists(Replies) ? new System.IO.FileInfo(Replies).Length : 0;
            Process.Start(new ProcessStartInfo("sh", "cpepmon-feed " + kind + " \"" + path + "\" " + (pid == 0 ? Process.GetCurrentProcess().Id : pid) + " " + keys) { UseShellExecute = false, WorkingDirectory = Dir }).WaitForExit();
            return Answer(path, start, answer);
        }

        private static string Answer(string path, long start, string answer)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 60; Thread.Sleep(200))
            {
                string[] lines = ReadFrom(Replies, start).Split('\n').Where(l => l.EndsWith("path=" + path)).ToArray();
                if (lines.Any(l => l.Contains(" " + answer + " ")))
                    return string.Join("\n", lines);
            }
            Assert.Fail("the driver stand-in has no " + answer + " for " + path + "\n" + ReadFrom(Replies, start));
            return null;
        }

        private static void Until(Func<bool> done)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30 && !done(); Thread.Sleep(200)) { }
        }

        private static string ReadFrom(string file, long start)
        {
            if (!File.Exists(file))
                return "";
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return reader.ReadToEnd();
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
            StringAssert.Contains(log, "Engine cpepmon bridge: started");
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
    
        [TestMethod]
        public void NewFiles_MaliciousIsHeldEmulatedQuarantinedAndReported_BenignAllowedAndCached()
        {
            string files = Path.Combine(TestEnvironment.Root, "files");
            string server = Path.Combine(Dir, "DAF", "server.log");
            string ui = Path.Combine(Dir, "endpointui.log");
            File.Delete(server);
            File.Delete(ui);
            WriteTePolicy("on");
            Process console = StartInConsole();
            try
            {
                WaitForLog("Engine running");
                // Held (sync) while processed; uploaded, emulated, quarantined; then released as not benign.
                string malicious = Path.Combine(files, "dropper.exe");
                string replies = Feed("new", malicious, Malicious, "finish");
                StringAssert.Contains(replies, " sync ");
                StringAssert.Contains(replies, " benign=0 ");
                // Quarantine, reports and logs may land just after the driver's answer.
                Until(() => !File.Exists(malicious) && File.Exists(server) && File.ReadAllText(server).Contains("\tincident") && File.Exists(ui));
                string log = LogSinceStart();
                StringAssert.Contains(log, "Cloud verdict for '" + malicious + "': Infected (MaliciousByTe)");
                Assert.IsTrue(File.Exists(Path.Combine(TestEnvironment.Root, "tecloud", "uploads", Sha1(Malicious))), "not uploaded");
                // The cloud's XML report, and the PDF made of it.
                string reports = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(TestEnvironment.Root, "WeldeVel", "Endpoint Security", "TE", "Reports"), XmlReportId + ".xml", SearchOption.AllDirectories).Single());
                Assert.AreEqual(Sha1(Malicious), Path.GetFileName(reports).ToLowerInvariant());
                string pdf = Directory.GetFiles(reports, "*.pdf").Single();
                StringAssert.StartsWith(File.ReadAllText(pdf), "%PDF");
                // The tray's list of cases (from the infection entry) names it.
                Until(() => File.ReadAllText(ui).Contains("\"ReportPath\":\"" + pdf + "\""));
                StringAssert.Contains(File.ReadAllText(ui), "\"ReportPath\":\"" + pdf + "\"");
                Assert.IsTrue(replies.Split('\n').Any(l => l.Contains(" finish ") && l.Contains(" fstype=Executable ")), "not finished as an executable");
                Assert.IsFalse(log.Contains("More then one Signature"), "the file's signature is not the driver's");
                Assert.IsFalse(File.Exists(malicious), "not quarantined");
                Assert.IsTrue(Directory.GetFiles(_quarantine, "*", SearchOption.AllDirectories).Any(), "nothing quarantined");
                string[] reported = File.ReadAllLines(server);
                StringAssert.Contains(reported.Single(l => l.Split('\t')[1] == "log"), "dropper.exe");
                Assert.IsTrue(reported.Any(l => l.Split('\t')[1] == "incident"), "no incident");
                StringAssert.Contains(File.ReadAllText(ui), "dropper.exe");

                // A benign file is allowed; a second copy is answered from the local cache.
                StringAssert.Contains(Feed("new", Path.Combine(files, "tool.exe"), Benign, "finish"), " benign=1 ");
                StringAssert.Contains(Feed("new", Path.Combine(files, "copy", "tool.exe"), Benign, "finish"), " benign=1 ");
                // An exclusive-access request for a file whose processing has finished is answered.
                Feed("exclusive", Path.Combine(files, "tool.exe"), null, "sync");
                log = LogSinceStart();
                Assert.AreEqual(1, log.Split('\n').Count(l => l.Contains("First query") && l.Contains(Sha1(Benign))), "the copy was queried");
                Assert.IsTrue(File.Exists(Path.Combine(files, "copy", "tool.exe")));

                // A file renamed into place is processed as a new one: quarantined.
                string renamed = Path.Combine(files, "renamed.exe"), before = Path.Combine(files, "download.tmp");
                File.WriteAllText(before, Malicious);
                File.Move(before, renamed);
                StringAssert.Contains(Feed("rename", renamed, null, "finish", 0, "from=" + before), " benign=0 ");
                Until(() => !File.Exists(renamed));
                Assert.IsFalse(File.Exists(renamed), "the renamed file was not quarantined");

                // A type the policy doesn't inspect is skipped at once.
                StringAssert.Contains(Feed("new", Path.Combine(files, "notes.txt"), "plain text", "finish"), " benign=1 ");
                // The day's one upload (the policy's limit) is spent: an unseen file is allowed, not uploaded.
                StringAssert.Contains(Feed("new", Path.Combine(files, "unseen.exe"), "MZ never seen", "finish"), " benign=1 ");
                // The policy detects only a low-confidence verdict: reported, the file stays.
                string detected = Path.Combine(files, "suspect.exe");
                Feed("new", detected, LowMalicious, "finish");
                Until(() => File.ReadAllLines(server).Any(l => l.Split('\t')[1] == "log" && l.Contains("suspect.exe")));
                log = LogSinceStart();
                StringAssert.Contains(log, "Enforcement action requested for '" + detected + "' is 'Detected'");
                Assert.IsTrue(File.Exists(detected), "a detected file was removed");
                Assert.IsTrue(File.ReadAllLines(server).Any(l => l.Split('\t')[1] == "log" && l.Contains("suspect.exe")), "not reported");
                Assert.IsFalse(log.Contains("file_name\": \"notes.txt"), "notes.txt went to the cloud");
                StringAssert.Contains(log, "UploadLimitReachedException: Daily upload limit reached");
                Assert.IsFalse(File.Exists(Path.Combine(TestEnvironment.Root, "tecloud", "uploads", Sha1("MZ never seen"))), "uploaded over the limit");
            }
            finally
            {
                CtrlC(console);
            }
        }

        /// <summary>
        /// The policy's rule keeps sleep from files being processed: in prevent mode it waits for
        /// the verdict (denied, the file being malicious), in detect mode it is let through at
        /// once. Other processes are let through at once in both.
        /// </summary>
        [TestMethod]
        public void AccessWhileProcessing_HeldTillTheVerdictInPreventMode_AllowedInDetectMode()
        {
            string files = Path.Combine(TestEnvironment.Root, "access");
            string ui = Path.Combine(Dir, "endpointui.log");
            Process sleep = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
            try
            {
                foreach (string mode in new[] { "on", "off" })
                {
                    File.Delete(ui);
                    WriteTePolicy(mode);
                    MarkLog();
                    Process console = StartInConsole();
                    try
                    {
                        WaitForLog("Engine running");
                        string file = Path.Combine(files, mode + ".exe");
                        long start = File.Exists(Replies) ? new System.IO.FileInfo(Replies).Length : 0;
                        Feed("new", file, mode == "on" ? Held : Allowed, "sync");
                        StringAssert.Contains(Feed("access", file, null, "allow"), "kind=access");
                        string[] replies = Feed("access", file, null, mode == "on" ? "deny" : "allow", sleep.Id).Split('\n');
                        int answered = Array.FindIndex(replies, l => l.Contains(" reply ") && l.Contains("kind=access")), finished = Array.FindIndex(replies, l => l.Contains(" finish "));
                        if (mode == "on")
                        {
                            // Answered with the verdict, as processing ends; the user was told.
                            StringAssert.Contains(replies[answered], " deny ");
                            StringAssert.Contains(Answer(file, start, "finish"), " benign=0 ");
                            StringAssert.Contains(File.ReadAllText(ui), "ShowTEFileAnalysisUC");
                        }
                        else
                        {
                            StringAssert.Contains(replies[answered], " allow ");
                            Assert.IsTrue(finished < 0 || finished > answered, "held till the verdict in detect mode");
                            Assert.IsFalse(File.Exists(ui) && File.ReadAllText(ui).Contains("ShowTEFileAnalysisUC"), "a blocking prompt in detect mode");
                        }
                    }
                    finally
                    {
                        CtrlC(console);
                    }
                }
            }
            finally
            {
                sleep.Kill();
                WriteTePolicy("on");
            }
        }
    }
}
