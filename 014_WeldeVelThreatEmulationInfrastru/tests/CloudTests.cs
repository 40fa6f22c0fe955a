using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetDAF;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;
using ReportType = WeldeVel.ThreatEmulation.Infrastructure.Cloud.Misc.ReportType;

namespace InfrastructureTests
{
    using File = System.IO.File;

    /// <summary>
    /// The cloud client against the TE cloud stand-in (stubs/TECloud), found through the policy.
    /// </summary>
    [TestClass]
    public class CloudTests
    {
        private static readonly Guid PdfReportId = Guid.NewGuid();
        private static string _folder;
        private static Process _server;
        private static MaliciousFileInfo _malicious, _benign, _unknown;

        [ClassInitialize]
        public static void StartCloud(TestContext context)
        {
            _folder = Path.Combine(TestEnvironment.Root, "tecloud");
            Directory.CreateDirectory(Path.Combine(_folder, "reports"));
            File.WriteAllText(Path.Combine(_folder, "reports", PdfReportId + ".pdf"), "%PDF-1.4 report");
            _malicious = SampleFile("malicious", "MZ malicious sample");
            _benign = SampleFile("benign", "MZ benign sample");
            _unknown = SampleFile("unknown", "MZ never seen sample");
            var table = new Dictionary<string, object>
            {
                { _malicious.Sha1, new { verdict = "malicious", confidence = "High", severity = "Critical", pdf_report = PdfReportId.ToString() } },
                { _benign.Sha1, new { verdict = "benign" } },
                { _unknown.Sha1, new { verdict = "malicious", confidence = "Medium", severity = "Medium", after_upload = true } }
            };
            File.WriteAllText(Path.Combine(_folder, "verdicts.json"), JsonConvert.SerializeObject(table));

            int port = FreePort();
            _server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TECloud", "tecloud-server"), _folder, port)) { UseShellExecute = false });
            WaitForPort(port);

            string address = string.Format("http://127.0.0.1:{0}/tecloud/api/v1/file/", port);
            var policy = new PolicyContainer(TestEnvironment.TePolicyXml("", address), ePAC.GUIDB, ePolicyType.TE_POLICY);
            Assert.AreEqual(SettingsProvider.PolicyUpdateResultEnum.Applied, SettingsProvider.Instance.ApplyPolicy(policy));
            UseSites(new LoadManager.InspectionSite(LoadManager.InspectionSiteTypeEnum.GlobalCloud, "", SettingsProvider.Instance.TePolicy.EmulationEnvironment.CloudServerAddress));
            Emulator.Instance.KickStart();
        }

        [ClassCleanup]
        public static void StopCloud()
        {
            Emulator.Instance.ShutDown();
            _server.Kill();
            _server.WaitForExit();
            SettingsProvider.Instance.ApplyDefaultTEPolicy();
        }

        [TestMethod]
        public void QueryAnswersKnownMaliciousBenignAndUnknownFiles()
        {
            Assert.AreEqual(QueryResultEnum.MaliciousByTe, Query(_malicious));
            Assert.AreEqual(ImageInfo.ImageStatusEnum.Malicious, _malicious.ImageStatus);
            Assert.AreEqual(VerdictConfidenceEnum.High, _malicious.VerdictConfidence);
            Assert.AreEqual(LogConvertorSeverity.Critical, _malicious.Severity);
            Assert.AreEqual(PdfReportId, _malicious.PdfReportId);

            Assert.AreEqual(QueryResultEnum.BenignByTe, Query(_benign));
            Assert.AreEqual(ImageInfo.ImageStatusEnum.Benign, _benign.ImageStatus);

            Assert.AreEqual(QueryResultEnum.NotFound, Query(_unknown));
        }

        [TestMethod]
        public void UploadedFileGetsTheCloudsVerdict()
        {
            var file = SampleFile("uploaded", "MZ never seen sample");
            Emulator.Instance.Upload(file, null);

            Assert.AreEqual(1, file.TimesUploaded);
            CollectionAssert.AreEqual(File.ReadAllBytes(file.BackupPath), File.ReadAllBytes(Path.Combine(_folder, "uploads", file.Sha1)));
            Assert.AreEqual(QueryResultEnum.Pending, Query(file));
            Assert.AreEqual(QueryResultEnum.MaliciousByTe, Query(file));
            Assert.AreEqual(ImageInfo.VerdictSourceEnum.RemoteEmulation, file.VerdictSource);
            Assert.AreEqual(VerdictConfidenceEnum.Medium, file.VerdictConfidence);
        }

        [TestMethod]
        public void ReportIsDownloadedToTheReportPath()
        {
            var file = SampleFile("report", "MZ malicious sample");
            Assert.AreEqual(QueryResultEnum.MaliciousByTe, Query(file));
            file.PdfReportPath = Path.Combine(_folder, "downloaded.pdf");

            Emulator.Instance.DownloadReport(file, ReportType.Pdf);

            Assert.AreEqual("%PDF-1.4 report", File.ReadAllText(file.PdfReportPath));
        }

        [TestMethod]
        public void FailedSiteIsSetAsideAndTheNextOneUsed()
        {
            var cloud = LoadManager.Instance.CurrentInspectionSite;
            // Appliances come first in the pool; nothing listens on this one.
            UseSites(new LoadManager.InspectionSite(LoadManager.InspectionSiteTypeEnum.Appliance, "", "127.0.0.1"), cloud);
            var file = SampleFile("failover", "MZ benign sample");
            try
            {
                Assert.AreEqual(LoadManager.InspectionSiteTypeEnum.Appliance, LoadManager.Instance.CurrentInspectionSite.InspectionSiteType);
                Assert.ThrowsException<WebException>(() => Query(file));
                LoadManager.Instance.ReportCloudInteractionResult(file, LoadManager.CloudInteractionEnum.ConnectionFailure);

                Assert.AreEqual(cloud.ServerUrlBase, LoadManager.Instance.CurrentInspectionSite.ServerUrlBase);
                Assert.AreEqual(QueryResultEnum.BenignByTe, Query(file));
            }
            finally
            {
                UseSites(cloud);
            }
        }

        private static QueryResultEnum Query(FileInfo file)
        {
            QueryResultEnum te, av, tex;
            Emulator.Instance.Query(file, null, out te, out av, out tex);
            return te;
        }

        private static void UseSites(params LoadManager.InspectionSite[] sites)
        {
            LoadManager.Instance.ClearInspectionSites();
            foreach (var site in sites)
                LoadManager.Instance.AddInspectionSite(site.InspectionSiteType, site.ServerAddress, site.Secret);
            LoadManager.Instance.OrganizeInspectionSitePool(LoadManager.LoadManagerMode.AppliancePoolWithFallback);
        }

        private static MaliciousFileInfo SampleFile(string name, string content)
        {
            string path = Path.Combine(TestEnvironment.Root, name + ".exe");
            File.WriteAllText(path, content);
            string md5, sha1;
            using (var stream = File.OpenRead(path))
                Utilities.CalcStreamHashes(stream, out md5, out sha1);
            return new MaliciousFileInfo { Name = name + ".exe", Path = path, BackupPath = path, Md5 = md5, Sha1 = sha1, StrongExt = "exe" };
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            Assert.Fail("The TE cloud stand-in did not start");
        }
    }
}
