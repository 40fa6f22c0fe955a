using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ARActivityDetection;
using ARActivityDetection.Detections;
using BackupAndRestoration.DataLayer;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Entities.Rank;
using BackupAndRestoration.Globals.Constants;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Policy;
using BackupAndRestoration.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using static BackupAndRestoration.Globals.Enumerations;

namespace ARActivityDetection.Tests
{
    [TestClass]
    public class ARActivityDetectionTests
    {
        private const string PolicyTemplate = @"{
  'AntiRansomewareEnabled': true,
  'Detections': {
    'Ranking': { 'MaxValueFromPolicy': 10, 'Mode': 'Stop' },
    'TotalModifiedFiles': { 'MaxValueFromPolicy': 1000, 'Mode': 'Stop', 'RangeRanks': [
      { 'Range': { 'Minimum': 1, 'Maximum': 9 }, 'Rank': 0 }, { 'Range': { 'Minimum': 10, 'Maximum': 1000 }, 'Rank': $total } ] },
    'ModifiedSpecificFileType': { 'MaxValueFromPolicy': 1000, 'Mode': 'Stop', 'Extenssions': [ 'docx', 'xlsx', 'pdf', 'txt' ], 'RangeRanks': [
      { 'Range': { 'Minimum': 1, 'Maximum': 2 }, 'Rank': 1 }, { 'Range': { 'Minimum': 3, 'Maximum': 100 }, 'Rank': $types } ] },
    'ModifiedSpecificFolders': { 'MaxValueFromPolicy': 1000, 'Mode': 'Stop', 'RangeRanks': [ { 'Group': 'Documents', 'Points': 2 }, { 'Group': 'Other', 'Points': 0 } ] },
    'MBR': { 'MaxValueFromPolicy': 1000, 'Mode': '$mbrMode', 'RangeRanks': [ { 'Range': { 'Minimum': 1, 'Maximum': 1 }, 'Rank': $mbr } ] },
    'DummyPotFiles': { 'MaxValueFromPolicy': 1, 'Mode': 'Stop', 'RangeRanks': [ { 'Range': { 'Minimum': 1, 'Maximum': 100 }, 'Rank': 10 } ],
      'PolicyExtensionsPerPath': { $decoys } }
  },
  'SilentDetections': { 'Ranking': { 'MaxValueFromPolicy': 10, 'Mode': 'SILENT_MODE' } }
}";

        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ar-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Documents = Path.Combine(Root, "Documents");
        private static readonly List<DetectEventArgs> Detections = new List<DetectEventArgs>();
        private static readonly List<DetectEventArgs> SilentDetections = new List<DetectEventArgs>();
        private static readonly string[] Types = { "docx", "xlsx", "pdf", "txt" };

