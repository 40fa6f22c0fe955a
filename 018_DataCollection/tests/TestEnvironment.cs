using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DataCollection.Const;
using DataCollection.Engine;
using DataCollection.Helper;
using EPNetUtils.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationCommon;
using Constants = DataCollection.Const.Constants;
using RemediationServiceHost;

namespace DataCollectionTests
{
    /// <summary>
    /// The machine as the agent leaves it: %ProgramData% and %SystemRoot% of the run's own, a
    /// registry of its own, the policies beside the host (this folder), the remediation service
    /// hosted here on the port of App.config, and the upload stand-in on the ports of
    /// DCInternalPolicy.xml, keeping what it receives under Root/received.
    /// </summary>
    [TestClass]
    public class TestEnvironment
    {
        public static string Root;
        public static UploadServer.UploadServer Upload;

        [AssemblyInitialize]
        public static void Init(TestContext context)
        {
            Root = Path.Combine(Path.GetTempPath(), "dc-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Root, "Windows"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Start();
        }

        /// <summary>
        /// Apart from Init, so that the folders are read only once the environment is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            Directory.CreateDirectory(Constants.EfrEventsDir);
            Directory.CreateDirectory(Constants.AntexDumpDir);

            string policy = string.Format(
                "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"Test\" policyVersion=\"1\" />" +
                "<RemediationPolicy><ExclusionList /><QuarantinePolicy><QuarantineCopyDestination /><QuarantineFolder>{0}</QuarantineFolder>" +
                "</QuarantinePolicy></RemediationPolicy></EFRPolicy>", Path.Combine(Root, "Quarantine"));
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF"));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF", "eEFRServerPolicy.xml"), policy);
            SettingsPolicies settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            settings.Settings.DataDirectory = Path.Combine(Root, "Remediation");
            settings.EFRPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(policy);
            RemediationWinService.Start();

            StartUploadServer();
        }

        public static void StartUploadServer()
        {
            Upload = new UploadServer.UploadServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DCInternalPolicy.xml"), Path.Combine(Root, "received"));
            Upload.Start();
        }

        [AssemblyCleanup]
        public static void Cleanup()
        {
            Engine.Instance.Stop();
            Upload.Stop();
            RemediationWinService.Stop();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Empties the data, report and dump folders and what the stand-in received.
        /// </summary>
        public static void Clear()
        {
            foreach (string dir in new[] { Constants.DataCollectionDir, Constants.EfrEventsDir, Constants.AntexDumpDir, Path.Combine(Root, "received") })
            {
                IOHelper.DeleteFolder(dir);
                Directory.CreateDirectory(dir);
            }
        }

        public static string[] Uploads(string server)
        {
            string dir = Path.Combine(Root, "received", server);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.zip") : new string[0];
        }

        public static string[] WaitForUploads(string server, int count, int seconds = 30)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (Uploads(server).Length < count && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.AreEqual(count, Uploads(server).Length, "uploads at " + server);
            return Uploads(server);
        }

        /// <summary>
        /// Opens an upload as its receiver does: unwraps the AES key with the private key, decrypts
        /// CollectedData.zip and unpacks it. Returns its folder.
        /// </summary>
        public static string Open(string upload)
        {
            string dir = Path.Combine(Root, "opened", Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(upload, dir);
            string privateKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests", "Resources", "DCPrivateKey.txt")).Trim();
            byte[] key = CryptoHelper.AsymmetricDecrypt(privateKey, Convert.FromBase64String(File.ReadAllText(Path.Combine(dir, "Key"))));
            CryptoHelper.SymmetricFileDecrypt(Path.Combine(dir, "CollectedData.zip"), Path.Combine(dir, "plain.zip"), key);
            ZipFile.ExtractToDirectory(Path.Combine(dir, "plain.zip"), Path.Combine(dir, "CollectedData"));
            return dir;
        }

        /// <summary>
        /// The files an upload collected, as DataTypeName/FileName (the folders' GUIDs left out).
        /// </summary>
        public static string[] Collected(string upload)
        {
            string dir = Path.Combine(Open(upload), "CollectedData");
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1))
                .Select(f => f.Split(Path.DirectorySeparatorChar))
                .Select(parts => parts.Length == 1 ? parts[0] : parts[0].Substring(0, parts[0].Length - 36) + "/" + parts[1])
                .OrderBy(f => f).ToArray();
        }
    }
}
