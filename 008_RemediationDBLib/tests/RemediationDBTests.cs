using System;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationDBLibTests
{
    [TestClass]
    public class RemediationDBTests
    {
        private string _dir;

        [TestInitialize]
        public void Setup()
        {
            _dir = Path.Combine(Path.GetTempPath(), "remdb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            RemediationDB.Initialize(_dir, Path.Combine(_dir, "Backup"), Path.Combine(_dir, "Corrupted"));
        }

        [TestCleanup]
        public void Cleanup()
        {
            Directory.Delete(_dir, true);
        }

        private string DbFile => Path.Combine(_dir, "RemediationDB.sdf");

        private string Sql(string sql)
        {
            using (var connection = new SqlCeConnection("Data Source = " + DbFile))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                return command.ExecuteScalar()?.ToString();
            }
        }

        private static long Id(ClientIdentifier client, int n) => ((long)(int)client << 32) + n;

        private static void AddQuarantine(RemediationDB db, long id, string path, string incident, byte[] md5, ulong size, DateTime when)
        {
            db.AddRequest(new Request { Id = id, Type = RequestType.Quarantine, Status = RequestStatus.Finished, DateTime = when });
            db.AddRequest(new QuarantineRequest { RequestId = id, IncidentId = incident, FilePath = path, Flags = QuarantineFlags.Remediate });
            db.AddRequest(new Quarantine { RequestId = id, ArchivePath = "a" + id, ArchiveSize = size, MD5 = new Binary(md5), Size = size, LastModificationTime = when, ClientID = ClientIdentifier.NGAV });
        }

        [TestMethod]
        public void ConfigureDB_CreatesTheDatabaseAtTheCurrentVersion()
        {
            RemediationDB.ConfigureDB();

            Assert.IsTrue(File.Exists(DbFile));
            Assert.AreEqual("2", Sql("SELECT Value FROM MetaDataInfo WHERE [Key] = 2"));
        }

        [TestMethod]
        public void Requests_AreStoredUpdatedAndFoundByClientAndState()
        {
            RemediationDB.ConfigureDB();
            var received = DateTime.UtcNow.AddMinutes(-1);
            using (var db = new RemediationDB())
            {
                db.AddRequest(new Request { Id = Id(ClientIdentifier.NGAV, 1), Type = RequestType.Delete, Status = RequestStatus.InProgress, DateTime = DateTime.UtcNow });
                db.AddRequest(new DeletionRequest { RequestId = Id(ClientIdentifier.NGAV, 1), FilePath = "/x", IgnoreReputation = true });
                db.AddRequest(new Request { Id = Id(ClientIdentifier.NGAV, 7), Type = RequestType.Quarantine, Status = RequestStatus.Scheduled, DateTime = DateTime.UtcNow });
                db.AddRequest(new Request { Id = Id(ClientIdentifier.EventProcessor, 9), Type = RequestType.Restore, Status = RequestStatus.Finished, DateTime = DateTime.UtcNow });
                db.Submit();

                db.UpdateRequestStatusAndSubmit(new RequestInfo { RequestId = Id(ClientIdentifier.NGAV, 1), Status = RequestStatus.Finished, ReceivedTime = received, CompletedTime = DateTime.UtcNow });
            }

            using (var db = new RemediationDB())
            {
                Request request;
                db.GetRequest(Id(ClientIdentifier.NGAV, 1), out request);
                Assert.AreEqual("/x", request.DeletionRequest.FilePath);
            }
            Assert.AreEqual(RequestStatus.Finished, RemediationDB.GetRequest(Id(ClientIdentifier.NGAV, 1)).Status);
            Assert.AreEqual(7, RemediationDB.GetClientLastRequestId(ClientIdentifier.NGAV) & 0xFFFF);
            CollectionAssert.AreEqual(new[] { Id(ClientIdentifier.NGAV, 7) }, RemediationDB.GetUnfinishedRequests().Select(r => r.Id).ToArray());
            CollectionAssert.AreEqual(new[] { Id(ClientIdentifier.NGAV, 1) }, RemediationDB.GetRequestsList(received.AddSeconds(-1)));
            Assert.AreEqual(3, RemediationDB.GetRequestsList().Length);
            Assert.ThrowsException<Exception>(() => RemediationDB.GetRequest(Id(ClientIdentifier.NGAV, 2)));
        }

        [TestMethod]
        public void Quarantines_AreFoundByIncidentPathHashQuotaAndExpiry()
        {
            RemediationDB.ConfigureDB();
            long old = Id(ClientIdentifier.NGAV, 1), recent = Id(ClientIdentifier.NGAV, 2), deleted = Id(ClientIdentifier.NGAV, 3);
            using (var db = new RemediationDB())
            {
                AddQuarantine(db, old, "/data/a.exe", "inc1", new byte[] { 1, 2 }, 100, DateTime.UtcNow.AddDays(-40));
                AddQuarantine(db, recent, "/data/b.exe", "inc1", new byte[] { 3, 4 }, 50, DateTime.UtcNow.AddDays(-1));
                AddQuarantine(db, deleted, "/data/a.exe", null, new byte[] { 1, 2 }, 70, DateTime.UtcNow.AddDays(-50));
                db.AddRequest(new ProcessTerminationRequest { RequestId = recent, Pid = 10, Path = "/data/b.exe", IncidentId = "inc1" });
                db.AddRequest(new ProcessTerminationRequest { RequestId = recent, Pid = 11, Path = "/data/b.exe", IncidentId = "inc1" });
                db.Submit();

                Quarantine quarantine;
                db.GetQuarantine(deleted, out quarantine);
                quarantine.DeleteId = 99;
                db.Submit();
            }

            CollectionAssert.AreEquivalent(new[] { old, recent }, RemediationDB.GetQuarantineListByIncidentId("inc1"));
            CollectionAssert.AreEquivalent(new[] { deleted }, RemediationDB.GetQuarantineListByIncidentId(null));
            CollectionAssert.AreEquivalent(new[] { old, deleted }, RemediationDB.GetQuarantieListByPath("/data/a.exe"));
            CollectionAssert.AreEquivalent(new[] { old, deleted }, RemediationDB.GetQuarantieListByMD5(new Binary(new byte[] { 1, 2 })));
            CollectionAssert.AreEqual(new[] { recent, recent }, RemediationDB.GetProcessTerminations("inc1"));
            CollectionAssert.AreEquivalent(new[] { old, recent }, RemediationDB.GetNotDeletedQuarantineList());
            Assert.AreEqual(3, RemediationDB.GetQuarantieList().Length);
            Assert.AreEqual(150, RemediationDB.GetQuarantineSize());
            CollectionAssert.AreEqual(new[] { old }, RemediationDB.GetQuarantineExpiredIds(30));
            // Oldest first, until the sizes pass the quota.
            CollectionAssert.AreEqual(new[] { old }, RemediationDB.GetQuarantineListByQuota(99).ToArray());
            CollectionAssert.AreEqual(new[] { old, recent }, RemediationDB.GetQuarantineListByQuota(100).ToArray());
        }

        [TestMethod]
        public void ConfigureDB_UpgradesAVersion0Database()
        {
            RemediationDB.ConfigureDB();
            Sql("DROP TABLE ProcessTerminationRequest");
            Sql("ALTER TABLE Request DROP COLUMN ReceivedTime");
            Sql("ALTER TABLE Request DROP COLUMN CompletedTime");
            Sql("DELETE FROM MetaDataInfo");
            Sql("INSERT INTO Request (Id, Type, Status, DateTime) VALUES (5, 0, 4, '2020-01-01 00:00:00')");

            RemediationDB.ConfigureDB();

            Assert.AreEqual("2", Sql("SELECT Value FROM MetaDataInfo WHERE [Key] = 2"));
            Assert.AreEqual(RequestStatus.Finished, RemediationDB.GetRequest(5).Status);
            Assert.AreEqual(0, RemediationDB.GetProcessTerminations("x").Length);
            Assert.IsFalse(Directory.Exists(Path.Combine(_dir, "Backup")));
        }

        [TestMethod]
        public void ConfigureDB_RecreatesACorruptDatabase()
        {
            File.WriteAllText(DbFile, new string('x', 4096));

            RemediationDB.ConfigureDB();

            Assert.IsTrue(File.Exists(Path.Combine(_dir, "Corrupted", "OriginalRemediationDB.sdf")));
            Assert.IsTrue(RemediationDB.WasDBRepaired());
            Assert.AreEqual(0, RemediationDB.GetRequestsList().Length);
            Assert.AreEqual("2", Sql("SELECT Value FROM MetaDataInfo WHERE [Key] = 2"));
        }
    }
}
