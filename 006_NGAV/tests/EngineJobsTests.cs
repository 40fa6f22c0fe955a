using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EPNetUtils.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Const;
using Constants = NGAV.Const.Constants;
using RemediationCommon;
using RemediationServiceHost;

namespace NGAV.UnitTests
{
    /// <summary>
    /// The host's part, as the EFR host plays it: Init with a callback, Start, ApplyPolicy, events
    /// through FeedProvider. The remediation service runs in this process (its host's own start)
    /// on the port of App.config, before anything starts the engine.
    /// </summary>
    [TestClass]
    public class EngineJobsTests
    {
        private static string _root;
        private static readonly FeedProvider Feed = new FeedProvider();
        private Host _host;

        [AssemblyInitialize]
        public static void StartRemediationService(TestContext context)
        {
            _root = Path.Combine(Path.GetTempPath(), "ngav-" + Guid.NewGuid().ToString("N"));
            string policy = string.Format(
                "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><RemediationPolicy><ExclusionList /><QuarantinePolicy>" +
                "<QuarantineCopyDestination /><QuarantineFolder>{0}</QuarantineFolder></QuarantinePolicy></RemediationPolicy></EFRPolicy>",
                Path.Combine(_root, "Quarantine"));
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF"));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF", "eEFRServerPolicy.xml"), policy);
            SettingsPolicies settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            settings.Settings.DataDirectory = Path.Combine(_root, "Data");
            settings.EFRPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(policy);
            RemediationWinService.Start();
        }

        /// <summary>
        /// The incidents' folders go; the folder of incidents is the machine's.
        /// </summary>
        [TestCleanup]
        public void DeleteIncidents()
        {
            foreach (string[] incident in _host?.Incidents ?? new List<string[]>())
            {
                Directory.Delete(Path.Combine(Constants.ForensicsEventDirectory, incident[4]), true);
            }
        }

        [AssemblyCleanup]
        public static void StopRemediationService()
        {
            RemediationWinService.Stop();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// The host's callback: records what the engine hands it.
        /// </summary>
        private class Host : IEFRCallback
        {
            public readonly List<string[]> Incidents = new List<string[]>();
            public int PostConfigs;

            public void TriggerIncident(string pidCreationTime, string mode, string componentType, string path, string incidentId, string protectionType,
                string malwareCategory, string malwareAction, string malwareFamily, string detectionConfidence, string detectionSeverity, string description)
            {
                lock (Incidents)
                {
                    Incidents.Add(new[] { pidCreationTime, mode, componentType, path, incidentId, protectionType });
                }
            }

            public void TriggerSalPostConfig()
            {
                PostConfigs++;
            }

            /// <summary>
            /// The incident of the rule whose roots are given, once the engine has raised it.
            /// </summary>
            public string[] WaitFor(string rule, string roots)
            {
                for (int i = 0; i < 300; i++, Thread.Sleep(100))
                {
                    lock (Incidents)
                    {
                        string[] incident = Incidents.FirstOrDefault(x => x[5] == rule && x[0] == roots);
                        if (incident != null)
                        {
                            return incident;
                        }
                    }
                }
                Assert.Fail("no incident of {0} for {1}", rule, roots);
                return null;
            }

            public bool Raised(string roots)
            {
                lock (Incidents)
                {
                    return Incidents.Any(x => x[0] == roots);
                }
            }
        }

        private static string NgavPolicy(string enforcement, bool ml = false)
        {
            return string.Format("<ngavPolicy><enforcementActions><low>{0}</low><medium>{0}</medium><high>{0}</high></enforcementActions>" +
                "<experimentalSignatures>false</experimentalSignatures><machineLearningValidation>{1}</machineLearningValidation></ngavPolicy>",
                enforcement, ml ? "true" : "false");
        }

        private static string ServerPolicy(params string[] processes)
        {
            return "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><AntiRansomeWare><BackupAndRestore><BackupProcessExclusion><BackupProcessList>" +
                string.Concat(processes.Select(p => "<Process " + p + " />")) +
                "</BackupProcessList></BackupProcessExclusion></BackupAndRestore></AntiRansomeWare></EFRPolicy>";
        }

        private IEntryPoint Apply(string ngavPolicy, string serverPolicy = null)
        {
            _host = _host ?? new Host();
            IEntryPoint entryPoint = new EntryPoint();
            entryPoint.Init(_host);
            entryPoint.Start();
            entryPoint.ApplyPolicy(serverPolicy ?? ServerPolicy(), ngavPolicy);
            return entryPoint;
        }

        private static void Start(int pid, string path, string args = "", string md5 = "0cc175b9c0f1b6a831c399e269772661", string signer = "", int ppid = 0, long creationTime = 1)
        {
            Feed.EfrPsRecord(pid, creationTime, 0, path, args, md5, signer, "false", ppid, ppid == 0 ? 0 : 1, 17);
        }

        [TestMethod]
        public void Engine_StartsAndReportsItsConfiguration_AndRefusesAPackageWithoutRules()
        {
            string loaded = CopyOfThisFolder(true);
            string noRules = CopyOfThisFolder(false);
            try
            {
                Assert.AreEqual("rules 7, post-config 1", RunInOwnDomain(loaded));
                var refused = Assert.ThrowsException<InvalidDataException>(() => RunInOwnDomain(noRules));
                Assert.AreEqual("Rule_Count_Zero", refused.Message);
            }
            finally
            {
                Directory.Delete(loaded, true);
                Directory.Delete(noRules, true);
            }
        }

        /// <summary>
        /// The package loads once per process: a fresh start needs its own application domain,
        /// with this folder's assemblies and, where asked, the package.
        /// </summary>
        private static string CopyOfThisFolder(bool withRules)
        {
            string from = AppDomain.CurrentDomain.BaseDirectory;
            string to = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar);
                if (!withRules && (relative.StartsWith("sentree") || relative.StartsWith("shared") || relative.StartsWith("Signatures")))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, relative)));
                File.Copy(file, Path.Combine(to, relative));
            }
            return to;
        }

        private static string RunInOwnDomain(string folder)
        {
            AppDomain domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, "NGAV.UnitTests.dll.config")
            });
            var runner = (DomainRunner)domain.CreateInstanceAndUnwrap(typeof(DomainRunner).Assembly.FullName, typeof(DomainRunner).FullName);
            return runner.Run();
        }

        public class DomainRunner : MarshalByRefObject
        {
            public string Run()
            {
                var host = new Host();
                IEntryPoint entryPoint = new EntryPoint();
                entryPoint.Init(host);
                entryPoint.Start();
                try
                {
                    entryPoint.ApplyPolicy(ServerPolicy(), NgavPolicy("detect"));
                    return string.Format("rules {0}, post-config {1}", Core.Signatures.Signatures.Instance.Rules.Count, host.PostConfigs);
                }
                finally
                {
                    entryPoint.Stop();
                }
            }
        }

        [TestMethod]
        public void BehaviouralGuardTree_RaisesTheIncidentWithItsRoots_AndWritesItsJson_UnmatchedEventsNone()
        {
            Apply(NgavPolicy("detect"));
            Start(5003, @"c:\program files\notepad++\notepad++.exe");
            Feed.EfrFileRecord(5003, 1, 0, FileOpMask.Write, @"c:\users\a\documents\notes.txt", "", "");
            Start(5001, @"c:\program files\microsoft office\root\office16\winword.exe");
            Start(5002, @"c:\windows\system32\cmd.exe", "/c whoami", ppid: 5001);

            string[] incident = _host.WaitFor("gen.win.offspawn", "5001_1");
            Assert.AreEqual("detect", incident[1]);
            Assert.AreEqual("TriggerType::behavioralguard", incident[2]);
            Assert.AreEqual(@"c:\program files\microsoft office\root\office16\winword.exe", incident[3]);
            string json = Path.Combine(Constants.ForensicsEventDirectory, incident[4], Constants.Json, Constants.SignatureInfojson);
            Assert.IsTrue(File.ReadAllText(json).Contains("gen.win.offspawn"));
            Assert.IsFalse(_host.Raised("5003_1"));
        }

        [TestMethod]
        public void YaraRule_FiresOnAFileEvent()
        {
            Apply(NgavPolicy("detect"));
            Start(6001, @"c:\users\a\appdata\roaming\locker.exe");
            Feed.EfrFileRecord(6001, 1, 0, FileOpMask.Create, @"c:\users\a\documents\how_to_decrypt.txt", "", "");

            _host.WaitFor("gen.win.ransomnote", "6001_1");
        }

        [TestMethod]
        public void SuspiciousEvents_CamouflagedNameAndObfuscatedPowerShellArguments_AreDetected()
        {
            Apply(NgavPolicy("detect"));
            Start(7001, @"c:\users\a\scvhost.exe");
            Start(7002, @"c:\windows\system32\windowspowershell\v1.0\powershell.exe", "-c ('Down'+'load'+'String')");

            _host.WaitFor("gen.win.camflge", "7001_1");
            _host.WaitFor("gen.win.psobf", "7002_1");
        }

        [TestMethod]
        public void Policy_ExcludedProcessAndExcludedRule_RaiseNoIncident()
        {
            Apply(NgavPolicy("detect"), ServerPolicy("md5=\"5D41402ABC4B2A76B9719D911017C592\"", "signer=\"rulename::gen.win.ransomnote\""));
            Start(8001, @"c:\users\a\scvhost.exe", md5: "5d41402abc4b2a76b9719d911017c592");
            Start(8003, @"c:\users\a\appdata\roaming\locker.exe");
            Feed.EfrFileRecord(8003, 1, 0, FileOpMask.Create, @"c:\users\a\documents\how_to_decrypt.txt", "", "");
            Start(8002, @"c:\users\a\scvhost.exe");

            _host.WaitFor("gen.win.camflge", "8002_1");
            Assert.IsFalse(_host.Raised("8001_1"));
            Assert.IsFalse(_host.Raised("8003_1"));
        }

        [TestMethod]
        public void PreventMode_EndsTheProcessThroughTheRemediationService_DetectModeLeavesIt()
        {
            Process detected = Process.Start("sleep", "120");
            Process prevented = Process.Start("sleep", "120");
            try
            {
                Apply(NgavPolicy("detect"));
                Start(detected.Id, @"c:\users\a\scvhost.exe", creationTime: detected.StartTime.ToFileTime());
                Assert.AreEqual("detect", _host.WaitFor("gen.win.camflge", detected.Id + "_" + detected.StartTime.ToFileTime())[1]);

                Apply(NgavPolicy("prevent"));
                Start(prevented.Id, @"c:\users\a\scvhost.exe", creationTime: prevented.StartTime.ToFileTime());
                Assert.AreEqual("prevent", _host.WaitFor("gen.win.camflge", prevented.Id + "_" + prevented.StartTime.ToFileTime())[1]);

                Assert.IsTrue(prevented.WaitForExit(30000), "the prevented process still runs");
                Assert.IsFalse(detected.HasExited);
            }
            finally
            {
                foreach (Process process in new[] { detected, prevented }.Where(p => !p.HasExited))
                {
                    process.Kill();
                }
            }
        }

        [TestMethod]
        public void PreventMode_AfterTheEngineIsStoppedAndStartedAgain_StillEndsTheProcess()
        {
            Process prevented = Process.Start("sleep", "120");
            try
            {
                Apply(NgavPolicy("prevent")).Stop();
                Apply(NgavPolicy("prevent"));
                Start(prevented.Id, @"c:\users\a\scvhost.exe", creationTime: prevented.StartTime.ToFileTime());
                _host.WaitFor("gen.win.camflge", prevented.Id + "_" + prevented.StartTime.ToFileTime());

                Assert.IsTrue(prevented.WaitForExit(30000), "the prevented process still runs");
            }
            finally
            {
                if (!prevented.HasExited)
                {
                    prevented.Kill();
                }
            }
        }

        [TestMethod]
        public void Reputation_ATrustedHashDropsTheDetection_AnUnknownOneStands()
        {
            Apply(NgavPolicy("detect"));
            Start(9001, @"c:\users\a\appdata\local\temp\setup.exe", md5: "5d41402abc4b2a76b9719d911017c592");
            Start(9002, @"c:\users\a\appdata\local\temp\setup.exe", md5: "7215ee9c7d9dc229d2921a40e899ec5f");

            _host.WaitFor("gen.win.tempexec", "9002_1");
            Assert.IsFalse(_host.Raised("9001_1"));
        }

        [TestMethod]
        public void MachineLearning_TheForestDecidesWhetherTheDetectionStands()
        {
            Apply(NgavPolicy("detect", true));
            Start(9501, @"c:\windows\explorer.exe", signer: "Microsoft Corporation");
            // Without the run-key feature the forest scores 0.15, under the threshold 0.5.
            Start(9503, @"c:\users\a\appdata\roaming\other.exe", ppid: 9501);
            Feed.EfrFileRecord(9503, 1, 0, FileOpMask.Create, @"c:\users\a\appdata\roaming\microsoft\windows\start menu\programs\startup\other.exe", "", "");
            // With it, 0.85.
            Start(9502, @"c:\users\a\appdata\roaming\upd.exe", ppid: 9501);
            Feed.EfrRegRecord(9502, 1, 0, RegistryOpMask.SetValueKey, 1, @"software\microsoft\windows\currentversion\run", "upd", "", @"c:\users\a\appdata\roaming\upd.exe");
            Feed.EfrFileRecord(9502, 1, 0, FileOpMask.Create, @"c:\users\a\appdata\roaming\microsoft\windows\start menu\programs\startup\upd.exe", "", "");

            _host.WaitFor("gen.win.startupdrop", "9502_1");
            Assert.IsFalse(_host.Raised("9503_1"));
        }
    }
}
