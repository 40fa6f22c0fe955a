/*
 * Models a file flagged as malicious, with its verdict, enforcement outcome and report paths, and
 * fills two text fields, MalwareAction and DetectedOn, from a downloaded report on demand.
 * FillPropertiesFromReport picks one of two paths. When settings enable new reports and a summary
 * path is set, it unzips the summary archive into a folder named by SummaryReportId and reads two
 * JS files with regular expressions. Otherwise it base64-decodes the tar report text into a temp
 * archive, extracts it into a folder named by TarReportId and reads XML nodes. Each path removes
 * its temporary files in a finally block, and fields that are already non-null are never
 * overwritten. Subclasses for sandboxed-process, browser-extension and SA sources each supply
 * their own protection name, and ProcessInformation is a separate serializable record describing a
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Globals;
using EPNetDAF;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;

using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace WeldeVel.ThreatEmulation.Infrastructure.File
{
    /// <summary>
    /// Under DataContract serialization only members marked DataMember are written, so Severity,
    /// IsSignedByTrustedVendor, DetectedOn and MalwareAction do not survive a round trip.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class MaliciousFileInfo:FileInfo 
    {
        /// <summary>
        /// The twelve base names number 0 to 11 in order, from Unknown = 0 to ApplianceNoReport =
        /// 11; the second group are aliases sharing those numbers, so inserting or reordering a
        /// base name shifts every alias with it.
        /// </summary>
        [DataContract]
        public enum PdfReportGenResultEnum
        {
            Unknown,
            CloudCachePdfReport, 
            CloudUploadPdfReport,
            CloudReupload1Report,
            CloudReupload2Report,
            CloudReupload3Report,
            CloudTarReport,
            CloudXmlReport,
            CloudNoReport,
            ApplianceTarReport,
            ApplianceXmlReport,
            ApplianceNoReport,
            // The service's (012) names for the same results.
            PdfAlreadyPresent = CloudCachePdfReport,
            /// <summary>
            /// Each alias equals the number of the name it is set to, e.g.
            /// PdfAlreadyPresentReUploaded1 is 2 because CloudUploadPdfReport is 2.
            /// </summary>
            PdfAlreadyPresentReUploaded1 = CloudUploadPdfReport,
            PdfAlreadyPresentReUploaded2 = CloudReupload1Report,
            PdfAlreadyPresentReUploaded3 = CloudReupload2Report,
            PdfAlreadyPresentReUploadedMore = CloudReupload3Report,
            PdfGeneratedFromTarByThreatEmulation = CloudTarReport,
            PdfGeneratedFromXmlByThreatEmulation = CloudXmlReport,
            PdfGenerationFailed = CloudNoReport,
            PdfGeneratedFromTarByThreatEmulationFromHorizon = ApplianceTarReport,
            PdfGeneratedFromXmlByThreatEmulationFromHorizon = ApplianceXmlReport,
            PdfGenerationFailedFromHorizon = ApplianceNoReport
        }

        /// <summary>
        /// Passed as the source type to every log call in this class.
        /// </summary>
        private static System.Type _source = typeof(MaliciousFileInfo);

        // for ntp - severity of the file - malicious /suspicious /benign. General - malicious
        public LogConvertorSeverity Severity { get; set; }
        // for ntp - classification of bot - from cloud report - such as trojan / downloader, from the antex json - BOT
        [DataMember]
        public VerdictConfidenceEnum VerdictConfidence { get; set; }
        // file enforcement action, extracted from the event - for quarantine event -> "quarantine" 
        [DataMember]
        public EnforcementActionEnum EnforcementActionRequested { get; set; }
        // file enforcement action result - from RC
        [DataMember]
        public bool IsEnforcementSuccessful { get; set; }
        // clean file id, to communicate with RC - from RC after sent. needed for quarantine
        [DataMember]
        public long QuarantineId { get; set; }
        // signed by a vendor the reputation service trusts (012's file monitor)
        public bool IsSignedByTrustedVendor { get; set; }
        // folder name to save the report in
        [DataMember]
        public string ReportDir { get; set; }
        // XML file path- we save the file in the folder
        [DataMember]
        public string XmlReportPath { get; set; }
        // Tar file path- we save the file in the folder
        [DataMember]
        public string TarReportPath { get; set; }
        // Pdf file path - pdf report, taken from the cloud or created by us
        [DataMember]
        public string PdfReportPath { get; set; }
        // combined report path, new report from the cloud
        [DataMember]
        public string SummaryReportPath { get; set; }
        // indicate result of file processing (enforcement and report)
        [DataMember]
        public PdfReportGenResultEnum ReportGenerationResult { get; set; }

        // from a previous version file reject uses this
        public string DetectedOn = null;
        /// <summary>
        /// Null means "not read yet": FillPropertiesFromReport reads only null fields, and the
        /// readers store an empty string when the data is missing or unreadable, so a later call
        /// does not retry. If extraction itself fails, both fields stay null and the next call
        /// tries again.
        /// </summary>
        public string MalwareAction = null;

        /// <summary>
        /// A new Guid is created for every object built through its constructor.
        /// </summary>
        [DataMember]
        public Guid IncidentId = Guid.NewGuid();

        /// <summary>
        /// SummaryReportId and TarReportId name the temporary extraction folders created beside
        /// their report files.
        /// </summary>
        [DataMember]
        public Guid XmlReportId = Guid.Empty;
        [DataMember]
        public Guid PdfReportId = Guid.Empty;
        [DataMember]
        public Guid TarReportId = Guid.Empty;
        [DataMember]
        public Guid SummaryReportId = Guid.Empty;

        // verdict wish - only from the reject
        [DataMember]
        public string ProtectionNameOverride { get; set; }

        /// <summary>
        /// A non-null override wins even when it is empty; otherwise the name is "Gen.SB." plus
        /// GetFileType, e.g. "Gen.SB.exe" when the type is "exe".
        /// </summary>
        public override string GetProtectionName
        {
            get
            {
                if (ProtectionNameOverride!=null)
                    return ProtectionNameOverride;

                return  string.Format("Gen.SB.{0}", GetFileType);
            }
        }


        /// <summary>
        /// Returns true only when the summary archive exists, the target folder could be recreated,
        /// extraction did not throw and at least one entry came out. Every failure is logged and
        /// returns false.
        /// </summary>
        private bool ExtractSummaryReport(string folderToExtract)
        {
            if(!System.IO.File.Exists(SummaryReportPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Summary report doen't exist for file: {0}", Path);
                return false;
            }
 
            try
            {
                // Clearing the folder first means the emptiness check below reflects only this
                // extraction and not files left by an earlier run.
                if (Directory.Exists(folderToExtract))
                    Directory.Delete(folderToExtract, true);;
                
                Directory.CreateDirectory(folderToExtract);
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while creating a folder: {0}. {1}", folderToExtract, exception.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                return false;
            }

            try
            {
                ZipHelper.ExtractArchive(SummaryReportPath, folderToExtract);
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while extracting report to folder: {0}. {1}", folderToExtract, exception.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                return false;
            }
            // An archive that extracts to nothing counts as failure, so the caller reads no JS
            // files.
            return Directory.GetFileSystemEntries(folderToExtract).Length != 0;
        }

        /// <summary>
        /// Captures the quoted text after "classificationJSON = [". Because the greedy (.+) does
        /// not cross a newline, it runs to the last quote on that line: ["Trojan"] gives Trojan,
        /// while ["a","b"] gives a","b. A missing file or a read error sets MalwareAction to an
        /// empty string.
        /// </summary>
        private void ReadMalwareActionFromJS(string jsPath)
        {
            if (!System.IO.File.Exists(jsPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Classification.js file doen't exist");
                MalwareAction = String.Empty;
                return;
            }

            try
            {
                string content = System.IO.File.ReadAllText(jsPath);
                Match m = Regex.Match(content, "classificationJSON\\s*=\\s*\\[\\s*\"(.+)\"", RegexOptions.IgnoreCase);
                // With no match, Groups[1] is unsuccessful and its text is empty, so MalwareAction
                // becomes "" rather than null.
                MalwareAction = m.Groups[1].ToString();
            }
            catch (Exception exception)
            {
                MalwareAction = String.Empty;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while reading malware action. {0}", exception.ToString());
            }
        }

        /// <summary>
        /// Collects every "name" value whose entry has a Malicious verdict. Since \s* may span
        /// newlines, the verdict may sit one line below the name, with one arbitrary line between
        /// them. The spacing must be exactly " : ", and IgnoreCase also accepts "malicious". Two
        /// hits, Win7 and WinXP, give "Win7;WinXP;", and no hit gives "".
        /// </summary>
        private void ReadDetectedOnFromJS(string jsPath)
        {
            if (!System.IO.File.Exists(jsPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "tech_dtls.js file doen't exist");
                DetectedOn = String.Empty;
                return;
            }

            try
            {
                string content = System.IO.File.ReadAllText(jsPath);
                Match m = Regex.Match(content, "\"name\" : \"(.*)\",\\s*.*\\s*\"verdict\" : \"Malicious\"", RegexOptions.IgnoreCase);
                DetectedOn = String.Empty;

                while (m.Success)
                {
                    // The Group is appended through its string form, i.e. the captured name.
                    DetectedOn += m.Groups[1];
                    DetectedOn += ";";

                    m = m.NextMatch();
                }
            }
            catch (Exception exception)
            {
                DetectedOn = String.Empty;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while reading 'DetectedOn' field. {0}", exception.ToString());
            }
        }

        /// <summary>
        /// Extracts the summary archive into a sibling folder named by SummaryReportId, then reads
        /// only the fields that are still null. On failed extraction it returns early and leaves
        /// them null, and the finally block removes the folder in every case.
        /// </summary>
        private void FillPropertiesFromNewReport()
        {
            string reportFolderName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SummaryReportPath), SummaryReportId.ToString());

            try
            {
                if (!ExtractSummaryReport(reportFolderName))
                    return;

                if (MalwareAction == null)
                {
                   string classificationJs = System.IO.Path.Combine(reportFolderName, "json", "classification.js");
                   ReadMalwareActionFromJS(classificationJs);
                }

                if (DetectedOn == null)
                {
                    string techDtlsJs = System.IO.Path.Combine(reportFolderName, "json", "tech_dtls.js");
                    ReadDetectedOnFromJS(techDtlsJs);
                }
            }
            finally
            {
                // A cleanup failure is only logged and not rethrown, so the caller continues even
                // if the folder remains.
                try
                {
                    if (Directory.Exists(reportFolderName))
                        Directory.Delete(reportFolderName, true);
                }
                catch (Exception exception)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while deleting a folder: {0}. {1}", reportFolderName, exception.ToString());
                }
            }
        }
 

        /// <summary>
        /// The tar report is stored as base64 text, optionally followed by '|' and a trailer. The
        /// text is cut at the first '|', decoded and written to tempTarGz, e.g. "AAAA|xyz" keeps
        /// "AAAA", which decodes to three bytes. Bad base64 or an I/O error is logged and returns
        /// false.
        /// </summary>
        private bool DecodeOldReportTgz(string tempTarGz)
        {
            try
            {
                string tgzData = System.IO.File.ReadAllText(TarReportPath);
                if (tgzData.IndexOf('|') != -1)
                    tgzData = tgzData.Substring(0, tgzData.IndexOf('|'));	// Ignore RC footer

                byte[] data = System.Convert.FromBase64String(tgzData);
                System.IO.File.WriteAllBytes(tempTarGz, data);
                return true;
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while decoding report to file: {0}. {1}",tempTarGz,exception.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                return false;
            }
        }
    
        /// <summary>
        /// Follows the same steps as ExtractSummaryReport, applied to the decoded archive: recreate
        /// the folder, extract, and succeed only when at least one entry exists.
        /// </summary>
        private bool ExtractOldTgzReport(string tgz, string folderToExtract)
        {
            if(!System.IO.File.Exists(tgz))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Summary report doen't exist for file: {0}", Path);
                return false;
            }
 
            try
            {
                if (Directory.Exists(folderToExtract))
                    Directory.Delete(folderToExtract, true);;
                
                Directory.CreateDirectory(folderToExtract);
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while creating a folder: {0}. {1}", folderToExtract, exception.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                return false;
            }

            try
            {
                ZipHelper.ExtractArchive(tgz, folderToExtract);
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while extracting report to folder: {0}. {1}", folderToExtract, exception.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                return false;
            }
            return Directory.GetFileSystemEntries(folderToExtract).Length != 0;
        }

        /// <summary>
        /// The steps run in order: decode, extract, then read the ThreatType and OsInfo nodes from
        /// the xmlData subfolder. Each still-null field is set to "" before its read, so a missing
        /// node or a thrown read leaves "" and not null; a failed decode or extract returns early
        /// and leaves both null.
        /// </summary>
        private void FillPropertiesFromOldReport()
        {
            if (String.IsNullOrEmpty(TarReportPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Tar report doen't exist for file: {0}", Path);
                return;
            }

            // Both paths sit beside the tar report, e.g. C:\r\a.tgz gives C:\r\temp_a.tgz and
            // C:\r\<TarReportId>.
            string tempTarGz          = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(TarReportPath), "temp_" + System.IO.Path.GetFileName(TarReportPath));
            string reportFolderName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(TarReportPath), TarReportId.ToString());

            try
            {
                if (!DecodeOldReportTgz(tempTarGz))
                    return;

                if (!ExtractOldTgzReport(tempTarGz, reportFolderName))
                    return;

                // ReadXMLNode receives this folder, not a single file.
                string xmlFolder = System.IO.Path.Combine(reportFolderName, "xmlData");

                if (MalwareAction == null)
                {
                    MalwareAction = String.Empty;
                    try
                    {
                        string threatType;
                        if (Utilities.ReadXMLNode(xmlFolder, "ThreatType", out threatType))
                            MalwareAction = threatType;
                    }
                    catch (Exception exception)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while reading malware action. {0}", exception.ToString());
                    }
                }

                if (DetectedOn == null)
                {
                    DetectedOn = String.Empty;
                    try
                    {
                        string osInfo;
                        if (Utilities.ReadXMLNode(xmlFolder, "OsInfo", out osInfo))
                            DetectedOn = osInfo;
                    }
                    catch (Exception exception)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while reading 'DetectedOn' field. {0}", exception.ToString());
                    }
                }
            }
            finally
            {
                // Runs even after an early return, removing both the decoded archive and the
                // extraction folder; failures are only logged.
                try
                {
                    if (System.IO.File.Exists(tempTarGz))
                        System.IO.File.Delete(tempTarGz);
                    if (Directory.Exists(reportFolderName))
                        Directory.Delete(reportFolderName, true);
                }
                catch (Exception exception)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception occurred while cleaning the files. {0}", exception.ToString());
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, exception);
                }
            }
        }

        
        /// <summary>
        /// Public entry point, and a no-op once both fields are non-null. With UseNewReports on but
        /// no summary path set, it falls back to the tar report path.
        /// </summary>
        public void FillPropertiesFromReport()
        {
            if(MalwareAction!=null && DetectedOn!=null)
                return;

            if (SettingsProvider.Instance.UseNewReports && !String.IsNullOrEmpty(SummaryReportPath))
                FillPropertiesFromNewReport();
            else
                FillPropertiesFromOldReport();
        }  
    }

    /// <summary>
    /// Its extra fields carry no DataMember, so only the inherited members are serialized.
    /// </summary>
    [DataContract]
    public class MaliciousFromAntexFileInfo : MaliciousFileInfo
    {
        /// <summary>
        /// AttackType starts as unknown, which maps to the plain "Gen.Exploiter" name below.
        /// </summary>
        public int PID; // PID of sandboxed process
        public Globals.Enumerations.AntexAttackType AttackType = Globals.Enumerations.AntexAttackType.ANTEX_AK_UNKNOWN;
        public string AttackTypeDesc { get { return EnumHelper.GetEnumDescription(AttackType); } }
        public string PidCreationTime = string.Empty; // Creation time of sandboxed process
        public long IntCreationTime;
        public string AppPath = string.Empty; // App path, from event

        public string ProcessName = string.Empty; // ProcessName path, from event

        /// <summary>
        /// Chosen only by AttackType, ignoring ProtectionNameOverride: the five ROP kinds give
        /// ".ROP", imports/exports gives ".IET", VB and JScript sandbox give ".VBS", stack pivot
        /// gives ".SP", and any other kind gives "Gen.Exploiter".
        /// </summary>
        public override string GetProtectionName
        {
            get
            {
                string protection = null;
                switch (AttackType)
                {
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_ROP_GENERIC:
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_ROP_VM_ALLOC:
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_ROP_VM_PROTECT:
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_ROP_VM_MAP:
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_ROP_EXEC:
                        protection = "Gen.Exploiter.ROP";
                        break;
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_IMPORTS_EXPORTS:
                        protection = "Gen.Exploiter.IET";
                        break;
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_VB_SANDBOX:
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_JSCRIPT_SANDBOX:
                        protection = "Gen.Exploiter.VBS";
                        break;
                    case Globals.Enumerations.AntexAttackType.ANTEX_AK_STACK_PIVOT:
                        protection = "Gen.Exploiter.SP";
                        break;
                    default:
                        protection = "Gen.Exploiter";
                        break;
                }
                return protection;
            }
        }
    }

    /// <summary>
    /// Its extra fields carry no DataMember, so only the inherited members are serialized.
    /// </summary>
    [DataContract]
    public class MaliciousFromExtensionFileInfo : MaliciousFileInfo
    {
        // logging information
        public string CK;  // unique per browser run
        public DateTime EventTime; // time of the Hook's caught call
        public string UserAgent;
        public string Browser;

        // cookie verified
        public string CookieForTeCloud;  // unique per browser run
        public string FileUrl; // url of the downloaded file
        public string file_b64; // in scan by content can be set

        /// <summary>
        /// Uses the inherited ImageStatus and ignores ProtectionNameOverride. Malicious gives
        /// lowercase "gen.ba.sb." plus the file type, e.g. "gen.ba.sb.pdf", and every other status
        /// gives "benign".
        /// </summary>
        public override string GetProtectionName
        {
            get
            {
                if (this.ImageStatus == ImageInfo.ImageStatusEnum.Malicious)
                    return string.Format("gen.ba.sb.{0}", GetFileType);
                else
                    return "benign";
            }
        }
    }

    /// <summary>
    /// Returns a fixed name whatever the file or the override.
    /// </summary>
    [DataContract]
    public class MaliciousFromSAFileInfo : MaliciousFileInfo
    {
        public override string GetProtectionName
        {
            get
            {
                return "Gen.ML.SA";
            }
        }
    }

    /// <summary>
    /// ProcessCreationTime has no DataMember, so it is not serialized and reads back as its
    /// default.
    /// </summary>
    [DataContract]
    public class ProcessInformation
    {
        private string _processPath;
        private string _processOriginalName;
        private string _processMd5;
        private DateTime _processCreationTime;
        private string _processSignerName;
        private uint? _processId;
        

        [DataMember]
        public string ProcessPath
        {
            get { return _processPath; }
            set { _processPath = value; }
        }

        [DataMember]
        public string ProcessOriginalName
        {
            get { return _processOriginalName; }
            set { _processOriginalName = value; }
        }

        [DataMember]
        public string ProcessMd5
        {
            get { return _processMd5; }
            set { _processMd5 = value; }
        }

        [DataMember]
        public string ProcessSignerName
        {
            get { return _processSignerName; }
            set { _processSignerName = value; }
        }

        public DateTime ProcessCreationTime
        {
            get { return _processCreationTime; }
            set { _processCreationTime = value; }
        }

        [DataMember]
        public uint? ProcessId
        {
            get { return _processId; }
            set { _processId = value; }
        }

        /// <summary>
        /// Starts with path "N/A" and empty strings for the other text fields; ProcessId starts
        /// null and the creation time starts at DateTime's default.
        /// </summary>
        public ProcessInformation()
        {
            ProcessPath = @"N/A";
            ProcessOriginalName = @"";
            ProcessMd5 = @"";
            ProcessSignerName = @"";
        }

        /// <summary>
        /// A null ProcessId prints as nothing inside its quotes, e.g. id: ''.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Process: '{0}', id: '{1}', signer: '{2}', original file name: '{3}', md5: '{4}', creation time: '{5}'",
                                 ProcessPath, ProcessId, ProcessSignerName, ProcessOriginalName, ProcessMd5, ProcessCreationTime);
        }

        /// <summary>
        /// Hashes the plain concatenation of all fields, so values that join to the same text
        /// collide, e.g. path "ab" with name "" and path "a" with name "b". The result changes
        /// whenever a property changes, so an instance should not be mutated while it is held in a
        /// hash-based collection.
        /// </summary>
        public override int GetHashCode()
        {
            string hash = ProcessPath + ProcessOriginalName + ProcessMd5 + ProcessSignerName + ProcessCreationTime.ToString();
            if(ProcessId.HasValue)
                hash += ProcessId.ToString();
            if (hash != null)
                return hash.GetHashCode();
            return base.GetHashCode();
        }
    }
}
