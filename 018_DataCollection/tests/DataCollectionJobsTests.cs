using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DataCollection.ComInterface;
using DataCollection.Const;
using DataCollection.Engine;
using DataCollection.Settings;
using EPNetUtils.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationProxyLib;
using RemediationServiceContractLib;
using static DataCollectionTests.TestEnvironment;

namespace DataCollectionTests
{
    /// <summary>
    /// Each job through the COM entry point, as the host calls it.
    /// </summary>
    [TestClass]
    public class DataCollectionJobsTests
    {
        private readonly IDataCollectionEntryPoint _entry = new DataCollectionEntryPoint();

        [TestInitialize]
        public void Setup()
        {
            // Another test may have left the engine running under another policy.
            Engine.Instance.Stop();
            Policy.Instance.Info = null;
            Clear();
        }

        private static string DcPolicy(bool enabled, params string[] archives)
        {
            return "<DcPolicy enabled=\"" + enabled.ToString().ToLower() + "\" xmlns=\"http://schema.vendor.example/policy/v1/\"><UploadConfig><Archives>" +
                string.Concat(archives) + "</Archives></UploadConfig><ObfuscationTypes><type>UN</type></ObfuscationTypes></DcPolicy>";
        }

        private static string Archive(string type, string info, string server, string data)
        {
            return "<Archive><Task type=\"" + type + "\" info=\"" + info + "\"><DestServers><DestServer>" + server +
                "</DestServer></DestServers></Task><DataToCollect>" + data + "</DataToCollect></Archive>";
        }

        /// <summary>
        /// An incident report as the EFR service writes it: json/*.js, then event.db.
        /// </summary>
        private static void Report(string incidentId, string attackFile = "c:\\\\temp\\\\x.exe", string reputation = "Trusted")
        {
            string json = Path.Combine(Constants.EfrEventsDir, incidentId, "json");
            Directory.CreateDirectory(json);
            File.WriteAllText(Path.Combine(json, "malmeta_json.js"), "//\nvar malmeta_json =\n{\"overview\":\n{\n\"trigger\": \"c:\\\\users\\\\jdoe42\\\\a.exe\",\n" +
                "\"trigger_app\": \"Fabrikam Agent Anti-Bot\",\n\"user_name\": \"jdoe42\",\n\"machine_name\": \"WS-7\",\n\"domain_name\": \"corp.example\"\n}\n}\n;\n");
            File.WriteAllText(Path.Combine(json, "mf_json.js"), "//\nvar mf_json =\n{\"files\":\n[\n{\"file_path\": \"" + attackFile +
                "\", \"md5\": \"0cc175b9c0f1b6a831c399e269772661\", \"reputation\": \"" + reputation + "\"}\n]\n}\n;\n");
            Thread.Sleep(300); // the watcher takes up a new folder
            File.WriteAllText(Path.Combine(json, "..", "event.db"), "db");
        }

        private static void Dump(string name)
        {
            File.WriteAllText(Path.Combine(Constants.AntexDumpDir, name), "dump " + name);
        }

        private static Quarantine QuarantineFile(string path, string incidentId)
        {
            var done = new TaskCompletionSource<RequestInfo>();
            var proxy = new RemediationProxy();
            proxy.RemediateFile(path, RemediationType.Quarantine, incidentId, true, info => done.TrySetResult(info));
            Assert.IsTrue(done.Task.Wait(30000));
            Assert.AreEqual(RequestStatus.Finished, done.Task.Result.Status, done.Task.Result.ErrorMessage);
            Quarantine quarantine = null;
            proxy.GetQuarantineById(done.Task.Result.QuarantineId, ref quarantine);
            return quarantine;
        }

        [TestMethod]
        public void NewIncidentReport_IsCollectedMaskedEncryptedAndUploaded_WithItsQuarantinedAttackFile()
        {
            _entry.PushPolicy(DcPolicy(true, Archive("OnEvent", "EFRreportGeneration", "SBA",
                "<ForensicsReport><FilesByReputation><Reputation>Malicious</Reputation></FilesByReputation></ForensicsReport>")));
            Assert.IsTrue(Directory.Exists(Constants.DataCollectionDir));
            Assert.IsNotNull(RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Constants.DataCollectionRegistryPath, Constants.UserGuidRegValue));

            string incidentId = Guid.NewGuid().ToString();
            string attack = Path.Combine(Root, "invoice.exe");
            File.WriteAllText(attack, "MZ attack");
            Quarantine quarantine = QuarantineFile(attack, incidentId);
            Report(incidentId, attack, "Malicious");

