/*
 * Converts a threat-emulation report into a PDF, using a report template archive and a wkhtmltopdf
 * executable located under an install directory read from the registry. Each conversion extracts
 * the template into a new temp folder and gets the report XML, either by decoding a base64 tar.gz
 * file or by copying an XML file. It then inserts a Document element with the file's details, runs
 * the template's XSLT, writes the XML and the transform output as JavaScript files, and renders
 * ThreatEmulationReport.html to the target PDF. Success means only that the PDF exists afterwards,
 * and the temp folder is deleted in a finally block. The folder and XML paths are kept in instance
 * fields between steps, so calls on one instance must not overlap.
 */
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Xsl;

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud
{
    using File = System.IO.File;

    public class ReportConverter
    {
        private static String _wkhtmlPath
        {
            get
            {
                var installPath =
                    (String)Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey + "\\UIFramework", "InstalledDirectory");
                // The installed directory value may end with a separator or not.
                return Path.Combine(installPath ?? "", "utils", "wkhtmltopdf.exe");
            }
        }

        private string _workingDir;
        private string _tempXml;

        private Type _source = typeof(ReportConverter);

        /// <summary>
        /// The steps must run in this order, because PrepareIs sets _workingDir and _tempXml, which
        /// every later step uses. Exceptions from the preparation steps reach the caller after
        /// cleanup, while rendering errors are logged and show up only as a false result.
        /// </summary>
        public bool ConvertTarToPdf(String base64TarGzReportPath, String fileName, String fileType, long fileSize, String fileMd5,
            String fileSha1, String verdict, String templatePath, String pdfReportPath)
        {
            try
            {
                PrepareIs(templatePath);

                PrepareDataXmlAndSnapshots(base64TarGzReportPath);

                PersonalizeXml(fileName, fileType, fileSize.ToString(), fileMd5, fileSha1, verdict);

                PrepareDataFiles();

                InvokeWkhtmltopdf(pdfReportPath);

                return File.Exists(pdfReportPath);
            }
            finally
            {
                DestroyIs();
            }
        }

        /// <summary>
        /// Same pipeline as ConvertTarToPdf, except that the report XML is copied as it is instead
        /// of being unpacked.
        /// </summary>
        public bool ConvertXmlToPdf(String xmlReportPath, String fileName, String fileType, long fileSize, String fileMd5,
            String fileSha1, String verdict, String templatePath, String pdfReportPath)
        {
            try
            {
                PrepareIs(templatePath);

                PrepareDataXml(xmlReportPath);

                PersonalizeXml(fileName, fileType, fileSize.ToString(), fileMd5, fileSha1, verdict);

                PrepareDataFiles();

                InvokeWkhtmltopdf(pdfReportPath);

                return File.Exists(pdfReportPath);
            }
            finally
            {
                DestroyIs();
            }
        }

        private void InvokeWkhtmltopdf(string pdfReportPath)
        {
            Process process;

            // The tool writes its output into the working folder; that output is copied to the
            // target only after the tool has exited and produced a file.
            var temporaryPdfReportPath = _workingDir + Guid.NewGuid() + ".pdf";

            var psi = new ProcessStartInfo(_wkhtmlPath,
                String.Format(
                    "--disable-external-links  --page-size A4 -O landscape --dpi 300 -B 0 -T 0 -L 0 -R 0 --no-stop-slow-scripts --disable-smart-shrinking --print-media-type --image-quality 100 \"{0}\" \"{1}\"",
                    _workingDir + @"ThreatEmulationReport.html", temporaryPdfReportPath));
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                // Deleting an old target first means a PDF left from an earlier run can't make a
                // failed run pass the File.Exists check in the callers.
                if (File.Exists(pdfReportPath)) File.Delete(pdfReportPath);

                process = Process.Start(psi);
                // The tool is given 60 seconds, then killed; a killed run produces no output, and a
                // missing PDF is handled by the existence check below.
                if (!process.WaitForExit(60000)) { process.Kill(); return; }

                if (!File.Exists(temporaryPdfReportPath)) return;

                using (var inputStream = new FileStream(temporaryPdfReportPath, FileMode.Open, FileAccess.Read,
                                                        FileShare.None))
                using (var outputStream = new FileStream(pdfReportPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    Utilities.ReadStreamWriteStream(inputStream, false, outputStream, true, out _, out _);


                File.Delete(temporaryPdfReportPath);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller learns the outcome only from
                // whether the PDF exists.
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error,
                                                        "Error converting report to PDF: {0}",
                                                        pdfReportPath);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
            }
        }

        /// <summary>
        /// The XSLT comes from the extracted template's data folder and transforms the report XML
        /// into an XSL-FO file. Both texts are then written as one-line JavaScript assignments in
        /// LinuxXML.js and LinuxXMLData.js, e.g. the text it's is stored as it\'s inside
        /// linux_XML_no_lines='...'.
        /// </summary>
        private void PrepareDataFiles()
        {
            var tempXslFo = _workingDir + Guid.NewGuid() + ".xslfo";

            var xslt = new XslCompiledTransform();
            xslt.Load(Path.Combine(_workingDir, "data", "ThreatEmulation_XSLT.xsl"));
            xslt.Transform(_tempXml, tempXslFo);

            // Backslashes and apostrophes are escaped and line breaks removed because the content
            // goes into a single-quoted JavaScript string literal.
            var dataXml = File.ReadAllText(_tempXml).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
            File.WriteAllText(Path.Combine(_workingDir, "data", "LinuxXML.js"), String.Format("linux_XML_no_lines='{0}';", dataXml));

            var dataXslFo = File.ReadAllText(tempXslFo).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
            File.WriteAllText(Path.Combine(_workingDir, "data", "LinuxXMLData.js"), String.Format("linux_dataXML='{0}';", dataXslFo));
        }

        private void PersonalizeXml(String fileName, String fileType, String fileSize, String fileMd5,
            String fileSha1, String verdict)
        {
            var xml = File.ReadAllText(_tempXml);

            var filenfo = String.Format(
                "<Document><FileName>{0}</FileName><FileType>{1}</FileType><Md5>{2}</Md5><Sha1>{3}</Sha1><FileSize>{4}</FileSize><Verdict>{5}</Verdict></Document>",
                System.Security.SecurityElement.Escape(fileName), fileType, fileMd5, fileSha1, fileSize, verdict);
            // The details are inserted before the first <reportDate> tag; if the XML has none,
            // IndexOf returns -1 and Insert throws. Only fileName is XML-escaped (a&b becomes
            // a&amp;b), and the other values are inserted as given.
            xml = xml.Insert(xml.IndexOf(@"<reportDate>"), filenfo);

            File.WriteAllText(_tempXml, xml);
        }

        private void PrepareDataXml(string xmlReportPath)
        {
            File.Copy(xmlReportPath, _tempXml);
        }

        private void PrepareDataXmlAndSnapshots(String base64TarGzReportPath)
        {
            var base64 = File.ReadAllText(base64TarGzReportPath);
            // Only the text before the first '|' is decoded as base64, e.g. "AAAA|rest" keeps
            // "AAAA".
            if (base64.IndexOf('|') != -1)
                base64 = base64.Substring(0, base64.IndexOf('|'));
            var data = Convert.FromBase64String(base64);

            var tarGzPath = _workingDir + Guid.NewGuid() + ".tar.gz";
            File.WriteAllBytes(tarGzPath, data);

            ZipHelper.ExtractArchive(tarGzPath, _workingDir);
            // The archive must hold an entry named xmlData at its root, which becomes the working
            // XML file.
            File.Move(_workingDir + @"xmlData", _tempXml);
        }

        private void PrepareIs(String ISfilePath)
        {
            // A new GUID folder keeps each conversion's files apart. The trailing separator lets
            // later steps build paths by plain concatenation, such as _workingDir + "xmlData".
            _workingDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            _tempXml = _workingDir + Guid.NewGuid() + ".xml";

            if (!Directory.Exists(_workingDir)) Directory.CreateDirectory(_workingDir);

            ZipHelper.ExtractArchive(ISfilePath, _workingDir);
        }

        private void DestroyIs()
        {
            // Removes the whole temp tree, including the extracted template, the decoded archive
            // and any temporary PDF. A failed delete is ignored, so cleanup can't replace the
            // conversion's result or exception.
            if ((_workingDir != null) && Directory.Exists(_workingDir))
                try
                {
                    Directory.Delete(_workingDir, true);
                }
                catch
                {
                }
        }
    }
}
