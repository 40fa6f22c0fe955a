/*
 * Holds the shared constant values the engine reads: file and folder names, full paths built from
 * the machine-wide application data folder and the application base directory, registry key paths,
 * machine-learning parameters, size and count limits, rule and indicator keywords, and precompiled
 * regular expressions for rule text and PowerShell command lines. Static field initializers run
 * once, in textual order, when the class is first used. A field that combines other fields, such
 * as NGAVLogWorkingDirectory built from ProgramData, must therefore stay below the fields it
 * reads, or it would read null. A few fields are not readonly and can be reassigned at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using NGAV.Providers;
using NGAV.Logging;

namespace NGAV.Const
{
    public class Constants
    {
        public const int Empty = 0;

        /// <summary>
        /// Declared static readonly rather than const because TimeSpan is not a type C# allows in a
        /// const declaration.
        /// </summary>
        public static readonly TimeSpan TimeZero = TimeSpan.FromSeconds(0);

        public const string RandomForestDllName = "forest.dll";
        
        public static readonly string YaraShared = "YARA_";

        public static readonly string SignatureInfojson = "SignatureInfo.js";

        /// <summary>
        /// Resolved once, at type initialization, from the machine-wide application data folder;
        /// many paths below are combined with it.
        /// </summary>
        public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Base directory of the current application domain, so names combined with it, such as
        /// MLConfig.xml and Signatures.zip, resolve to the application's own folder.
        /// </summary>
        public static readonly string CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string CryptoSentreeRulePrefix = "name";

        public static readonly string CryptoYaraRulePrefix = "import";
        
        public static readonly string NoIncidentPathTelemetryOnly = "NoIncidentPathTelemetryOnly";

        public static readonly string Json = "json";

        /// <summary>
        /// Uses the default case-sensitive string comparer and holds only lowercase entries, so a
        /// signer name must be lowercased before it is looked up.
        /// </summary>
        public static readonly HashSet<string> MicrosoftSignatures = new HashSet<string>
        {
            "microsoft corporation",
            "microsoft windows",
            "microsoft windows publisher"
        };

        public static readonly string ExcludedRuleName = "rulename";

        public static readonly string ExcludedRuleNameSeparator = "::";

        public static readonly string ProtectionTypeByConfidenceFileName = "ProtectionTypesByConfidence.xml";

        public static readonly string ServerPolicyName = "LastPolicyFromServer.xml";

        // ML Constants

        public const int DefaultTimeout = 5000;

        public const int OsAnyServer = 29;

        /// <summary>
        /// Full path fixed at type initialization; it depends on CurrentDirectory being initialized
        /// above it.
        /// </summary>
        public static readonly string SignaturesConfigurationPath = Path.Combine(CurrentDirectory, "MLConfig.xml");

        public static readonly string MLMatrixName = "MLMatrix";

        public static readonly string MLRootsMatrixColumnName = "MLRoots";

        public static readonly string RandomForesConfigPath = "forest.out";

        public static readonly int FeatureSetValue = 1;

        public static readonly ulong NumOfSamples = 1;

        public static readonly int NumOfClasses = 2;

        public static readonly double FeaturesDefaultValue = 0;

        // Logger
        public static readonly string EndpointLogsDirectory = Path.Combine("WeldeVel", "Logs");

        public static readonly string EfrLogName = "EFRService.log";

        public static readonly string LogFileName = "NGAV.log";

        public static readonly string ZipExtention = ".zip";

        /// <summary>
        /// The timestamp is taken once, when the class is initialized, not each time a log is
        /// compressed. The time uses hyphens instead of colons because colons are not allowed in
        /// Windows file names. Logger.CompressLogFile uses this value as a folder name and as the
        /// zip name before ZipExtention.
        /// </summary>
        public static readonly string LogZipName = "NGAV log " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss");

        /// <summary>
        /// The relative EndpointLogsDirectory placed under ProgramData; PathProvider creates it on
        /// demand and uses it as the root for the log file and other working files.
        /// </summary>
        public static readonly string NGAVLogWorkingDirectory = Path.Combine(Constants.ProgramData, EndpointLogsDirectory);        

        public static readonly int WriteToFileCommandTimeout = 20000;

        public static readonly int WriteToFilePortionSize = 1000;

        /// <summary>
        /// A limit in megabytes; Logger converts a file length to megabytes with 1024 × 1024 bytes
        /// each before comparing it with such a limit.
        /// </summary>
        public static readonly double LogFileSizeLimitInMB = 10;

        // Registry

        public static readonly string EPRegKey = @"WeldeVel\Endpoint Security";

        public static readonly string CPRegKey = @"WeldeVel";

        public static readonly string InstallDirRegValue = "InstallDir";

        /// <summary>
        /// Ends with a backslash, unlike EPRegKey, so a name appended by plain string concatenation
        /// forms a subkey path.
        /// </summary>
        public static readonly string PkgData = @"WeldeVel\Endpoint Security\TPCommon\Updater\ATPS\";

        public static readonly string PkgDataProductVersion = @"ProductVersion";
        public static readonly string PkgDataUpdateVersion = @"UpdateVersion";
        public static readonly string PkgDataStatus = @"Status";

        /// <summary>
        /// Built by concatenation from EPRegKey, so it changes along with it, and it also ends with
        /// a backslash.
        /// </summary>
        public static readonly string ReputationRegKey = EPRegKey + @"\Reputation\";

        public static readonly string RemediationRegKey = EPRegKey + @"\Remediation\";

        public static readonly string EfrRegKey = @"WeldeVel\EFR";

        public static readonly string LogTraceLevelRegValue = "LogTraceLevel";

        public static readonly string AutomationRegPath = @"WeldeVel\Endpoint Security\ATP";

        public static readonly string EfrInstallModeRegName = "EFRInstallMode";

        /// <summary>
        /// Reuses the registry path string AutomationRegPath as a relative folder under
        /// ProgramData, so these three text files share one directory.
        /// </summary>
        public static readonly string DiffLogPath = Path.Combine(Constants.ProgramData, AutomationRegPath, "DiffTool.txt");

        public static readonly string TreeExecutionLogPath = Path.Combine(Constants.ProgramData, AutomationRegPath, "ExecutionTree.txt");

        public static readonly string RecordsLogPath = Path.Combine(Constants.ProgramData, AutomationRegPath, "Records.txt");

        // Automation
        public static readonly string AutomationRegName = "Automation";

        public static readonly string AutomationResearchRegName = "Research";

        public static readonly string AutomationRegEnabeling = "on";

        /// <summary>
        /// Absolute paths on drive C, independent of ProgramData and of the install directory.
        /// </summary>
        public static readonly string LastPolicyFromBladePath = @"C:\BehavioralGuardAutomation\LastPolicy";

        public static readonly string DetectionsPath = @"C:\BehavioralGuardAutomation\Detections";

        public static readonly string EngineStatus = @"C:\BehavioralGuardAutomation\EngineStatus";

        public static readonly string OptimusAutomationSettingsXmlPath = System.IO.Path.Combine(@"C:\BehavioralGuardAutomation", "OptimusAutomationSettings.xml");

        /// <summary>
        /// Built from separate path segments rather than from EPRegKey, so these folders do not
        /// move if that registry string changes.
        /// </summary>
        public static readonly string DumpDir = Path.Combine(ProgramData, "WeldeVel", "Endpoint Security", "EFR");

        public static readonly string NgavProgramData = Path.Combine(ProgramData, "WeldeVel", "Endpoint Security", "NGAV");

        public static readonly string SenTreeRulesDirectory = Path.Combine("sentree", "protections");

        public static readonly string SenTreeIndicatorsDirectory = @"indicators";

        public static readonly string YaraDirectory = Path.Combine("shared", "protections");

        public static readonly string ForensicsEventDirectory = Path.Combine(Constants.ProgramData, "WeldeVel", "DBStore", "Events");
        
        // Zip File Paths

        public static readonly string DefaultSignaturesZipDirectory = Path.Combine(CurrentDirectory, "Signatures.zip");

        // UI Indicators Constants
        public static string TempDirectorySuffix = "\\AppData\\Local\\Temp";

        /// <summary>
        /// Lowercased at initialization so it can be compared with lowercased paths whatever case
        /// the system reports.
        /// </summary>
        public static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();

        public static readonly string UISuffixTitle = "Trojan";

        public static readonly string SbaEngineName = "sba_exe_api";

        public static readonly string SharedEngineName = "shared_exe_api";

        public static readonly string ValidateByReputation = "validatebyreputation";

        public static readonly string ValidateByMachineLearning = "validatebymachinelearning";

        public static readonly double SbaEngineVersion = 13;

        public static readonly double SharedEngineVersion = 10;

        public static readonly string OperatorOr = "or";

        public static readonly string OperatorAnd = "and";

        public static readonly string OperatorRightBracket = ")";

        public static readonly string OperatorLeftBracket = "(";

        public static readonly string OperatorNot = "not";
        
        public static readonly string ImageNotSigned = "image not signed";

        public static readonly string ImageNoArgs= "Image no args";

        /// <summary>
        /// Lowercased at initialization, like the entries of MicrosoftSignatures, so it compares
        /// only with lowercased signer names.
        /// </summary>
        public static readonly string CPsigner = "WeldeVel Software Technologies Ltd.".ToLower();

        public static readonly string Powershell = "powershell.exe";

        public static readonly string SystemProcess = "system";
       
        public static readonly string InfoPattern = "_info";

        public static readonly string YaraInfoPattern = "_info.json";

        /// <summary>
        /// Has an asterisk on both sides, so as a wildcard pattern it matches any name containing
        /// "_info.json", including names with more text after it.
        /// </summary>
        public static readonly string MetadataPattren = "*_info.json*";
 
        public static readonly string JsonExtention = ".json";
        
        public static readonly string YaraExtention = ".yar";

        public static readonly string ClassifierConfig = "ClassifierConfig.xml";
        
        public static readonly string NgavPolicy = "NgavPolicy.xml";

        public static readonly string NgavPolicyFromServer = "NgavPolicyFromServer.xml";        
                
        public static readonly string SignaturesSE = "SignaturesSE.xml";
       
        /// <summary>
        /// Captures the rule name and the condition text from a single line, since "." does not
        /// match a newline without RegexOptions.Singleline. Example: "rule A { strings: x
        /// condition: a and b}" gives group 1 "A " (the lazy group stops at the first "{" and keeps
        /// the space) and group 2 "a and b" (the greedy group runs to the last "}"). At least one
        /// space must follow "condition:".
        /// </summary>
        public static readonly Regex RegexRule = new Regex(@"rule[ ]+(.+?){.*condition:[ ]+(.+)\}");
       
        /// <summary>
        /// Matches calls such as weldevel.x.y(/pattern/) and weldevel.x.y(/pattern/i). The trailing
        /// "i" is optional.
        /// </summary>
        public static readonly Regex RegexCondition = new Regex(@"weldevel\..+\(\/.+\/i?\)");

        /// <summary>
        /// Has no initializer and is not readonly, so it stays null until some code assigns it.
        /// </summary>
        public static Regex PowerShellWhiteSpaces;

        public static readonly string SpaceToAvoidSplit = "@#&@^%"; //bagsh that shouldn't be found in data

        public static readonly string WeldeVel = "weldevel";

        public static readonly string WeldeVelRulePrefix = "weldevel.";

        //YARA File Patterns
        public static readonly string YaraRegKeyKeyAccess = "weldevel.registry.key_access_";

        /// <summary>
        /// Each key-access name below is YaraRegKeyKeyAccess followed by an operation word, so a
        /// prefix test against YaraRegKeyKeyAccess matches all five.
        /// </summary>
        public static readonly string YaraRegKeyKeyAccessRead = "weldevel.registry.key_access_read";

        public static readonly string YaraRegKeyKeyAccessRename = "weldevel.registry.key_access_rename";

        public static readonly string YaraRegKeyKeyAccessDelete = "weldevel.registry.key_access_delete";

        public static readonly string YaraRegKeyKeyAccessWrite = "weldevel.registry.key_access_write";

        public static readonly string YaraRegKeyKeyAccessCreate = "weldevel.registry.key_access_create";

        /// <summary>
        /// Prefix shared by the five file-access names below, each of which adds an operation word
        /// to it.
        /// </summary>
        public static readonly string YaraRegKeyFileAccess = "weldevel.filesystem.file_access_";

        public static readonly string YaraRegKeyFileAccessRename = "weldevel.filesystem.file_access_rename";

        public static readonly string YaraRegKeyFileAccessDelete = "weldevel.filesystem.file_access_delete";

        public static readonly string YaraRegKeyFileAccessWrite = "weldevel.filesystem.file_access_write";

        public static readonly string YaraRegKeyFileAccessCreate = "weldevel.filesystem.file_access_create";

        public static readonly string YaraRegKeyFileAccessRead = "weldevel.filesystem.file_access_read";

        //Camouflage
        public static readonly string CamouflageIndicator = "camouflage";
        
        public static readonly string CamouflageRuleName = "gen.win.camflge";

        //PowerShell Args
        public static readonly string PowerShellArgsMixCaseIndicator = "psmixedcase";
        public static readonly string PowerShellArgsStringObfIndicator = "psstringobf";
        public static readonly string PowerShellArgsSpecialCharsIndicator = "psspecialchars";
        public static readonly string PowerShellArgsVariableIndicator = "psvariable";
        public static readonly string PowerShellArgsWhiteSpacesIndicator = "pswhitespaces"; 
        /// <summary>
        /// Matches one single quote, double quote or backtick per match.
        /// </summary>
        public static readonly Regex PowerShellEscapChars = new Regex(@"['""`]", RegexOptions.Compiled);

        /// <summary>
        /// Matches a plus sign together with any whitespace around it; in "a + b" the match is " +
        /// ".
        /// </summary>
        public static readonly Regex PowerShellPlusCharsRemove = new Regex(@"\s*\+\s*", RegexOptions.Compiled);

        /// <summary>
        /// Matches a quote, a plus and the same kind of quote again. In 'Inv' + 'oke' it matches "'
        /// + '", while a single-quoted part joined to a double-quoted part does not match.
        /// </summary>
        public static readonly Regex PowerShellConcat = new Regex(@"'\s*\+\s*'|""\s*\+\s*""", RegexOptions.Compiled);

        /// <summary>
        /// Matches each backtick on its own.
        /// </summary>
        public static readonly Regex PowerShellSpecialChar = new Regex(@"`", RegexOptions.Compiled);

        /// <summary>
        /// Lazy groups stop at the first "=" and the first ";". For "$a=1;$b=2;" the first match
        /// gives "a" and "1". For "$x = 5;" it gives "x " and " 5", because spaces are kept.
        /// </summary>
        public static readonly Regex PowerShellVariable = new Regex(@"\$(.+?)=(.+?);", RegexOptions.Compiled);

        //HashCopy
        public static readonly string HashCopySrcIndicator = "hashcopysrc";

        public static readonly string HashCopyDstIndicator = "hashcopydst";

        public static readonly string FakeExtensionIndicator = "fakeextension";       
       
        public static readonly string HashCopyRuleName = "gen.win.hshcpy";

        //HashCopy Without Temp Exclusion
        public static readonly string HashCopyWithoutTempExclusionSrcIndicator = "hashcopywithouttempexclusionsrc";

        public static readonly string HashCopyWithoutTempExclusionDstIndicator = "hashcopywithouttempexclusiondst";

        public static readonly string HashCopyWithoutTempExclusionRuleName = "gen.win.hshcpywte";

        //AMSI Content Indicator
        public static readonly string AmsiContentIndicator = "amsicontent";

        // Exe

        public static readonly int ExecutionTreeRootPid = -1;

        public static readonly long TreeProcessCountLimit = 5000;

        public static readonly long HashDictionaryCountLimit = 500;

        public static readonly long TempTreeCountLimit = 1000;

        /// <summary>
        /// ReputationConnector.IsValid treats a hash equal to this value as invalid.
        /// </summary>
        public static readonly string ZeroHash = "00000000000000000000000000000000";     

        /// <summary>
        /// Not readonly, so other code can change the limit at run time.
        /// </summary>
        public static int BlockingQueueCountLimit = 80000;

        public static readonly int IndicatorUniqueDataLengthLimit = 100;

        public static readonly int IndicatorDataLengthLimit = 500;

        public static readonly int RuleDetectionCountLimit = 5;

        public static readonly double SubTreeTimeLimitInMinutes = 60;

        public const double TimeToLiveAfterprocStoppedInMinutes = 15;

        /// <summary>
        /// Starts empty and is not readonly, so it holds whatever value is last assigned to it.
        /// </summary>
        public static string EnvironmentType = string.Empty;

        // Telemetry
        public static string WeeklyTelemetryOfSignatureEngine = "Weekly Telemetry of signature engine";
        public static readonly string RemoveProcessesFromExecutionTree = "Remove processes from execution tree";
    }
}
