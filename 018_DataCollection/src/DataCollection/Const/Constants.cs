/*
 * Gathers the shared constants of data collection: upload settings for the two destination
 * servers, file and folder names for forensics reports and dumps, policy file names, size and
 * retry defaults, json key fragments, and registry paths. The folder fields are static readonly
 * rather than const because Environment.ExpandEnvironmentVariables runs once, when the type is
 * first used. A variable that is not set stays as %Name% in the resulting path.
 */
using System;

namespace DataCollection.Const
{
    public class Constants
    {
        public const string ZACredentials = "<ZA_CREDENTIALS>";
        public const string ZAUserAgent = "INSTALL_UPLOAD_TEST";
        public const string ZAPostName = "UploadRequest";
        public const CONTENT_TYPE ZAContentType = CONTENT_TYPE.eCT_WWW_FORM;
        /// <summary>
        /// 30 * 60 * 1000 ms is 1,800,000 ms, or thirty minutes. CPRequestTimeOutMS uses the same
        /// value for the other server.
        /// </summary>
        public const int ZARequestTimeOutMS = 30 * 60 * 1000;
        public const string DefaultZAURI = @"http://upload-za.example/upload";

        public const string CPUserAgent = "python-requests/2.10.0";
        public const string CPPostName = "UploadRequest";
        public const string DefaultSBAURI = @"https://forensics-report.example/upload";
        public const int CPRequestTimeOutMS = 30 * 60 * 1000;

        /// <summary>
        /// Unlike the folders below, this path is fixed and is not expanded from environment
        /// variables.
        /// </summary>
        public const string EfrDBpath = @"C:\programData\WeldeVel\DBStore\EFR.db";
        public const int DefaultBlackListCountMax = 2;
        public const string EfrReportDBFile = "event.db";
        /// <summary>
        /// The same dump files appear in two forms: a glob for directory listings and a regex. The
        /// regex has no anchors.
        /// </summary>
        public const string AntexDumpFile = @"*.dmp";
        public const string AntexDumpPattern = @".+\.dmp";
        public const string EfrReport = @"EFR_Report";

        /// <summary>
        /// The data folders lie under %ProgramData% and %SystemRoot% (C:\ProgramData and C:\Windows
        /// on Windows; set both on Linux).
        /// </summary>
        public static readonly string EfrEventsDir      = Environment.ExpandEnvironmentVariables(@"%ProgramData%/WeldeVel/DBStore/Events");
        public static readonly string AntexDumpDir      = Environment.ExpandEnvironmentVariables(@"%SystemRoot%/Temp/Antex/Dumps");
        public const string RemediationJS               = @"mf_json.js";
        /// <summary>
        /// Holds the same file name as MalmetaJsonJs.
        /// </summary>
        public const string OverviewJs                  = @"malmeta_json.js";
        public const string DcJs                        = @"dc.js";

        public static readonly string DataCollectionDir = Environment.ExpandEnvironmentVariables(@"%ProgramData%/WeldeVel/Endpoint Security/TPCommon/DataCollection");
        public const string BeforeEncryption        = "Temp_";
        /// <summary>
        /// Matches the 8-4-4-4-12 hex digit layout. With no anchors, it also finds a GUID inside a
        /// longer string.
        /// </summary>
        public const string GuidRegex               = "[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}";
        public const string LogonUserNameNotFoundStr= "__u_t_f";
        public const string DomainNameNotFoundStr   = "__d_n_f";
        public const string MachineNameNotFoundStr  = "__m_n_f";
        public const string Policy                  = @"DCPolicy.xml";
        public const string InternalPolicy          = @"DCInternalPolicy.xml";
        public const int DefaultMaxZipSize          = 100; // MB
        public const int DefaultMaxStorageSize      = 1024; // 1 GB
        /// <summary>
        /// Retry interval in minutes (8 hours).
        /// </summary>
        public const int DefaultRetryInterval       = 8 * 60;

        //Stiching Json
        public const string MalmetaJsonJs = "malmeta_json.js";

        /// <summary>
        /// Json key fragments written as they appear in json text, quotes and colon included, for
        /// example "machine_name": .
        /// </summary>
        public const string MachineName = @"""machine_name"":";
        public const string DomainName  = @"""domain_name"":";
        public const string UserName    = @"""user_name"":";

        // Registry
        public const string CKRegistryPath  = @"WeldeVel\Endpoint Security\TPCommon";
        public const string DataCollectionRegistryPath = @"WeldeVel\Endpoint Security\TPCommon\DataCollection";
        public const string UserGuidRegValue        = "UserGuid";

        /// <summary>
        /// This is static readonly, not const like the other registry paths. ReputationConnector
        /// appends \Reputation\ to it at run time.
        /// </summary>
        public static readonly string EPRegKey = @"WeldeVel\Endpoint Security";
        public const string EFRRegKey       = @"WeldeVel\EFR";
        /// <summary>
        /// Holds the same path as EFRRegKey.
        /// </summary>
        public const string CKRegKey        = @"WeldeVel\EFR";
        public const string DebugMode       = "Debug";
    }
}
