/*
 * Defines the data-contract shapes that hold each loaded indicator's matching criteria for each
 * record type: file, registry, process, network with nested HTTP fields, and script. Each
 * criterion is a subclass of ParserBaseIndicatorAttribute, whose regex list
 * Signatures.MatchIndicator tests against one record field; the subclasses add no members. Each
 * info class also carries a Count that Signatures passes into every attribute check and then tests
 * with ReachToLimit. File and registry info also carry an op-mask string that is compared with the
 * record's op mask.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace NGAV.Core.Signatures.ParserUnsharedFormat
{
    /*       File Info            */

    [DataContract]
    public class FileIndicatorInfo
    {
        /// <summary>
        /// Passed into every attribute match for this indicator, then checked with ReachToLimit
        /// after the name and path checks pass.
        /// </summary>
        [DataMember]
        public Count Count { get; set; }
        /// <summary>
        /// Tested against the file name of both Path and NewPath; either one may satisfy it.
        /// </summary>
        [DataMember]
        public IndicatorInfoFileName fileIndicatorName { get; set; }
        /// <summary>
        /// Tested against the full Path and NewPath; either one may satisfy it.
        /// </summary>
        [DataMember]
        public IndicatorInfoFileFullPath fileIndicatorFullPath { get; set; }
        /// <summary>
        /// Checked by HelperOpMask.IsMatched against the record's op mask before any attribute is
        /// tested.
        /// </summary>
        [DataMember]
        public string fileIndicatorOpMask { get; set; }
    }

    [DataContract]
    public class IndicatorInfoFileName : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoFileFullPath : ParserBaseIndicatorAttribute
    { }


    /*       Reg Info            */
    [DataContract]
    public class RegIndicatorInfo
    {
        [DataMember]
        public Count Count { get; set; }
        /// <summary>
        /// Key, value, new data and old data must each match whenever they hold patterns.
        /// </summary>
        [DataMember]
        public IndicatorInfoRegKey regIndicatorKey { get; set; }
        [DataMember]
        public IndicatorInfoRegValue regIndicatorValue { get; set; }
        [DataMember]
        public IndicatorInfoRegOldData regIndicatorOldData { get; set; }
        [DataMember]
        public IndicatorInfoRegNewData regIndicatorNewData { get; set; }
        /// <summary>
        /// Checked before the four registry attributes; a mismatch skips the indicator.
        /// </summary>
        [DataMember]
        public string regIndicatorOpMask { get; set; }
    }

    [DataContract]
    public class IndicatorInfoRegKey : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoRegValue : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoRegOldData : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoRegNewData : ParserBaseIndicatorAttribute
    { }


    /*       Ps Info            */
    [DataContract]
    public class PsIndicatorInfo
    {
        [DataMember]
        public Count Count { get; set; }
        [DataMember]
        public IndicatorInfoPsPath psIndicatorPath { get; set; }
        /// <summary>
        /// Passes if either the lowercased raw args or the decoded args match.
        /// </summary>
        [DataMember]
        public IndicatorInfoPsArgs psIndicatorArgs { get; set; }
        [DataMember]
        public IndicatorInfoPsMd5 psIndicatorMd5 { get; set; }
        [DataMember]
        public IndicatorInfoPsSigner psIndicatorSigner { get; set; }
        /// <summary>
        /// Has the same attribute type as the signer field but is tested against the record's
        /// InvalidSigner value.
        /// </summary>
        [DataMember]
        public IndicatorInfoPsSigner psIndicatorInvalidSigner { get; set; }
    }

    [DataContract]
    public class IndicatorInfoPsPath : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoPsArgs : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoPsMd5 : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoPsSigner : ParserBaseIndicatorAttribute
    { }

    /*       Network Info            */
    [DataContract]
    public class NetIndicatorInfo
    {
        [DataMember]
        public Count Count { get; set; }
        /// <summary>
        /// URL, referer and user agent are checked first; action is checked only after IP and port
        /// pass.
        /// </summary>
        [DataMember]
        public IndicatorHTTP netIndicatorHTTP { get; set; }
        /// <summary>
        /// One pattern set is tested against both the source and the destination IP; either one may
        /// match.
        /// </summary>
        [DataMember]
        public IndicatorInfoNetIp netIndicatorIp { get; set; }
        /// <summary>
        /// One pattern set is tested against both the source and the destination port; either one
        /// may match.
        /// </summary>
        [DataMember]
        public IndicatorInfoNetPort netIndicatorPort { get; set; }
        [DataMember]
        public IndicatorInfoNetIsListen netIndicatorIsListen { get; set; }
    }

    /*       Net+HTTP Info            */
    [DataContract]
    public class IndicatorHTTP
    {
        [DataMember]
        public IndicatorInfoNetHttpUrl netIndicatorHTTPUrl { get; set; }
        [DataMember]
        public IndicatorInfoNetHttpReferer netIndicatorHTTPReferer { get; set; }
        [DataMember]
        public IndicatorInfoNetHttpUserAgent netIndicatorHTTPUserAgent { get; set; }
        [DataMember]
        public IndicatorInfoNetHttpAction netIndicatorHTTPAction { get; set; }
    }

    [DataContract]
    public class IndicatorInfoNetIp : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetPort : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetIsListen : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetHttpUrl : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetHttpReferer : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetHttpUserAgent : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class IndicatorInfoNetHttpAction : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class ScriptIndicatorInfo
    {
        [DataMember]
        public Count Count { get; set; }
        /// <summary>
        /// Tested against the script text after it is lowercased.
        /// </summary>
        [DataMember]
        public IndicatorInfoScriptData scriptIndicatorData { get; set; }
    }

    [DataContract]
    public class IndicatorInfoScriptData : ParserBaseIndicatorAttribute
    { }

    [DataContract]
    public class ParserBaseIndicatorAttribute
    {
        /// <summary>
        /// An empty list places no constraint: MatchIndicator returns true without reading the
        /// record value.
        /// </summary>
        [DataMember]
        public List<Regex> RegexPattens { get; set; }
        public ParserBaseIndicatorAttribute()
        {
            //Needed so the ToList function that used  later, wont return NULL.
            RegexPattens = new List<Regex>();
        }
    }

    /// <summary>
    /// Pairs a unique ID string with a set of rule ID strings; the HashSet keeps each rule ID only
    /// once.
    /// </summary>
    [DataContract]
    public class ActionPropertiesAttribute
    {
        [DataMember]
        public string UniqueId { get; set; }
        [DataMember]
        public HashSet<string> BehavioralGuardMatchesRulesIDs { get; set; }
    }
}
