using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EPNetUtils.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationCommon;
using RemediationDBLib;
using RemediationProxyLib;
using RemediationServiceContractLib;
using RemediationServiceHost;

namespace RemediationServiceLibTests
{
    /// <summary>
    /// Each job through RemediationProxy and the service, hosted in this process by the host
    /// program's own start, on the port of App.config and a fresh data folder.
    /// </summary>
    [TestClass]
    public class RemediationServiceTests
    {
        private static string _root;
        private static RemediationProxy _proxy;
        private string _dir;

        [AssemblyInitialize]
        public static void Init(TestContext context)
        {
            _root = Path.Combine(Path.GetTempPath(), "remsvc-" + Guid.NewGuid().ToString("N"));
            string policy = Policy(1, "");
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF"));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF", "eEFRServerPolicy.xml"), policy);
            SettingsPolicies settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            settings.Settings.DataDirectory = Path.Combine(_root, "Data");
            settings.EFRPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(policy);

            RemediationWinService.Start();
            Connect();
        }

        private static string Policy(int version, string exclusionPolicy)
        {
            return string.Format(
                "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"Test\" policyVersion=\"{0}\" />" +
                "<RemediationPolicy>{1}<ExclusionList /><QuarantinePolicy><QuarantineCopyDestination /><QuarantineFolder>{2}</QuarantineFolder>" +
                "</QuarantinePolicy></RemediationPolicy></EFRPolicy>", version, exclusionPolicy, Path.Combine(_root, "Quarantine"));
        }

        /// <summary>
        /// The management server pushes a policy (through the agent stand-in's folder); waits
        /// until the service has it.
        /// </summary>
        private static void PushPolicy(int version, bool checkReputation)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF", "eEFRServerPolicy.xml"), Policy(version,
                "<ExclusionPolicy><CheckReputationByDefault>" + (checkReputation ? "true" : "false") + "</CheckReputationByDefault></ExclusionPolicy>"));
            for (int i = 0; i < 300 && SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion != version; i++)
                Thread.Sleep(100);
            Assert.AreEqual(version, SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion);
        }

        private static void Connect()
        {
            RemediationProxy.Initialize(ClientIdentifier.NGAV);
            _proxy = new RemediationProxy();
        }

        [AssemblyCleanup]
        public static void CleanupAll()
        {
            RemediationProxy.Deinitialize();
            RemediationWinService.Stop();
            Directory.Delete(_root, true);
        }

        [TestInitialize]
        public void Setup()
        {
            _dir = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        private string NewFile(string name, string content)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Sends a request and waits for its outcome at the callback.
        /// </summary>
        private static RequestInfo Send(Func<RemediationCallback, long> send)
        {
            var outcome = new TaskCompletionSource<RequestInfo>();
            long requestId = send(info => outcome.TrySetResult(info));
            Assert.IsTrue(outcome.Task.Wait(30000), "no outcome for request " + requestId);
            Assert.AreEqual(requestId, outcome.Task.Result.RequestId);
            return outcome.Task.Result;
        }

        private static Quarantine Entry(long quarantineId)
        {
            Quarantine quarantine = null;
            _proxy.GetQuarantineById(quarantineId, ref quarantine);
            return quarantine;
        }

        private RequestInfo Quarantine(string path, string incidentId = "incident")
        {
            RequestInfo info = Send(cb => _proxy.RemediateFile(path, RemediationType.Quarantine, incidentId, true, cb));
            Assert.AreEqual(RequestStatus.Finished, info.Status, info.ErrorMessage);
            return info;
        }

        [TestMethod]
        public void RemediateFile_MovesTheFileIntoAnArchive_OrReportsAMissingFile()
        {
            string path = NewFile("a.txt", "malware");

            RequestInfo info = Quarantine(path);

            Assert.AreEqual(ClientIdentifier.NGAV, info.ClientId);
            Assert.AreEqual(info.RequestId, info.QuarantineId);
            Assert.IsFalse(File.Exists(path));
            Assert.IsTrue(File.Exists(Entry(info.QuarantineId).ArchivePath));
            Assert.AreEqual(RequestStatus.FileNotExist,
                Send(cb => _proxy.RemediateFile(path, RemediationType.Quarantine, "incident", true, cb)).Status);
        }

        [TestMethod]
        public void RemediateFileStream_ArchivesTheBytes()
        {
            RequestInfo info = Send(cb => _proxy.RemediateFileStream("s.bin", new byte[] { 1, 2, 3 }, "incident", cb));

            Assert.AreEqual(RequestStatus.Finished, info.Status, info.ErrorMessage);
            Quarantine entry = Entry(info.QuarantineId);
            Assert.AreEqual(3UL, entry.Size);
            Assert.IsTrue(File.Exists(entry.ArchivePath));
        }

        [TestMethod]
        public void RestoreFile_PutsTheFileBack_AndDeletesTheArchiveWhenAsked()
        {
            string path = NewFile("r.txt", "restore me");
            long quarantineId = Quarantine(path).QuarantineId;

            Assert.AreEqual(RequestStatus.Finished, Send(cb => _proxy.RestoreFile(quarantineId, null, FileRestoreFlags.None, cb)).Status);
            Assert.AreEqual("restore me", File.ReadAllText(path));
            Assert.IsTrue(File.Exists(Entry(quarantineId).ArchivePath));

            RequestInfo info = Send(cb => _proxy.RestoreFile(quarantineId, null, FileRestoreFlags.OverwriteDestIfExist | FileRestoreFlags.DeleteQuarantine, cb));
            Assert.AreEqual(RequestStatus.Finished, info.Status, info.ErrorMessage);
            Quarantine entry = Entry(quarantineId);
            Assert.IsFalse(File.Exists(entry.ArchivePath));
            Assert.AreEqual(info.RequestId, entry.DeleteId);
            Assert.AreEqual(info.RequestId, entry.RestoreId);
        }

        [TestMethod]
        public void RestoreFile_OfAnUnknownId_Fails()
        {
            RequestInfo info = Send(cb => _proxy.RestoreFile(42, null, FileRestoreFlags.None, cb));

            Assert.AreEqual(RequestStatus.Error, info.Status);
        }

        [TestMethod]
        public void DeleteFile_DeletesTheFile()
        {
            string path = NewFile("d.txt", "delete me");

            Assert.AreEqual(RequestStatus.Finished, Send(cb => _proxy.DeleteFile(path, true, cb)).Status);
            Assert.IsFalse(File.Exists(path));
        }

        [TestMethod]
        public void DeleteQuarantinedFile_DeletesTheArchive()
        {
            long quarantineId = Quarantine(NewFile("dq.txt", "x")).QuarantineId;

            RequestInfo info = Send(cb => _proxy.DeleteQuarantinedFile(quarantineId, cb));

            Assert.AreEqual(RequestStatus.Finished, info.Status, info.ErrorMessage);
            Assert.IsFalse(File.Exists(Entry(quarantineId).ArchivePath));
            Assert.AreEqual(info.RequestId, Entry(quarantineId).DeleteId);
        }

        /// <summary>
        /// An archive that cannot be deleted (a folder stands at its path) makes the run a partial
        /// failure; the others are deleted, and the next run finishes.
        /// </summary>
        [TestMethod]
        public void DeleteAllQuarantinedFiles_ReportsPartialFailure_WhenSomeFail()
        {
            string blocked = Entry(Quarantine(NewFile("b.txt", "x")).QuarantineId).ArchivePath;
            string other = Entry(Quarantine(NewFile("o.txt", "y")).QuarantineId).ArchivePath;
            File.Delete(blocked);
            Directory.CreateDirectory(Path.Combine(blocked, "in"));

            Assert.AreEqual(RequestStatus.PartialFailure, Send(cb => _proxy.DeleteAllQuarantinedFiles(cb)).Status);
            Assert.IsFalse(File.Exists(other));

            Directory.Delete(blocked, true);
            Assert.AreEqual(RequestStatus.Finished, Send(cb => _proxy.DeleteAllQuarantinedFiles(cb)).Status);
        }

        /// <summary>
        /// The process is not a child of this one (its shell has ended), as a process that the
        /// service ends usually is not.
        /// </summary>
        [TestMethod]
        public void TerminateProcess_EndsTheProcess_OrReportsItGone()
        {
            Process shell = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 1000 > /dev/null & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true });
            Process process = Process.GetProcessById(int.Parse(shell.StandardOutput.ReadLine()));
            shell.WaitForExit();

            RequestInfo info = Send(cb => _proxy.TerminateProcess(process.Id, process.StartTime.ToUnixTimeInMilliseconds(), "incident", true, cb));

            Assert.AreEqual(RequestStatus.Finished, info.Status, info.ErrorMessage);
            Assert.AreEqual(RequestStatus.ProcessNotExist, Send(cb => _proxy.TerminateProcess(process.Id, 0, "incident", true, cb)).Status);
        }

        /// <summary>
        /// A file that the reputation service (its list beside the program) knows as good is a
        /// false positive while the policy checks reputation.
        /// </summary>
        [TestMethod]
        public void RemediateFile_LeavesAFileOfGoodReputation_UnlessThePolicyChecksNone()
        {
            string path = NewFile("good.exe", "a known good tool");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reputation.txt"), HashDetailsHelper.GetHashDetails(path).Md5 + " GoodFile\n");
            PushPolicy(2, true);

            RequestInfo info = Send(cb => _proxy.RemediateFile(path, RemediationType.Quarantine, "incident", false, cb));
            Assert.AreEqual(RequestStatus.FalsePositive, info.Status);
            Assert.IsTrue(File.Exists(path));

            PushPolicy(3, false);
            Assert.AreEqual(RequestStatus.Finished, Send(cb => _proxy.RemediateFile(path, RemediationType.Quarantine, "incident", false, cb)).Status);
            Assert.IsFalse(File.Exists(path));
        }

        /// <summary>
        /// A quarantine stored as still in progress when the service stopped is carried out at the
        /// next start.
        /// </summary>
        [TestMethod]
        public void Start_ResumesAnUnfinishedRequest()
        {
            string path = NewFile("u.txt", "unfinished");
            long requestId = ((long)(int)ClientIdentifier.NGAV << 32) | 1000;
            RemediationProxy.Deinitialize();
            RemediationWinService.Stop();
            using (var db = new RemediationDB())
            {
                db.AddRequest(new Request { Id = requestId, Type = RequestType.Quarantine, Status = RequestStatus.InProgress, DateTime = DateTime.UtcNow });
                db.AddRequest(new QuarantineRequest { RequestId = requestId, IncidentId = "incident", FilePath = path, Flags = QuarantineFlags.Remediate });
                db.Submit();
            }

            RemediationWinService.Start();
            Connect();

            Quarantine entry = null;
            for (int i = 0; i < 300 && entry == null; i++)
            {
                Thread.Sleep(100);
                entry = Entry(requestId);
            }
            Assert.IsNotNull(entry);
            Assert.IsTrue(File.Exists(entry.ArchivePath));
            Assert.AreEqual(RequestStatus.Finished, RemediationDB.GetRequest(requestId).Status);
            Assert.IsFalse(File.Exists(path));
        }
    }
}
