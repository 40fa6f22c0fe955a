using System;
using System.Diagnostics;
using System.IO;
using EPNetDAF;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace InfrastructureTests
{
    using File = System.IO.File;

    [TestClass]
    public class ReportTests
    {
        [TestMethod]
        public void XmlReportBecomesPdf()
        {
            // The UI framework's folder holds utils/wkhtmltopdf.exe: here the system's wkhtmltopdf.
            string installed = Path.Combine(TestEnvironment.Root, "UIFramework");
            Directory.CreateDirectory(Path.Combine(installed, "utils"));
            Process.Start("ln", "-s /usr/bin/wkhtmltopdf \"" + Path.Combine(installed, "utils", "wkhtmltopdf.exe") + "\"").WaitForExit();
            Utilities.WriteSoftwareRegistryKeyValue(Utilities.EPRegKey + "\\UIFramework", "InstalledDirectory", installed);
            string xml = Path.Combine(TestEnvironment.Root, "report.xml");
            File.WriteAllText(xml, "<report><reportDate>2024-01-01</reportDate><ThreatType>Trojan</ThreatType></report>");
            string pdf = Path.Combine(TestEnvironment.Root, "report.pdf");

            bool converted = new ReportConverter().ConvertXmlToPdf(xml, "invoice.exe", "exe", 2048, "md5", "sha1", "Malicious",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportTemplate.zip"), pdf);

            Assert.IsTrue(converted);
            StringAssert.StartsWith(File.ReadAllText(pdf), "%PDF");
        }

        [TestMethod]
        public void SummaryReportFillsMalwareActionAndDetectedOn()
        {
            var pc = new PolicyContainer(TestEnvironment.TePolicyXml("new_reports=enabled"), ePAC.GUIDB, ePolicyType.TE_POLICY);
            Assert.AreEqual(SettingsProvider.PolicyUpdateResultEnum.Applied, SettingsProvider.Instance.ApplyPolicy(pc));
            try
            {
                string content = Path.Combine(TestEnvironment.Root, "summary", "json");
                Directory.CreateDirectory(content);
                File.WriteAllText(Path.Combine(content, "classification.js"), "var classificationJSON = [ \"Trojan.Downloader\" ];");
                File.WriteAllText(Path.Combine(content, "tech_dtls.js"),
                    "[{\n\"name\" : \"Win10 64b\",\n\"image\" : \"e1\",\n\"verdict\" : \"Malicious\"\n},{\n\"name\" : \"Win7\",\n\"image\" : \"e2\",\n\"verdict\" : \"Benign\"\n}]");
                var file = new MaliciousFileInfo { Path = "/tmp/invoice.exe", SummaryReportId = Guid.NewGuid(), SummaryReportPath = Path.Combine(TestEnvironment.Root, "summary.zip") };
                new FastZip().CreateZip(file.SummaryReportPath, Path.GetDirectoryName(content), true, null);

                file.FillPropertiesFromReport();

                Assert.AreEqual("Trojan.Downloader", file.MalwareAction);
                Assert.AreEqual("Win10 64b;", file.DetectedOn);
            }
            finally
            {
                SettingsProvider.Instance.ApplyDefaultTEPolicy();
            }
        }
    }
}