        [ClassInitialize]
        public static void ClassInitialize(TestContext context)
        {
            Directory.CreateDirectory(Documents);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Documents);
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Root, "Pictures"));
            SQLiteAccess.DatabasePath = Path.Combine(Root, "ar.db");
            ManageBackupActivities.Instance.DetectProcessEvent += (sender, e) => Detections.Add(e);
            ManageBackupSilentActivities.Instance.DetectProcessEvent += (sender, e) => SilentDetections.Add(e);
        }

        [ClassCleanup]
        public static void ClassCleanup()
        {
            Directory.Delete(Root, true);
        }

        [TestMethod]
        public void ManyWatchedFilesInAMinuteRaiseOneRankingDetectionAndAFewRaiseNone()
        {
            ApplyPolicy(total: 4, types: 6);

            Feed(ManageBackupActivities.Instance, Files("101", 12));
            Feed(ManageBackupActivities.Instance, Files("102", 3));

            DetectEventArgs detection = Detections.Single(d => d.DetectProcessData.ProcessID.StartsWith("10"));
            Assert.AreEqual("101", detection.DetectProcessData.ProcessID);
            Assert.AreEqual(TriggerType.Ranking, detection.TriggerType);
            Assert.AreEqual(DetectionMode.Stop, detection.DetectionMode);
            Assert.AreEqual("\"Ranking\"{\"ModifiedSpecificFileType\":[{\"Count\"=4, \"Rank\"=6}],\"TotalModifiedFiles\":[{\"Count\"=10, \"Rank\"=4}]}", detection.DetectionDesc);
            Assert.IsTrue(detection.FirstSighting > 0);
        }

        [TestMethod]
        public void APolicyChangeReachesEveryDetectionAndAnIgnoredDetectionAddsNothing()
        {
            ApplyPolicy(total: 0, types: 0, mbr: 0);
            Feed(ManageBackupActivities.Instance, Files("201", 9).Concat(new[] { Mbr("201") }));
            Assert.IsFalse(Detections.Any(d => d.DetectProcessData.ProcessID == "201"));

            // The MBR write is the tenth event: its rank and the total's reach the maximum together.
            ApplyPolicy(total: 4, types: 0, mbr: 6);
            Feed(ManageBackupActivities.Instance, Files("202", 9).Concat(new[] { Mbr("202") }));
            Assert.AreEqual("\"Ranking\"{\"MBR\":[{\"Count\"=1, \"Rank\"=6}],\"TotalModifiedFiles\":[{\"Count\"=10, \"Rank\"=4}]}",
                Detections.Single(d => d.DetectProcessData.ProcessID == "202").DetectionDesc);

            ApplyPolicy(total: 4, types: 0, mbr: 6, mbrMode: "Ignore");
            Feed(ManageBackupActivities.Instance, Files("203", 9).Concat(new[] { Mbr("203") }));
            Assert.IsFalse(Detections.Any(d => d.DetectProcessData.ProcessID == "203"));
        }

        [TestMethod]
        public void TheSilentManagerRaisesNoDetectionForTheSameEvents()
        {
            ApplyPolicy(total: 4, types: 6);

            Feed(ManageBackupSilentActivities.Instance, Files("301", 12));
            Feed(ManageBackupActivities.Instance, Files("301", 12));

            Assert.AreEqual(0, SilentDetections.Count);
            Assert.AreEqual(1, Detections.Count(d => d.DetectProcessData.ProcessID == "301"));
        }

        [TestMethod]
        public void EachDetectionRanksFromThePolicyRanges()
        {
            var mbr = new DetectMBR(new MBRPolicy { RangeRanks = Ranges(1, 1, 7) }, DetectionType.Ignore);
            Assert.AreEqual(7, Rank(mbr, Mbr("401")));
            Assert.AreEqual(0, Rank(mbr, File("401", "a.docx", 0)));

            var total = new DetectTotalModifiedFiles(new TotalModifiedFilesPolicy { RangeRanks = Ranges(1, 2, 1, 3, 5, 5) }, DetectionType.Ignore);
            Assert.AreEqual(5, Rank(total, Files("402", 3).ToArray()));

            // The minute is a fixed window from its first event: 0, 30 and 59 s count 3; 60 s starts again.
            var perMinute = new DetectModifiedFilesPerMinute(new ModifiedFilesPerMinutePolicy { RangeRanks = Ranges(1, 2, 1, 3, 10, 6) }, DetectionType.Ignore);
            Assert.AreEqual(6, Rank(perMinute, File("403", "a.txt", 0), File("403", "b.txt", 30), File("403", "c.txt", 59)));
            Assert.AreEqual(1, Rank(perMinute, File("403", "d.txt", 60)));

            var fileType = new DetectModifiedSpecificFileType(new ModifiedSpecificFileTypePolicy { Extenssions = { "docx", "xlsx" }, RangeRanks = Ranges(1, 1, 2, 2, 5, 8) }, DetectionType.Ignore);
            Assert.AreEqual(2, Rank(fileType, File("404", "a.docx", 0), File("404", "c.exe", 1), File("404", "b.DOCX", 2)));
            Assert.AreEqual(8, Rank(fileType, File("404", "d.xlsx", 3)));

            var fileTypes = new DetectModifiedDifferentFileTypes(new ModifiedDifferentFileTypesPolicy { RangeRanks = Ranges(1, 1, 1, 2, 5, 4) }, DetectionType.Ignore);
            Assert.AreEqual(4, Rank(fileTypes, File("405", "a.doc", 0), File("405", "b.XLS", 1), File("405", "c.doc", 2)));

            ApplyPolicy(total: 0, types: 0);
            var folders = new DetectModifiedSpecificFolders(ARPolicy.Instance.Detections.ModifiedSpecificFolders, DetectionType.Ignore);
            string desc = null;
            BackupEntity outside = File("406", "c.txt", 2);
            foreach (BackupEntity e in new[] { File("406", "a.txt", 0), File("406", "b.txt", 1), outside })
            {
                e.OriginalPath = e == outside ? e.OriginalPath : Documents;
                folders.Process(null, e);
            }

            Assert.AreEqual(2, folders.CalcRank(null, outside, ref desc));
            StringAssert.Contains(desc, "\"FolderGroup\"=\"Documents\"");
        }

        [TestMethod]
        public void DecoysAreMadeStoredEncryptedWatchedAndRemovedOnStop()
        {
            ApplyPolicy(total: 0, types: 0, decoys: "'Documents/Finance': [ 'docx', 'xlsx', 'pdf', 'png', 'txt', 'csv', 'rtf' ], 'Pictures/Holiday': [ 'txt' ]");

            string folder = Directory.GetDirectories(Documents).Single();
            string[] decoys = Directory.GetFiles(folder).Where(f => !Path.GetFileName(f).StartsWith(".")).ToArray();
            CollectionAssert.AreEquivalent(new[] { ".docx", ".xlsx", ".pdf", ".png", ".txt", ".csv", ".rtf" }, decoys.Select(Path.GetExtension).ToArray());
            Assert.IsFalse(Directory.Exists(Path.Combine(Root, "Pictures")));
            using (ZipArchive docx = ZipFile.OpenRead(decoys.Single(f => f.EndsWith(".docx"))))
            {
                Assert.IsTrue(new StreamReader(docx.GetEntry("word/document.xml").Open()).ReadToEnd().Contains("<w:t>"));
            }

            using (ZipArchive xlsx = ZipFile.OpenRead(decoys.Single(f => f.EndsWith(".xlsx"))))
            {
                Assert.IsNotNull(xlsx.GetEntry("xl/worksheets/sheet1.xml"));
            }

            string pdf = System.IO.File.ReadAllText(decoys.Single(f => f.EndsWith(".pdf")));
            Assert.IsTrue(pdf.StartsWith("%PDF-1.4") && pdf.EndsWith("%%EOF\n"));
            CollectionAssert.AreEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, System.IO.File.ReadAllBytes(decoys.Single(f => f.EndsWith(".png"))).Take(4).ToArray());

            List<Dictionary<string, string>> rows = StoredDecoys();
            Assert.AreEqual(decoys.Length + 1, rows.Count);
            var stored = rows.Select(row =>
            {
                string path = null;
                Assert.IsFalse(row["Path"].Contains(Root));
                Assert.IsTrue(EncryptHelper.TryDecryptString(ref path, row["Path"]));
                return path;
            });
            CollectionAssert.AreEquivalent(decoys.Concat(new[] { folder }).ToArray(), stored.ToArray());

            var write = File("501", Path.GetFileName(decoys[0]), 0);
            write.OriginalPath = folder;
            ManageBackupActivities.Instance.Detection(null, write);
            Assert.IsTrue(Detections.Any(d => d.DetectProcessData.ProcessID == "501" && d.TriggerType == TriggerType.DummyPotFiles));

            SystemState.StopSystem();
            Assert.AreEqual(0, Directory.GetFileSystemEntries(Documents).Length);
            Assert.AreEqual(0, StoredDecoys().Count);
        }

        private static void ApplyPolicy(int total, int types, int mbr = 0, string mbrMode = "Stop", string decoys = "")
        {
            ARPolicy.Instance.UpdatePolicy(PolicyTemplate.Replace("$total", total.ToString()).Replace("$types", types.ToString())
                .Replace("$mbrMode", mbrMode).Replace("$mbr", mbr.ToString()).Replace("$decoys", decoys));
        }

        private static void Feed(BaseManageDetections<BackupAndRestoration.Interfaces.IDetection<BackupEntity>> manager, IEnumerable<BackupEntity> events)
        {
            foreach (BackupEntity e in events)
            {
                manager.Detection(null, e);
            }
        }

        private static int Rank<J, R>(BaseDetection<BackupEntity, J, R> detection, params BackupEntity[] events)
            where J : BaseDetectionPolicy<R>
        {
            string desc = null;
            foreach (BackupEntity e in events)
            {
                detection.Process(null, e);
            }

            return detection.CalcRank(null, events.Last(), ref desc);
        }

        private static List<RangRank<int>> Ranges(params int[] minMaxRank)
        {
            return Enumerable.Range(0, minMaxRank.Length / 3).Select(i => new RangRank<int>
            {
                Range = new Range<int> { Minimum = minMaxRank[i * 3], Maximum = minMaxRank[i * 3 + 1] },
                Rank = minMaxRank[i * 3 + 2],
            }).ToList();
        }

        /// <summary>
        /// count files of the four watched types in a folder that is no shell folder, three seconds apart.
        /// </summary>
        private static IEnumerable<BackupEntity> Files(string pid, int count)
        {
            return Enumerable.Range(0, count).Select(i => File(pid, "file" + i + "." + Types[i % Types.Length], i * 3));
        }

        private static BackupEntity File(string pid, string name, int second)
        {
            return new BackupEntity
            {
                ProcessID = pid,
                ProccessPath = "/usr/bin/p" + pid,
                ProcessCreationTimeStamp = 1714640000000,
                BackupTimeStamp = 1714640000000 + second * 1000L,
                OriginalPath = Path.Combine(Root, "Work"),
                OriginalFileName = name,
                BackupFileName = name + ".bak",
                BackupReason = BackupReason.Write,
            };
        }

        private static BackupEntity Mbr(string pid)
        {
            BackupEntity mbr = File(pid, "sda", 60);
            mbr.BackupFileName = "MBR";
            mbr.OriginalPath = "/dev";
            return mbr;
        }

        private static List<Dictionary<string, string>> StoredDecoys()
        {
            using (var db = new SQLiteAccess())
            {
                return db.ExecuteReader(SQLCommands.GetInternalUsedDirectories);
            }
        }
    }
}
