using System.IO;
using System.Linq;
using InfrastructureTests;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Service.Engine;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace ThreatEmulationServiceTests
{
    /// <summary>
    /// The local database in this process, on a folder of its own (the program's runs use the
    /// default one).
    /// </summary>
    [TestClass]
    public class DatabaseTests
    {
        private static WeldeVel.ThreatEmulation.Service.Database.Database Db()
        {
            SettingsProvider.Instance.StaticPolicy.DataDir = Path.Combine(TestEnvironment.Root, "InProcessData");
            return WeldeVel.ThreatEmulation.Service.Database.Database.Instance;
        }

        [TestMethod]
        public void Verdicts_AreFoundByHash_OnlyBenignOnesServeAsTheCache()
        {
            var db = Db();
            db.InsertVerdict(new MaliciousFileInfo { Sha1 = "A9993E364706816ABA3E25717850C26C9CD0D89D", Path = "/data/clean.pdf", ImageStatus = ImageInfo.ImageStatusEnum.Benign });
            db.InsertVerdict(new MaliciousFileInfo { Sha1 = "84983e441c3bd26ebaae4aa1f95129e5e54670f1", Path = "/data/evil.doc", ImageStatus = ImageInfo.ImageStatusEnum.Malicious });

            var clean = new FileInfo { Sha1 = "a9993e364706816aba3e25717850c26c9cd0d89d" };
            Assert.IsTrue(db.TryGetLocalCacheBenignVerdict(clean));
            Assert.AreEqual(ImageInfo.ImageStatusEnum.Benign, clean.ImageStatus);

            var evil = new FileInfo { Sha1 = "84983e441c3bd26ebaae4aa1f95129e5e54670f1" };
            Assert.IsFalse(db.TryGetLocalCacheBenignVerdict(evil));
            Assert.IsTrue(db.GetStoredInformation(evil));
            Assert.AreEqual(ImageInfo.ImageStatusEnum.Malicious, evil.ImageStatus);
            Assert.AreEqual("/data/evil.doc", db.GetInfections().Single().FilePath);

            Assert.IsFalse(db.GetStoredInformation(new FileInfo { Sha1 = "0000000000000000000000000000000000000000" }));
        }

        [TestMethod]
        public void Uploads_AreCounted_AgainstTheDailyLimits()
        {
            var db = Db();
            var policy = SettingsProvider.Instance.StaticPolicy;
            policy.UploadInterval = 0;
            policy.UploadLimitPerDay = db.GetFileUploadedWithinLastDay().Count + 3;
            policy.UploadLimitPerDayPerType = 2;
            var scheduler = new UploadScheduler();
            scheduler.WaitUntilUploadAllowed(new FileInfo { StrongExt = "pdf" });
            scheduler.WaitUntilUploadAllowed(new FileInfo { StrongExt = "pdf" });
            Assert.ThrowsException<UploadScheduler.UploadLimitReachedException>(() => scheduler.WaitUntilUploadAllowed(new FileInfo { StrongExt = "pdf" }));
            scheduler.WaitUntilUploadAllowed(new FileInfo { StrongExt = "exe" });
            Assert.ThrowsException<UploadScheduler.UploadLimitReachedException>(() => scheduler.WaitUntilUploadAllowed(new FileInfo { StrongExt = "doc" }));
            Assert.AreEqual(2, db.GetFileUploadedWithinLastDay().Count(u => u.Extension == "pdf"));
        }
    }
}
