using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using EPNetUtils.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Mono.Unix;
using QuarantineOperationsLib;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationServiceContractLib;

namespace QuarantineOperationsLibTests
{
    [TestClass]
    public class QuarantineOperationsTests
    {
        private static string _root;
        private static string _quarantine;
        private string _dir;

        /// <summary>
        /// Points the remediation policy at a fresh folder; the DAF stand-in serves the same policy
        /// as the server's, so the provider's fetch thread ends.
        /// </summary>
        [AssemblyInitialize]
        public static void Init(TestContext context)
        {
            _root = Path.Combine(Path.GetTempPath(), "qops-" + Guid.NewGuid().ToString("N"));
            _quarantine = Path.Combine(_root, "Quarantine");
            Directory.CreateDirectory(_quarantine);
            string policy = string.Format(
                "<EFRPolicy xmlns=\"http://schema.weldevel.com/policy/v1/\"><UepmPolicyInfo policyName=\"Test\" policyVersion=\"1\" />" +
                "<RemediationPolicy><ExclusionList><entry ListType=\"Folder\">{0}</entry></ExclusionList>" +
                "<QuarantinePolicy><QuarantineCopyDestination /><QuarantineFolder>{1}</QuarantineFolder></QuarantinePolicy></RemediationPolicy></EFRPolicy>",
                Path.Combine(_root, "excluded"), _quarantine);
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF"));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF", "eEFRServerPolicy.xml"), policy);