            string upload = WaitForUploads("SBA", 1).Single();
            string opened = Open(upload);
            XElement request = XElement.Load(Path.Combine(opened, "RequestInfo.xml"));
            Assert.AreEqual("dc-1", request.Element("ID").Value);
            Assert.AreNotEqual(Environment.UserName, request.Element("UN").Value);
            string report = Directory.GetDirectories(Path.Combine(opened, "CollectedData"), "EFRReport*").Single();
            string malmeta = File.ReadAllText(Path.Combine(report, "malmeta_json.js"));
            StringAssert.Contains(malmeta, "\"user_name\": \"XXX\"");
            StringAssert.Contains(malmeta, "c:\\\\users\\XXX\\a.exe");
            Assert.IsFalse(malmeta.Contains("jdoe42") || malmeta.Contains("WS-7") || malmeta.Contains("corp.example"));
            string attackFiles = Directory.GetDirectories(Path.Combine(opened, "CollectedData"), "AttackFiles*").Single();
            CollectionAssert.AreEqual(File.ReadAllBytes(quarantine.ArchivePath), File.ReadAllBytes(Path.Combine(attackFiles, Path.GetFileName(quarantine.ArchivePath))));
        }

        [TestMethod]
        public void ChangedPolicy_ReplacesTheTasks_DisabledPolicy_StopsThem()
        {
            Dump("a.dmp");
            _entry.PushPolicy(DcPolicy(true, Archive("Cli", "AntexDumpGeneration", "SBA", "<AntexDump />")));
            WaitForUploads("SBA", 1);

            string changed = DcPolicy(true, Archive("Cli", "AntexDumpGeneration", "ZA", "<AntexDump />"), Archive("OnEvent", "AntexDumpGeneration", "ZA", "<AntexDump />"));
            _entry.PushPolicy(changed);
            WaitForUploads("ZA", 1);
            Thread.Sleep(1000);
            Assert.AreEqual(1, Uploads("SBA").Length, "a task of the old policy ran again");

            _entry.PushPolicy(changed.Replace("enabled=\"true\"", "enabled=\"false\""));
            Dump("b.dmp");
            Thread.Sleep(12000); // a running watcher collects 10 s after the event
            Assert.AreEqual(1, Uploads("ZA").Length);
        }

        [TestMethod]
        public void CliCollectionTokens_UploadReportsAndDumps()
        {
            _entry.PushPolicy(DcPolicy(true));
            string first = Guid.NewGuid().ToString();
            Report(first);
            Report(Guid.NewGuid().ToString());
            Dump("1.dmp");
            Dump("2.dmp");

            _entry.PushCliCommand("sba:reports za:dumps sba:report:" + first + " sba:dump:1.dmp");

            string[] sba = WaitForUploads("SBA", 3).Select(u => string.Join(" ", Collected(u))).OrderBy(c => c).ToArray();
            Assert.AreEqual("AntexDumpFiles/1.dmp Metadata.xml|" +
                "EFRReport/malmeta_json.js EFRReport/malmeta_json.js EFRReport/mf_json.js EFRReport/mf_json.js Metadata.xml|" +
                "EFRReport/malmeta_json.js EFRReport/mf_json.js Metadata.xml", string.Join("|", sba));
            Assert.AreEqual("AntexDumpFiles/1.dmp AntexDumpFiles/2.dmp Metadata.xml", string.Join(" ", Collected(WaitForUploads("ZA", 1).Single())));
        }

        [TestMethod]
        public void CliCleanPathAndUnknownTokens()
        {
            _entry.PushPolicy(DcPolicy(true));
            string leftover = Path.Combine(Constants.DataCollectionDir, "leftover");
            Directory.CreateDirectory(leftover);
            _entry.PushCliCommand("clean");
            Assert.IsFalse(Directory.Exists(leftover));

            // A prepared zip in the data folder is sent as it is.
            Dump("1.dmp");
            _entry.PushCliCommand("sba:dump:1.dmp");
            string sent = WaitForUploads("SBA", 1).Single();
            string zip = Path.Combine(Constants.DataCollectionDir, Path.GetFileName(sent));
            File.Move(sent, zip);
            _entry.PushCliCommand("path:" + Path.GetFileName(zip));
            Assert.AreEqual(Path.GetFileName(zip), Path.GetFileName(WaitForUploads("SBA", 1).Single()));

            // A token that names no server ends the command; one the code does not know is skipped.
            _entry.PushCliCommand("sba:everything dumps za:dumps");
            Thread.Sleep(2000);
            Assert.AreEqual(0, Uploads("ZA").Length);
            Assert.AreEqual(1, Uploads("SBA").Length);
        }

        [TestMethod]
        public void FailedUpload_IsKept_AndTheRetryLoopSendsItOnceTheServerIsBack()
        {
            _entry.PushPolicy(DcPolicy(true));
            Upload.Stop();
            Dump("1.dmp");
            _entry.PushCliCommand("sba_za:dump:1.dmp");
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while ((Directory.GetFiles(Constants.DataCollectionDir, "*.zip").Length == 0 || Directory.GetDirectories(Constants.DataCollectionDir).Length > 0) && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(1000); // the upload fails
            string kept = Directory.GetFiles(Constants.DataCollectionDir, "*.zip").Single();

            StartUploadServer();
            _entry.Stop();
            _entry.Start(); // the retry loop's first round

            Assert.AreEqual(Path.GetFileName(kept), Path.GetFileName(WaitForUploads("SBA", 1).Single()));
            Assert.AreEqual(Path.GetFileName(kept), Path.GetFileName(WaitForUploads("ZA", 1).Single()));
            Thread.Sleep(500);
            Assert.IsFalse(File.Exists(kept));
        }
    }
}
