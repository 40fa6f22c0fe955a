/*
 * Defines the parsed indicator model for registry, file, network and script indicators, plus the
 * per-process hit counter they use. Each indicator kind pairs a ParserBaseIndicator subclass,
 * which fixes its DataType, with a ParserBaseIndicatorInfo subclass that holds typed attribute
 * objects and a Count. CreatePattern passes the Count's unique flag to each attribute's
 * CreateRegexPattern. IsValid then inspects the RegexPattens lists of those same attributes, the
 * operation mask where one exists, and the Count limits, and throws IndicatorNotValidException
 * with a code string on the first violation. At match time Count keeps one ProcessCounter per
 * process creation key and reports through ReachToLimit when the configured hit number is met.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NGAV.Const;
using NGAV.FeedManager;
using NGAV.Core.Exceptions;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Engine.DataAggregation.Records;
using System.Xml.Serialization;
using NGAV.Core.DataAggregation.Process;

namespace NGAV.Core.Signatures.ParserUnsharedFormat
{
    /// <summary>
    /// These empty subclasses of ParserBaseIndicatorAttribute differ only by type. Each indicator
    /// field gets its own class while sharing the base's CreateRegexPattern and RegexPattens.
    /// </summary>
    public class FileIndicatorNameWithoutExtention : ParserBaseIndicatorAttribute
    {
    }

    public class RegIndicatorKey : ParserBaseIndicatorAttribute
    {
    }

    public class RegIndicatorValue : ParserBaseIndicatorAttribute
    {
    }

    public class RegIndicatorNewData : ParserBaseIndicatorAttribute
    {
    }

    public class RegIndicatorOldData : ParserBaseIndicatorAttribute
    {
    }

    public class FileIndicatorExtention : ParserBaseIndicatorAttribute
    {
    }

    public class FileIndicatorName : ParserBaseIndicatorAttribute
    {
    }

    public class FileIndicatorFullPath : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorHTTPAction : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorHTTPUrl : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorHTTPReferer : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorHTTPUserAgent : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorPort : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorIp : ParserBaseIndicatorAttribute
    {
    }

    public class NetIndicatorIsListen : ParserBaseIndicatorAttribute
    {
    }

    public class ScriptIndicatorData : ParserBaseIndicatorAttribute
    {
    }

    /// <summary>
    /// Registry indicator details: four attribute objects for key, value, old data and new data,
    /// plus an operation mask that IsValid checks with HelperOpMask.
    /// </summary>
    public class RegIndicatorInfo : ParserBaseIndicatorInfo
    {
        /// <summary>
        /// All attributes are created up front, so CreatePattern and IsValid can dereference them
        /// without null checks. The op mask starts empty through its lowercasing setter.
        /// </summary>
        public RegIndicatorInfo()
        {
            this.regIndicatorKey = new RegIndicatorKey();
            this.regIndicatorValue = new RegIndicatorValue();
            this.regIndicatorNewData = new RegIndicatorNewData();
            this.regIndicatorOldData = new RegIndicatorOldData();
            this.regIndicatorOpMask = string.Empty;
            this._regIndicatorOpMask = string.Empty;
        }

        public RegIndicatorKey regIndicatorKey { get; set; }

        public RegIndicatorValue regIndicatorValue { get; set; }

        public RegIndicatorNewData regIndicatorNewData { get; set; }

        public RegIndicatorOldData regIndicatorOldData { get; set; }

        /// <summary>
        /// Stored lowercased on assignment, so HelperOpMask.IsValidOpMask always receives
        /// lower-case text. Assigning null throws.
        /// </summary>
        public string regIndicatorOpMask
        {
            get
            {
                return this._regIndicatorOpMask;
            }
            set
            {
                this._regIndicatorOpMask = value.ToLower();
            }
        }

        /// <summary>
        /// Every attribute is built with the same Count.unique flag, so all four share one
        /// uniqueness setting.
        /// </summary>
        public override void CreatePattern()
        {
            this.regIndicatorKey.CreateRegexPattern(this.Count.unique);
            this.regIndicatorValue.CreateRegexPattern(this.Count.unique);
            this.regIndicatorOldData.CreateRegexPattern(this.Count.unique);
            this.regIndicatorNewData.CreateRegexPattern(this.Count.unique);
        }

        /// <summary>
        /// Validation runs in a fixed order: the op mask first, then the number of attributes whose
        /// RegexPattens list has entries, then the unique rule. The first failure throws.
        /// </summary>
        public override void IsValid()
        {
            if (!HelperOpMask.IsValidOpMask(this.regIndicatorOpMask))
            {
                throw new IndicatorNotValidException("Reg_OpMask_Not_Valid");
            }

            int countPatternTypes = 0;
            if (this.regIndicatorKey.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.regIndicatorValue.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.regIndicatorOldData.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.regIndicatorNewData.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (countPatternTypes == 0)
            {
                // Example: if none of the four lists has entries, the count stays 0 and the
                // indicator is rejected here before the unique rule is looked at.
                throw new IndicatorNotValidException("All_Patterns_Are_Empty");
            }

            // if unique is true, only one pattern type is allowed
            if (this.Count.unique && countPatternTypes != 1)
            {
                // Example: unique set with both key and value patterns gives a count of 2 and
                // lands here, while unique with only a key pattern passes.
                throw new IndicatorNotValidException("Unique_Attribute_Not_Allowed_In_Multiply_Patterns_Types");
            }
        }

        public override string ToString()
        {
            return string.Format(@"
                RegIndicatorKey: {0}
                RegIndicatorValue: {1}
                RegIndicatorOldData: {2}
                RegIndicatorNewData: {3}
                Count: {4}",
                this.regIndicatorKey.ToString(),
                this.regIndicatorValue.ToString(),
                this.regIndicatorOldData.ToString(),
                this.regIndicatorNewData.ToString(),
                this.Count.ToString());
        }

        private string _regIndicatorOpMask;
    }

    /// <summary>
    /// The base constructor runs first and sets DataType.Unknown; this constructor then replaces it
    /// with DataType.Registry.
    /// </summary>
    public class RegIndicator : ParserBaseIndicator
    {
        public RegIndicator()
        {
            this.regIndicatorInfo = new RegIndicatorInfo();
            this.IndicatorType = DataType.Registry;
        }

        public RegIndicatorInfo regIndicatorInfo { get; set; }
    }

    /// <summary>
    /// Container for registry indicators, initialized to an empty list rather than null.
    /// </summary>
    public class RegIndicators
    {
        public RegIndicators()
        {
            this.regIndicators = new List<RegIndicator>();
        }

        public List<RegIndicator> regIndicators { get; set; }
    }

    /// <summary>
    /// File indicator details with name and full path attributes and a lowercased op mask.
    /// Validation follows the registry pattern over two attributes instead of four.
    /// </summary>
    public class FileIndicatorInfo : ParserBaseIndicatorInfo
    {
        public FileIndicatorInfo()
        {
            this.fileIndicatorName = new FileIndicatorName();
            this.fileIndicatorFullPath = new FileIndicatorFullPath();
            this.fileIndicatorOpMask = string.Empty;
            this._fileIndicatorOpMask = string.Empty;
        }

        public FileIndicatorFullPath fileIndicatorFullPath { get; set; }

        public FileIndicatorName fileIndicatorName { get; set; }

        public string fileIndicatorOpMask
        {
            get
            {
                return this._fileIndicatorOpMask;
            }
            set
            {
                this._fileIndicatorOpMask = value.ToLower();
            }
        }

        public override void CreatePattern()
        {
            this.fileIndicatorName.CreateRegexPattern(this.Count.unique);
            this.fileIndicatorFullPath.CreateRegexPattern(this.Count.unique);
        }

        public override void IsValid()
        {
            if (!HelperOpMask.IsValidOpMask(this.fileIndicatorOpMask))
            {
                throw new IndicatorNotValidException("File_OpMask_Not_Valid");
            }

            int countPatternTypes = 0;
            if (this.fileIndicatorName.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.fileIndicatorFullPath.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (countPatternTypes == 0)
            {
                throw new IndicatorNotValidException("All_Patterns_Are_Empty");
            }

            // if unique is true, only one pattern type is allowed
            if (this.Count.unique && countPatternTypes != 1)
            {
                // Example: unique with both a name pattern and a full path pattern counts 2 and is
                // rejected.
                throw new IndicatorNotValidException("Unique_Attribute_Not_Allowed_In_Multiply_Patterns_Types");
            }
        }

        public override string ToString()
        {
            return string.Format(@"
                FileName: {0}
                FileFullPath: {1}
                Count: {2}",
                this.fileIndicatorName.ToString(),
                this.fileIndicatorFullPath.ToString(),
                this.Count.ToString());
        }

        private string _fileIndicatorOpMask;
    }

    /// <summary>
    /// Tags itself DataType.File after the base constructor has set Unknown.
    /// </summary>
    public class FileIndicator : ParserBaseIndicator
    {
        public FileIndicator()
        {
            this.fileIndicatorInfo = new FileIndicatorInfo();
            this.IndicatorType = DataType.File;
        }

        public FileIndicatorInfo fileIndicatorInfo { get; set; }
    }

    public class FileIndicators
    {
        public FileIndicators()
        {
            this.fileIndicators = new List<FileIndicator>();
        }

        public List<FileIndicator> fileIndicators { get; set; }
    }

    /// <summary>
    /// Plain holder grouping the four HTTP attributes. It has no Count and no validation of its
    /// own, so NetIndicatorInfo builds and checks these attributes directly.
    /// </summary>
    public class NetIndicatorHTTP
    {
        public NetIndicatorHTTP()
        {
            this.netIndicatorHTTPAction = new NetIndicatorHTTPAction();
            this.netIndicatorHTTPUrl = new NetIndicatorHTTPUrl();
            this.netIndicatorHTTPReferer = new NetIndicatorHTTPReferer();
            this.netIndicatorHTTPUserAgent = new NetIndicatorHTTPUserAgent();
        }

        public NetIndicatorHTTPAction netIndicatorHTTPAction { get; set; }
        public NetIndicatorHTTPUrl netIndicatorHTTPUrl { get; set; }
        public NetIndicatorHTTPReferer netIndicatorHTTPReferer { get; set; }
        public NetIndicatorHTTPUserAgent netIndicatorHTTPUserAgent { get; set; }
    }

    /// <summary>
    /// Network indicator details: the HTTP group plus port, IP and listen attributes. Unlike the
    /// registry and file kinds it has no op mask, so IsValid checks only the seven pattern lists
    /// and the unique rule.
    /// </summary>
    public class NetIndicatorInfo : ParserBaseIndicatorInfo
    {
        public NetIndicatorInfo()
        {
            this.netIndicatorHTTP = new NetIndicatorHTTP();
            this.netIndicatorPort = new NetIndicatorPort();
            this.netIndicatorIp = new NetIndicatorIp();
            this.netIndicatorIsListen = new NetIndicatorIsListen();
        }

        public NetIndicatorHTTP netIndicatorHTTP { get; set; }

        public NetIndicatorPort netIndicatorPort { get; set; }

        public NetIndicatorIp netIndicatorIp { get; set; }

        public NetIndicatorIsListen netIndicatorIsListen { get; set; }

        /// <summary>
        /// Reaches into the HTTP group so all seven attributes are built, each with the same unique
        /// flag.
        /// </summary>
        public override void CreatePattern()
        {
            this.netIndicatorHTTP.netIndicatorHTTPAction.CreateRegexPattern(this.Count.unique);
            this.netIndicatorHTTP.netIndicatorHTTPReferer.CreateRegexPattern(this.Count.unique);
            this.netIndicatorHTTP.netIndicatorHTTPUserAgent.CreateRegexPattern(this.Count.unique);
            this.netIndicatorHTTP.netIndicatorHTTPUrl.CreateRegexPattern(this.Count.unique);
            this.netIndicatorIsListen.CreateRegexPattern(this.Count.unique);
            this.netIndicatorPort.CreateRegexPattern(this.Count.unique);
            this.netIndicatorIp.CreateRegexPattern(this.Count.unique);
        }

        public override void IsValid()
        {
            int countPatternTypes = 0;
            if (this.netIndicatorHTTP.netIndicatorHTTPAction.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorHTTP.netIndicatorHTTPReferer.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorHTTP.netIndicatorHTTPUserAgent.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorHTTP.netIndicatorHTTPUrl.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorIsListen.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorPort.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (this.netIndicatorIp.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (countPatternTypes == 0)
            {
                throw new IndicatorNotValidException("All_Patterns_Are_Empty");
            }

            // if unique is true, only one pattern type is allowed
            if (this.Count.unique && countPatternTypes != 1)
            {
                // Example: unique with a port pattern and an IP pattern counts 2 and is rejected,
                // and so is unique with both a URL pattern and a user agent pattern.
                throw new IndicatorNotValidException("Unique_Attribute_Not_Allowed_In_Multiply_Patterns_Types");
            }
        }

        public override string ToString()
        {
            return string.Format(@"
                HTTPAction: {0}
                HTTPReferer: {1}
                HTTPUserAgent: {2}
                HTTPUrl: {3}
                IsListen: {4}
                Port: {5}
                IP: {6},
                Count: {7}",
                this.netIndicatorHTTP.netIndicatorHTTPAction.ToString(),
                this.netIndicatorHTTP.netIndicatorHTTPReferer.ToString(),
                this.netIndicatorHTTP.netIndicatorHTTPUserAgent.ToString(),
                this.netIndicatorHTTP.netIndicatorHTTPUrl.ToString(),
                this.netIndicatorIsListen.ToString(),
                this.netIndicatorPort.ToString(),
                this.netIndicatorIp.ToString(),
                this.Count.ToString());
        }
    }

    /// <summary>
    /// Tags itself DataType.Network after the base constructor has set Unknown.
    /// </summary>
    public class NetIndicator : ParserBaseIndicator
    {
        public NetIndicator()
        {
            this.netIndicatorInfo = new NetIndicatorInfo();
            this.IndicatorType = DataType.Network;
        }

        public NetIndicatorInfo netIndicatorInfo { get; set; }
    }

    public class NetIndicators
    {
        public NetIndicators()
        {
            this.netIndicators = new List<NetIndicator>();
        }

        public List<NetIndicator> netIndicators { get; set; }
    }

    /// <summary>
    /// Script indicator details with a single data attribute. With only one attribute the unique
    /// rule cannot be broken, so IsValid instead forbids any hit count.
    /// </summary>
    public class ScriptIndicatorInfo : ParserBaseIndicatorInfo
    {
        public ScriptIndicatorInfo()
        {
            this.scriptIndicatorData = new ScriptIndicatorData();
        }

        public ScriptIndicatorData scriptIndicatorData { get; set; }

        public override void CreatePattern()
        {
            this.scriptIndicatorData.CreateRegexPattern(this.Count.unique);
        }

        public override void IsValid()
        {
            int countPatternTypes = 0;
            if (this.scriptIndicatorData.RegexPattens.Count != 0)
            {
                countPatternTypes++;
            }

            if (countPatternTypes == 0)
            {
                throw new IndicatorNotValidException("All_Patterns_Are_Empty");
            }

            // count not allowed with script due to RAM issues
            if (this.Count.number != 0)
            {
                // Any non-zero Count.number is rejected. A script indicator that passes therefore
                // has Count.NeedToUse false, and its ReachToLimit returns true on every call.
                throw new IndicatorNotValidException("Count_Not_Allowed_In_Script_Data_Due_To_RAM_Issues");
            }
        }

        public override string ToString()
        {
            return string.Format(@"
                ScriptIndicatorData: {0}
                Count: {1}",
                this.scriptIndicatorData.ToString(),
                this.Count.ToString());
        }
    }

    /// <summary>
    /// Tags itself DataType.Script after the base constructor has set Unknown.
    /// </summary>
    public class ScriptIndicator : ParserBaseIndicator
    {
        public ScriptIndicator()
        {
            this.scriptIndicatorInfo = new ScriptIndicatorInfo();
            this.IndicatorType = DataType.Script;
        }

        public ScriptIndicatorInfo scriptIndicatorInfo { get; set; }
    }

    public class ScriptIndicators
    {
        public ScriptIndicators()
        {
            this.scriptIndicators = new List<ScriptIndicator>();
        }

        public List<ScriptIndicator> scriptIndicators { get; set; }
    }

    /// <summary>
    /// Common identity of every indicator: uid kept as given, name lowercased, a DataType set by
    /// subclasses, and an IndicatorLogic defaulting to RelatedToSpecificRule.
    /// </summary>
    public abstract class ParserBaseIndicator
    {
        public ParserBaseIndicator()
        {
            this.uid = string.Empty;
            this.name = string.Empty;
            this._name = string.Empty;
            this.IndicatorType = DataType.Unknown;
            this.IndicatorLogic = IndicatorLogic.RelatedToSpecificRule;
        }

        public string uid { get; set; }

        public string name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value.ToLower();
            }
        }

        public DataType IndicatorType { get; set; }

        public IndicatorLogic IndicatorLogic { get; set; }

        /// <summary>
        /// Returns true when the lowercased name is a key of
        /// Signatures.Instance.IndicatorKeyRuleValue, or when the indicator is marked
        /// NotRelatedToSpecificRule. With the default logic, an indicator whose name has no entry
        /// returns false.
        /// </summary>
        public bool HasRelatedRule()
        {
            if (Signatures.Instance.IndicatorKeyRuleValue.ContainsKey(this.name) || this.IndicatorLogic == IndicatorLogic.NotRelatedToSpecificRule)
            {
                return true;
            }

            return false;
        }

        private string _name;
    }

    public abstract class ParserBaseIndicatorInfo
    {
        /// <summary>
        /// Each instance starts with its own Count, so counting state belongs to one indicator
        /// unless the Count property is reassigned.
        /// </summary>
        public ParserBaseIndicatorInfo()
        {
            this.Count = new Count();
        }

        public Count Count { get; set; }

        public abstract void CreatePattern();

        public abstract void IsValid();

        public abstract override string ToString();

        protected static Type _source = typeof(ParserBaseIndicatorInfo);
    }

    /// <summary>
    /// Hit threshold for one indicator, plus per-process tallies keyed by the record's
    /// PidCreationTime. number is the required hit count, and 0 means counting is off. interval and
    /// unique are passed unchanged to each ProcessCounter.Update.
    /// </summary>
    public class Count
    {
        public Count()
        {
            this.interval = 0;
            this.number = 0;
            this.unique = false;
            this._processesHits = new Dictionary<string, ProcessCounter>();
        }


        public int number { get; set; }

        public double interval { get; set; }

        public bool unique { get; set; }

        public bool NeedToUse()
        {
            return this.number != 0;
        }


        /// <summary>
        /// Looks up the tally for the record's process and creates one on the first hit.
        /// ProcessCounter.Update then applies the unique flag and the interval to the new hitInfo.
        /// The counter is written back under the same key so that a newly created one is stored.
        /// </summary>
        public void SetInfo(RecordBase rec, string hitInfo)
        {
            ProcessCounter info;

            if (!this._processesHits.TryGetValue(rec.PidCreationTime, out info))
            {
                info = new ProcessCounter();
            }

            info.Update(this.unique, this.interval, hitInfo);

            this._processesHits[rec.PidCreationTime] = info;
        }

        /// <summary>
        /// Answers whether the count condition is met for the given process. With counting off the
        /// answer is always true. A process never seen by SetInfo gets false. Otherwise
        /// ProcessCounter.NumberOfHitsMatch decides against number.
        /// </summary>
        public bool ReachToLimit(string pidCreationTime)
        {
            if (!this.NeedToUse())
            {
                return true;
            }

            ProcessCounter info;

            if (!this._processesHits.TryGetValue(pidCreationTime, out info))
            {
                return false;
            }

            if (!info.NumberOfHitsMatch(this.number))
            {
                return false;
            }

            Logger.Instance.Log(LogLevel.Trace, _source, "Recent counter for PidCreationTime: {0} CounterInfo: Count: {1} Unique: {2} HitsInfo: {3}", 
                pidCreationTime,
                this.number,
                this.unique ? "True" : "False",
                this.unique ? string.Join(",", info.HitsInfo) : "Not required because unique is false");

            // Once the limit is met, the logged hit details for that process are cleared. The
            // counter entry itself stays in the dictionary.
            info.HitsInfo.Clear();
            return true;
        }

        /// <summary>
        /// Returns the counter's Count for a known process and 0 for one never recorded, so callers
        /// need no existence check.
        /// </summary>
        public int GetCount(string pidCreationTime)
        {
            ProcessCounter info;

            if (this._processesHits.TryGetValue(pidCreationTime, out info))
            {
                return info.Count;
            }

            return 0;
        }

        public override string ToString()
        {
            return string.Format(@"
                    Interval: {0}
                    Number: {1}
                    Unique: {2}",
                this.interval,
                this.number,
                this.unique);
        }

        private static Type _source = typeof(Count);

        private Dictionary<string, ProcessCounter> _processesHits;
    }
}
