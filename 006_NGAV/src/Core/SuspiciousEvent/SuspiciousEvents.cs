using NGAV.Const;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Core.SuspiciousEvent.Parser;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Tool.DataResearch;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NGAV.Core.SuspiciousEvent
{
    /// <summary>
    /// Singleton class to save all SE indicators and threshold
    /// </summary>
    public class SuspiciousEvents
    {
        #region Development/ML Indicators: 

        /// <summary>
        /// Lower-case temp marker and Program Files prefix used by Exclude; both stay null unless
        /// InitHashCopy finds a hash-copy rule.
        /// </summary>
        public string EnvTemp;
        public string EnvProgramFiles;
        /// <summary>
        /// Built by the static initializer through the private constructor, so SEConfig is an empty
        /// default Se until Deserialize runs.
        /// </summary>
        private static readonly SuspiciousEvents _instance = new SuspiciousEvents();
        private static Type _source = typeof(SuspiciousEvents);

        #region FakeExtrnsion
        /// <summary>
        /// Set to true by InitFakeExtension when the fake extension indicator is loaded;
        /// FakeExtension returns false while it is unset.
        /// </summary>
        public bool FakeExtrnsion { get; set; }

        /// <summary>
        /// Call on Settings update(Indicators), for loading Fake Extension file from signatures
        /// </summary>
        public void InitFakeExtension()
        {
            try
            {
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.FakeExtensionIndicator, DataType.External))
                {
                    FakeExtrnsion = true;
                }
            }
            catch (Exception exc)
            {
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Faild to init fake extension indicator");
            }
        }
  
        /// <summary>
        /// Check if fake extension exist, by phl of file type and file extension
        /// </summary>
        /// <param name="filePath">File path that was opened</param>
        /// <param name="magicFileType">Phl result in Process.Exec</param>
        /// <returns>True if Fake extension, Otherwise false</returns>
        public bool FakeExtension(string filePath, string magicFileType)
        {
            if (!FakeExtrnsion)
            {
                return false;
            }
            if (string.IsNullOrEmpty(magicFileType) || string.IsNullOrEmpty(filePath))
            {
                return false;
            }
            if (!Path.HasExtension(filePath))
            {
                return false;
            }
            // Path.HasExtension ensures that at least one character follows the dot, so removing
            // the dot leaves text such as 'pdf' for 'invoice.pdf'.
            var ext = Path.GetExtension(filePath).Remove(0, 1);
            var magicType = HelperEnum.FromStringToFileMagicType(magicFileType);
            // Example: 'invoice.pdf' with an executable magic type gives 'pdf', which is absent
            // from ExecutableExts, so the result is true; the list lookups are case-sensitive.
            switch (magicType)
            {
                case FileMagicType.Executable:
                    return MatchExecutable(ext);
                case FileMagicType.Office:
                    return MatchOffice(ext);
                default:
                    // For other magic types, the extension text must equal the magic type string
                    // exactly, and this returns true when it does not.
                    return ext != magicFileType;
            }
        }

        /// <summary>
        /// Check if the extension is missing from the office extension list
        /// </summary>
        /// <param name="ext">extension</param>
        /// <returns>True if missing, Otherwise false</returns>
        private bool MatchOffice(string ext)
        {
            return !SEConfig.MagicExtension.OfficeExts.Contains(ext);
        }

        /// <summary>
        /// Check if the extension is missing from the executable extension list
        /// </summary>
        /// <param name="ext">extension</param>
        /// <returns>True if missing, Otherwise false</returns>
        private bool MatchExecutable(string ext)
        {
            return !SEConfig.MagicExtension.ExecutableExts.Contains(ext);
        }
        #endregion
        #region Hashcopy
        /// <summary>
        /// Whether each hash-copy rule is present in the loaded signatures; HashCopy does nothing
        /// when both are false.
        /// </summary>
        public bool HashCopyRuleExist { get; private set; }
        public bool HashCopyWithoutTempExclusionRuleExist { get; private set; }
        /// <summary>
        /// Reads both rule flags, then derives the prefixes that Exclude compares against. Example:
        /// 'C:\Program Files (x86)' is lowercased, cut before '(x86)' and trimmed to 'c:\program
        /// files', which as a prefix covers both Program Files folders; when there is no '(x86)',
        /// the whole lowercased path is kept.
        /// </summary>
        public void InitHashCopy()
        {
            try
            {
                HashCopyRuleExist = Signatures.Signatures.Instance.Rules.ContainsKey(Constants.HashCopyRuleName);
                HashCopyWithoutTempExclusionRuleExist = Signatures.Signatures.Instance.Rules.ContainsKey(Constants.HashCopyWithoutTempExclusionRuleName);
                if (!HashCopyRuleExist && !HashCopyWithoutTempExclusionRuleExist) 
                {
                    return; 
                }
                EnvTemp = Constants.TempDirectorySuffix.ToLower();
                EnvProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower();
                int index = EnvProgramFiles.IndexOf("(x86)");
                if (index == -1)
                {
                    return;
                }
                EnvProgramFiles = EnvProgramFiles.Substring(0, index).Trim();
            }
            catch (Exception exc)
            {

                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Faild to init Hashcopy logic");
            }
        }
        /// <summary>
        /// Sets its two outputs independently: hashCopyWithoutTempExclusion whenever the behaviour
        /// is seen and that rule exists, and hashCopyWithTempExclusion only when, in addition, the
        /// two paths are not both excluded. Each positive result is logged and recorded as a
        /// matched rule for recPs.Pid.
        /// </summary>
        public void HashCopy(RecordPs recPs, HashCount hashData, out bool hashCopyWithTempExclusion, out bool hashCopyWithoutTempExclusion)
        {
            // Out parameters are assigned first so that the early return leaves both false.
            hashCopyWithoutTempExclusion = false;
            hashCopyWithTempExclusion = false;
            if (!HashCopyRuleExist && !HashCopyWithoutTempExclusionRuleExist) 
            {
                return;
            }
            if (HasHashCopyBehaviour(recPs, hashData)) 
            {
                if (HashCopyWithoutTempExclusionRuleExist)
                {
                    hashCopyWithoutTempExclusion = true;
                    Logger.Instance.Log(LogLevel.Info, _source, "ML HashCopy detected for Path: {0} MD5: {1} Signer: {2} vs Path: {3} Signer: {4}", recPs.Path, recPs.MD5, recPs.Signer, hashData.Path, hashData.Signer);
                    DataHolder.Instance.AddMatchedRule(recPs.Pid, Constants.HashCopyWithoutTempExclusionRuleName);
                }
                // ProcessInTempDir is true only when both paths are excluded, so one path outside
                // those folders is enough to report.
                if (!ProcessInTempDir(recPs, hashData) && HashCopyRuleExist)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "HashCopy detected for Path: {0} MD5: {1} Signer: {2} vs Path: {3} Signer: {4}", recPs.Path, recPs.MD5, recPs.Signer, hashData.Path, hashData.Signer);
                    DataHolder.Instance.AddMatchedRule(recPs.Pid, Constants.HashCopyRuleName);
                    hashCopyWithTempExclusion = true;

                }
            }
        }

        /// <summary>
        /// Requires both images to be unsigned and to differ in both directory and file name; the
        /// comparisons are ordinal string equality, so paths that differ only in letter case count
        /// as different.
        /// </summary>
        private bool HasHashCopyBehaviour(RecordPs recPs, HashCount hashData)
        { 
            return recPs.Signer == Constants.ImageNotSigned && hashData.Signer == Constants.ImageNotSigned && Path.GetDirectoryName(hashData.Path) != Path.GetDirectoryName(recPs.Path) && Path.GetFileName(hashData.Path) != Path.GetFileName(recPs.Path);
        }
        private bool ProcessInTempDir(RecordPs recPs, HashCount hashData)
        { 
            return Exclude(hashData.Path) && Exclude(recPs.Path);
        }
        /// <summary>
        /// True when the path contains the temp marker or starts with the Program Files prefix. If
        /// either prefix was never set, every path counts as excluded, which keeps
        /// hashCopyWithTempExclusion false.
        /// </summary>
        private bool Exclude(string path)
        {
            if (string.IsNullOrEmpty(EnvTemp) || string.IsNullOrEmpty(EnvProgramFiles))
            {
                return true;
            }
            if (path.Contains(EnvTemp) || path.StartsWith(EnvProgramFiles))
            { 
                return true;
            }
            return false;
        }
        #endregion
        #region PowerShell Args
        /// <summary>
        /// Init indicators dictionary, rules exist and white spaces regex
        /// </summary>
        public void InitPowerShellArgs()
        {
            try
            {
                // Each check is enabled only when its indicator is loaded and its threshold is
                // above zero; a zero count would let every argument string pass a '>= count' test.
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.PowerShellArgsMixCaseIndicator, DataType.External) && SEConfig.PowershellArgsThresholds.MixedCase.Count > 0)
                {
                    _psMixedcaseExist = true;
                }
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.PowerShellArgsStringObfIndicator, DataType.External) && SEConfig.PowershellArgsThresholds.StringObf.Count > 0)
                {
                    _psStringobfExist = true;
                }
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.PowerShellArgsSpecialCharsIndicator, DataType.External) && SEConfig.PowershellArgsThresholds.SpecialChars.Count > 0)
                {
                    _psSpecialcharsExist = true;
                }
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.PowerShellArgsVariableIndicator, DataType.External) && SEConfig.PowershellArgsThresholds.Variable.Count > 0)
                {
                    _psVariableExist = true;
                }
                if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.PowerShellArgsWhiteSpacesIndicator, DataType.External) && SEConfig.PowershellArgsThresholds.WhiteSpaces.Count > 0)
                {
                    _psWhiteSpacesExist = true;
                }
                // Rebuilt on every call regardless of the flags, replacing the shared regex in
                // Constants; with a count of 4 the pattern is (\s){4}, which matches wherever at
                // least four whitespace characters run together.
                Constants.PowerShellWhiteSpaces = new Regex(@"(\s){" + SEConfig.PowershellArgsThresholds.WhiteSpaces.Count + "}", RegexOptions.Compiled);
            }
            catch (Exception exc)
            {

                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Faild to init Powershell Arguments");
            }

        }
        /// <summary>
        /// Enable flags for the five PowerShell checks; within this class only InitPowerShellArgs
        /// sets them.
        /// </summary>
        private bool _psMixedcaseExist = false, _psStringobfExist = false, _psSpecialcharsExist = false, _psVariableExist = false,
                       _psWhiteSpacesExist = false;

        /// <summary>
        /// Calculate percentage of captial letter in args: 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool IsPSMixedCase(string args)
        {
            try
            {
                if (!_psMixedcaseExist)
                {
                    return false;
                }
                // Only argument strings whose first non-whitespace character is a dash are
                // examined; all others return false.
                if (!StartsWithDashIgnoreSpaces(args)) 
                {
                    return false;
                }
                int psMixedCaseCounter = 0;
                // A space is prepended so that the leading dash also matches the ' -' separator.
                // Example: '-EncodedCommand x -NoP' splits into 'EncodedCommand x' and 'NoP', and
                // only the first word of each piece is measured.
                foreach (var cmd in (" " + args).Split(new[] { " -" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var currentCmd = cmd.Split(' ')[0];
                    if (currentCmd.Length >= 3) // Why 3? because if only 1 or 2 characters, a condition of capital letters is not meaningful
                    {
                        var countCapital = 0;
                        var countLower = 0;
                        // The first letter is skipped so that a normal leading capital does not
                        // count. For 'EncodedCommand' that leaves 1 capital among 13 letters
                        // (0.077); for 'NoP' it leaves 1 of 2 (0.5).
                        foreach (var c in currentCmd.ToCharArray().Skip(1)) 
                        {
                            if (char.IsUpper(c)) 
                            { 
                                countCapital++; 
                                continue;
                            }
                            if (char.IsLower(c)) 
                            { 
                                countLower ++;
                            }
                        }
                        // A word with no letters after its first character gives 0/0, which is NaN
                        // in double arithmetic; NaN is never greater than Percent, so that word is
                        // not counted.
                        var percentCapital = (countCapital / (double)(countCapital + countLower));
                        if (percentCapital > SEConfig.PowershellArgsThresholds.MixedCase.Percent)
                        {
                            psMixedCaseCounter++;
                        }
                    }
                }
                // Counts words, not characters: the result is true when at least MixedCase.Count
                // words exceed the ratio.
                return psMixedCaseCounter >= SEConfig.PowershellArgsThresholds.MixedCase.Count;
            }
            catch (Exception exc)
            {
                // A null args throws inside StartsWithDashIgnoreSpaces and ends up here as false.
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Failed in IsPSMixedCase, ignoring");
                return false;
            }

        }
        /// <summary>
        /// Calculate occurrences of pattern [string][string] in args
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool IsPSStringObf(string args)
        {
            try
            {
                if (!_psStringobfExist)
                {
                    return false;
                }
                // Compares the number of PowerShellConcat matches with the threshold, which
                // InitPowerShellArgs requires to be above zero before this code can run.
                return Constants.PowerShellConcat.Matches(args).Count >= SEConfig.PowershellArgsThresholds.StringObf.Count;
            }
            catch (Exception exc)
            {
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Failed in IsPSStringObf, ignoring");
                return false;
            }

        }
        /// <summary>
        /// Calculate occurrences of characters in args
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool IsPSSpecialChars(string args)
        {
            try
            {
                if (!_psSpecialcharsExist)
                {
                    return false;
                }
                // Same shape as IsPSStringObf, using the PowerShellSpecialChar regex and the
                // SpecialChars threshold.
                return Constants.PowerShellSpecialChar.Matches(args).Count >= SEConfig.PowershellArgsThresholds.SpecialChars.Count;
            }
            catch (Exception exc)
            {
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Failed in IsPSSpecialChars, ignoring");
                return false;
            }
        }
        /// <summary>
        /// Calculate variable occurrences in args
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool IsPSVariable(string args)
        {
            try
            {
                if (!_psVariableExist)
                {
                    return false;
                }
                return Constants.PowerShellVariable.Matches(args).Count >= SEConfig.PowershellArgsThresholds.Variable.Count;
            }
            catch (Exception exc)
            {
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Failed in IsPSVariable, ignoring");
                return false;
            }

        }
        /// <summary>
        /// Calculate white spaces occurences in args
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool IsPSWhiteSpaces(string args)
        {
            try
            {
                if (!_psWhiteSpacesExist)
                {
                    return false;
                }
                // A single match is enough here because InitPowerShellArgs already built the
                // required run length into the regex.
                return Constants.PowerShellWhiteSpaces.Matches(args).Count > 0;
            }
            catch (Exception exc)
            {
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Failed in IsPSWhiteSpaces, ignoring");
                return false;
            }
        }
        /// <summary>
        ///  Check whether args start with a dash, ignoring white spaces
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool StartsWithDashIgnoreSpaces(string args)
        {
            // All whitespace is removed, including whitespace inside the string, so only the first
            // non-whitespace character matters: '   -x' passes and 'x -y' does not.
            var arr = new String(args.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (string.IsNullOrEmpty(arr) || string.IsNullOrWhiteSpace(arr))
            {
                return false;
            }
            return arr[0] == '-';
        }

        #endregion

        /// <summary>
        /// Replaced by Deserialize; when reading or parsing throws, a fresh default Se takes its
        /// place.
        /// </summary>
        public Parser.Se SEConfig { get; private set; }

        /// <summary>
        /// Return singleton instance
        /// </summary>
        public static SuspiciousEvents Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Dictionary to save detail of camouflage indicator.
        /// if url file: uf.exe exist in _camouflageDic: uf.exe,10 means:
        /// if process is: xxxuf.exe or ufxxx.exe LD between both is < 10
        /// </summary>
        Dictionary<string, int> _camouflageDic = new Dictionary<string, int>();

        /// <summary>
        /// Return camouflage dictionary: 
        /// url-file.exe,[file-url.exe,10]
        /// </summary>
        public Dictionary<string, int> GetDic
        {
            // Returns the live dictionary, not a copy, so a caller that changes it changes what
            // ProcessNameCamouflage checks.
            get { return _camouflageDic; }
        }

        /// <summary>
        /// Set by InitCamouflage from the signature rules; while it is false, ProcessNameCamouflage
        /// returns false without reading the dictionary.
        /// </summary>
        public bool CamouflageRuleExist { get; set; }

        private SuspiciousEvents()
        {
            _init = false;
            SEConfig = new Parser.Se();
        }

        /// <summary>
        /// Guards Initialize so that its steps run once; the Init methods themselves remain public
        /// and can be called again.
        /// </summary>
        private bool _init ;

        /// <summary>
        /// Initialize all indicators
        /// </summary>
        public void Initialize()
        {
            // Order matters: Deserialize must fill SEConfig before the Init methods read it. The
            // flag is set before the steps run, so a later call does nothing even if a step failed
            // and reported.
            if (_init)
            {
                return;
            }
            _init = true;
            Deserialize();
            InitCamouflage();
            InitHashCopy();
            InitPowerShellArgs();
            InitFakeExtension();
            Logger.Instance.Log(LogLevel.Info, _source, "SuspiciousEvents initialized");
        }
        /// <summary>
        /// Parsing from se.xml -> SEConfig
        /// </summary>
        public void Deserialize()
        {
            try
            {
                SEConfig = EPNetUtils.Helper.XMLHelper.XMLDeserializeObject<Parser.Se>(File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.SignaturesSE)));
            }
            catch (Exception exc)
            {
                SEConfig = new Parser.Se();
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Faild to Deserialize suspiciousEvents config");
            }
        }

        /// <summary>
        /// Initialize camouflage logic: 
        /// -read data to dictionary
        /// -calculate max threshold
        /// </summary>
        public void InitCamouflage()
        {
            try
            {
                // Without the camouflage rule, the dictionary is left as it is and _maxThreshold
                // keeps its value.
                CamouflageRuleExist = Signatures.Signatures.Instance.Rules.ContainsKey(Constants.CamouflageRuleName);
                if (!CamouflageRuleExist) 
                { 
                    return; 
                }
                // Entries are added to whatever the dictionary already holds; a name seen before,
                // in this call or an earlier one, keeps its first distance.
                foreach (var item in SEConfig.Camouflage.Process)
                {
                    // skip duplicated items
                    if (!_camouflageDic.ContainsKey(item.Name)) 
                    {
                        // Convert.ToInt32 throws on an empty or non-numeric attribute; the throw
                        // moves control to the catch, ending the loop, and setMaxThreshold does
                        // not run in that call.
                        _camouflageDic.Add(item.Name, Convert.ToInt32(item.LevenshteinDistanceLessThen));
                    }
                }
                setMaxThreshold();
            }
            catch (Exception exc)
            {

                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, "Faild to init camouflage logic");
            }

        }
        /// <summary>
        /// Compare file paths on dictionary. re: "calculate veridiction"
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public bool ProcessNameCamouflage(string processName)
        {
            if (!CamouflageRuleExist)
            {
                return false;
            }
            // Edit distance is at least the difference in length, so no key can lie within its
            // distance of a name longer than the key's length plus that distance; _maxThreshold is
            // the largest such sum, so longer names are skipped. processName must not be null,
            // because its Length is read here.
            if (_maxThreshold < processName.Length) 
            {
                return false;
            }
            foreach (string item in _camouflageDic.Keys)
            {
                int lDResult = ComputeDistance(item, processName);
                // Distance 0 means the exact name, which is not treated as camouflage. Example:
                // the key 'svchost.exe' with 2 matches 'svch0st.exe' (distance 1) but not
                // 'svchost.exe' itself; characters are compared case-sensitively.
                if ((lDResult != 0) && (lDResult <= (_camouflageDic[item])))
                {
                    return true; 
                }
            }
            return false;
        }

        /// <summary>
        /// Calculate distance (integer value) between two strings. The smalest is best.
        /// 0 mean the same.
        /// deep cmppare isn't great becouse not have to be on the same path.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private int ComputeDistance(string s, string t)
        {
            if (string.IsNullOrEmpty(s))
            {
                if (string.IsNullOrEmpty(t))
                {
                    return 0;
                }
                return t.Length;
            }

            if (string.IsNullOrEmpty(t))
            {
                return s.Length;
            }

            // Levenshtein table: d[i, j] is the edit distance between the first i characters of s
            // and the first j characters of t, so d[n, m] is the answer.
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            // initialize the first row and column of the table to 0, 1, 2, ...
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            for (int j = 0; j <= m; d[0, j] = j++) ;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    // Each cell takes the cheapest of a deletion, an insertion, or a substitution
                    // that costs nothing when the characters match. Example: 'cat' to 'cut' gives
                    // 1, and 'ab' to 'ba' gives 2.
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    int min1 = d[i - 1, j] + 1;
                    int min2 = d[i, j - 1] + 1;
                    int min3 = d[i - 1, j - 1] + cost;
                    d[i, j] = Math.Min(Math.Min(min1, min2), min3);
                }
            }
            return d[n, m];
        }

        /// <summary>
        /// Calculate MaxThreshold in all items of camouflage dict
        /// </summary>
        private void setMaxThreshold()
        {
            // Example: entries 'notepad.exe' with 3 and 'cmd.exe' with 8 give 14 and 15, so
            // _maxThreshold becomes 15.
            int maxThreshold = 0;
            foreach (string item in _camouflageDic.Keys)
            {
                int curThreshold = item.Length + _camouflageDic[item];
                if (curThreshold > maxThreshold)
                {
                    maxThreshold = curThreshold;
                }
            }
            _maxThreshold = maxThreshold;
        }
        /// <summary>
        /// Zero until setMaxThreshold runs, so before that the length check rejects every non-empty
        /// name.
        /// </summary>
        private int _maxThreshold;
        #endregion
    }
}