            SettingsPolicies settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            settings.Settings.DataDirectory = Path.Combine(_root, "Data");
            Directory.CreateDirectory(PathProvider.WorkingFolder);
            settings.EFRPolicy = EPNetUtils.Helper.XMLHelper.XMLDeserializeObject<EFRPolicy>(policy);
            SettingsPolicyProvider.Instance.PolicyReceived += (s, e) =>
                ExclusionListHelper.Instance.UpdateExclusionList(XMLHelper.XMLSerialize(settings.EFRPolicy.RemediationPolicy, false, false), false);
            ExclusionListHelper.Instance.UpdateExclusionList(XMLHelper.XMLSerialize(settings.EFRPolicy.RemediationPolicy, false, false), false);
        }

        [AssemblyCleanup]
        public static void CleanupAll()
        {
            Directory.Delete(_root, true);
        }

        [TestInitialize]
        public void Setup()
        {
            _dir = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        private string NewFile(string name, string content, string dir = null)
        {
            string path = Path.Combine(dir ?? _dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static FileMetadata Backup(string path)
        {
            using (var operations = new QuarantineOperations(path))
            {
                operations.CheckFalsePositives(false);
                return operations.BackupFile(ClientIdentifier.NGAV);
            }
        }

        private static void Restore(string path, FileMetadata metadata, bool overwrite)
        {
            using (var operations = new QuarantineOperations(path, null, QuarantineOperationsFlags.None))
            {
                operations.RestoreFile(path, metadata, overwrite);
            }
        }

        [TestMethod]
        public void BackupFile_WritesAnEncryptedArchiveWithMetadataThatTheDatabaseKeeps()
        {
            string path = NewFile("evil.exe", "malicious content");

            FileMetadata metadata = Backup(path);

            Assert.AreEqual(_quarantine, Path.GetDirectoryName(metadata.QuarantinePath));
            using (ZipArchive archive = ZipFile.OpenRead(metadata.QuarantinePath))
            using (var reader = new StreamReader(archive.GetEntry(ZipOperations.file_entry).Open()))
            {
                Assert.IsFalse(reader.ReadToEnd().Contains("malicious"));
            }
            FileMetadata stored = ZipOperations.GetMetadata(metadata.QuarantinePath, null);
            Assert.AreEqual(path, stored.OriginalPath);
            Assert.AreEqual(HashDetailsHelper.GetHashDetails(path).Md5, stored.MD5HashString);
            Assert.AreEqual(17UL, stored.OriginalFileSize);

        }

        [TestMethod]
        public void CheckFalsePositives_RefusesAnExcludedPath()
        {
            string path = NewFile("tool.exe", "ours", Path.Combine(_root, "excluded"));

            using (var operations = new QuarantineOperations(path))
            {
                Assert.ThrowsException<FalsePositiveDeletionException>(() => operations.CheckFalsePositives(false));
            }
        }

        [TestMethod]
        public void BackupFileStream_ArchivesTheBytes()
        {
            byte[] content = Encoding.UTF8.GetBytes("streamed content");
            FileMetadata metadata;
            using (var operations = new QuarantineOperations("sample.bin", content, QuarantineOperationsFlags.None))
            {
                operations.CheckFalsePositives(false);
                metadata = operations.BackupFileStream(ClientIdentifier.EndPointSecurityAgent);
            }

            Assert.IsTrue(metadata.IsFileStream);
            string restored = Path.Combine(_dir, "sample.bin");
            new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password).Decompress(metadata.QuarantinePath, restored);
            CollectionAssert.AreEqual(content, File.ReadAllBytes(restored));
        }

        [TestMethod]
        public void RestoreFile_PutsTheFileBackButDoesNotOverwriteUnlessAsked()
        {
            string path = NewFile("doc.txt", "original");
            FileMetadata metadata = Backup(path);
            File.Delete(path);

            Restore(path, metadata, false);
            Assert.AreEqual("original", File.ReadAllText(path));

            string custom = Path.Combine(_dir, "elsewhere", "doc.txt");
            Restore(custom, metadata, false);
            Assert.AreEqual("original", File.ReadAllText(custom));

            File.WriteAllText(path, "changed");
            Assert.ThrowsException<Exception>(() => Restore(path, metadata, false));
            Assert.AreEqual("changed", File.ReadAllText(path));
            Restore(path, metadata, true);
            Assert.AreEqual("original", File.ReadAllText(path));
        }

        [TestMethod]
        public void RestoreFile_RefusesAPathThroughASymbolicLink()
        {
            string path = NewFile("doc.txt", "original");
            FileMetadata metadata = Backup(path);
            string link = Path.Combine(_dir, "link");
            new UnixDirectoryInfo(Path.Combine(_root, "excluded")).CreateSymbolicLink(link);

            Assert.ThrowsException<Exception>(() => Restore(Path.Combine(link, "doc.txt"), metadata, false));
            Assert.IsFalse(File.Exists(Path.Combine(_root, "excluded", "doc.txt")));
        }

        [TestMethod]
        public void DeleteFile_RemovesTheFileOrOnlyOneOfItsHardLinks()
        {
            string path = NewFile("gone.exe", "x");
            string other = Path.Combine(_dir, "other-name.exe");
            new UnixFileInfo(path).CreateLink(other);

            using (var operations = new QuarantineOperations(path))
            {
                operations.DeleteFile();
            }
            Assert.IsFalse(File.Exists(path));
            Assert.AreEqual("x", File.ReadAllText(other));

            using (var operations = new QuarantineOperations(other))
            {
                operations.DeleteFile();
            }
            Assert.IsFalse(File.Exists(other));
        }

        [TestMethod]
        public void TerminateProcess_EndsAProcessByPidAndByPath()
        {
            Process byPid = Process.Start("sleep", "30");
            QuarantineOperations.TerminateProcess(byPid.Id);
            Assert.IsTrue(byPid.HasExited);

            string copy = Path.Combine(_dir, "mysleep");
            File.Copy("/bin/sleep", copy);
            new UnixFileInfo(copy).FileAccessPermissions |= FileAccessPermissions.UserExecute;
            Process byPath = Process.Start(copy, "30");
            Thread.Sleep(200);
            QuarantineOperations.TerminateProcess(copy);
            Assert.IsTrue(byPath.WaitForExit(5000));
        }

        [TestMethod]
        public void Import_CopiesAForeignArchiveAndRestoresUnderTheMachineFolder()
        {
            string path = NewFile("foreign.exe", "from another machine");
            var metadata = new FileMetadata
            {
                OriginalPath = @"C:\Users\bob\foreign.exe",
                QuarantinePath = @"C:\ProgramData\Remediation\Quarantine\0123",
                MachineName = "PC1",
                ClientId = ClientIdentifier.NGAV,
                FileSecurity = FileSecurityConverter.MakeAdministratorFileSecurity()
            };
            string archive = Path.Combine(_dir, "export", "0123");
            using (var source = File.OpenRead(path))
            {
                new ZipOperations("0123456789abcdef").Compress(source, archive, metadata);
            }
            string importDir = Path.Combine(_dir, "imported") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(importDir);

            FileMetadata imported = QuarantineImport.Import(archive, "0123456789abcdef", Path.Combine(_dir, "restore") + Path.DirectorySeparatorChar, importDir);

            Assert.AreEqual(Path.Combine(importDir, "0123"), imported.QuarantinePath);
            Assert.IsTrue(File.Exists(imported.QuarantinePath));
            Assert.AreEqual(Path.Combine(_dir, "restore") + Path.DirectorySeparatorChar + @"PC1\C\Users\bob\foreign.exe", imported.OriginalPath);
        }
    }
}
