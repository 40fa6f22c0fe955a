/*
 * Parses the text of one YARA-style rule. It flattens the text to one line and extracts the rule
 * name and condition, both lowercased. Each token in the condition becomes a file or registry
 * indicator, and each token in the condition is rewritten to a unique ID. The rule then keeps the
 * rewritten condition. CreateIndicators must run before CreateRule, because it edits the condition
 * through ref; the static counters tie the token IDs to their order in the condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Const;
using NGAV.Logging;
using NGAV.Helpers;
namespace NGAV.YARA.YARAparser
{
    /// <summary>
    /// Turns one rule's text into a single Rule plus one indicator per weldevel token in its
    /// condition. The counters are static, so parsing is not reentrant across threads.
    /// </summary>
    class YaraParser
    {
        static Type _source = typeof(YaraParser);
        /// <summary>
        /// Numbers the indicators within one parse and is appended to each ID; CreateIndicators
        /// resets it.
        /// </summary>
        static int _count = 0;
        /// <summary>
        /// Offset where the next ReplaceFirst search starts. When a token occurs twice, the second
        /// replacement lands on the later occurrence rather than on the first.
        /// </summary>
        static int _lastPos = 0;
        /// <summary>
        /// The nested initializers have no new, so they fill the objects FileIndicator already
        /// creates. The patterns = {...} form calls Add on the existing collection.
        /// </summary>
        static ParserBaseIndicator FileIndicator(string indicatorID, string indicatorToken, string opMask)
        {
            return new FileIndicator
            {
                uid = String.Format("UID_{0}", indicatorID),
                name = indicatorID,
                fileIndicatorInfo =
                {
                    fileIndicatorOpMask = opMask,
                    fileIndicatorFullPath =
                    {
                        patterns = {indicatorToken}
                    }
                }
            };
        }

        static ParserBaseIndicator RegistryIndicator(string indicatorID, string indicatorToken, string opMask)
        {
            return new RegIndicator
            {
                uid = String.Format("UID_{0}", indicatorID),
                name = indicatorID,
                regIndicatorInfo =
                {
                    regIndicatorOpMask = opMask,
                    regIndicatorKey =
                    {
                        patterns = {indicatorToken}
                    }
                }
            };
        }

        /// <summary>
        /// Wraps the condition in a single Process whose UID is Constants.YaraShared followed by
        /// the rule name. The rule's uid is the bare rule name.
        /// </summary>
        static Rule CreateRule(string ruleName, string condition)
        {
            var rule = new Rule();
            var proc = new Process();
            proc.condition = condition;
            proc.UID = Constants.YaraShared+ruleName;
            rule.uid = ruleName;
            rule.processes.Add(proc);
            return rule;
        }

        public static void ParseFile(string data, ref Rule rule, ref List<ParserBaseIndicator> indicators)
        {
            // Tabs, CR and LF become spaces, so RegexRule sees the whole rule on one line.
            var yaraWithoutTabsSpacesNewLines = Regex.Replace(data, @"\t|\n|\r", " ");
            var ruleMatch = Constants.RegexRule.Match(yaraWithoutTabsSpacesNewLines);
            if (!ruleMatch.Success)
            {
                throw new FormatException(String.Format("Faild to replace new lines for yara data: {0}, with Regex: {1}", data, Constants.RegexRule));
            }
            var ruleName = ruleMatch.Groups[1].Value.Trim().ToLower();
            var condition = ruleMatch.Groups[2].Value.Trim().ToLower();
            Logger.Instance.Log(LogLevel.Trace, _source, "Starting parse yara data: {0}, RuleName: {1}, Condition: {2}", data, ruleName, condition);
            // Must run before CreateRule, because it rewrites condition in place and the rule has
            // to store the rewritten form.
            indicators = CreateIndicators(ref condition);
            rule = CreateRule(ruleName, condition);
            if (indicators == null)
            {
                throw new FormatException("After_Finish_Parse_Yara_File_Indicators_List_Is_Null");
            }
            if (rule == null)
            {
                throw new FormatException("After_Finish_Parse_Yara_File_Rules_List_Is_Null");
            }
            if (indicators.Count == 0)
            {
                throw new FormatException("After_Finish_Parse_Yara_File_Indicators_List_Count_Is_Zero");
            }
        }
        /// <summary>
        /// Resets both counters, so the IDs and search positions of one parse do not carry over
        /// into the next.
        /// </summary>
        static List<ParserBaseIndicator> CreateIndicators(ref string condition)
        {
            _count = 0;
            _lastPos = 0;
            var indicatorsTokens = GetIndicatorsTokens(condition);
            var indicators = new List<ParserBaseIndicator>();
            foreach (var indicatorToken in indicatorsTokens)
            {
                indicators.Add(IndicatorFactory(indicatorToken, ref condition));
            }
            return indicators;
        }

        static ParserBaseIndicator IndicatorFactory(string indicatorToken, ref string condition)
        {
            _count++;
            // Spaces in the token are replaced by Constants.SpaceToAvoidSplit, and the counter is
            // added after an underscore. The third token gets the suffix "_3".
            var indicatorID = indicatorToken.Replace(" ", Constants.SpaceToAvoidSplit) + "_" + _count;
            condition = ReplaceFirst(condition, indicatorToken, indicatorID);
            // The pattern comes from the text between "(/" and "/)", while the type and op mask
            // come from the raw token.
            var indicator = CleanIndicator(indicatorToken);
            DataType type = DataType.Unknown;
            string opMask = string.Empty;
            HelperYara.GetIndicatorTypeAndOp(indicatorToken, ref type, ref opMask);
            if (String.IsNullOrEmpty(opMask))
            {
                throw new FormatException(String.Format("Cannot find op mask for yara Indicator: {0}", indicatorToken));
            }
            // Only File and Registry yield indicators; any other type, including Unknown, throws.
            switch (type)
            {
                case DataType.File:
                    return FileIndicator(indicatorID, indicator, opMask);
                case DataType.Registry:
                    return RegistryIndicator(indicatorID, indicator, opMask);
                default:
                    throw new FormatException(String.Format("Cannot find indicator type for yara Indicator: {0}", indicatorToken));
            }
        }
        static List<string> GetIndicatorsTokens(string condition)
        {
            // Puts every weldevel on its own line so RegexCondition can match tokens one by one.
            // Any match that does not begin with a weldevel aborts the whole parse.
            var ruleWithWeldevelsOnNewLines = condition.Replace(Constants.WeldeVel, Environment.NewLine + Constants.WeldeVel);
            // Each match is treated as one candidate token.
            var matches = Constants.RegexCondition.Matches(ruleWithWeldevelsOnNewLines);
            if (matches.Count == 0)
            {
                throw new FormatException(String.Format("Faild to parse yara condtion: {0}", condition));
            }
            var list = new List<string>();
            foreach (Match match in matches)
            {
                var yaraIndicator = match.Value;
                if (!yaraIndicator.StartsWith(Constants.WeldeVel))
                {
                    throw new FormatException(String.Format("Skipping yara condition: {0} not starts with weldevel", yaraIndicator));
                }
                // Trimming removes the inserted newline, so ReplaceFirst can find the token in the
                // condition, which has no newlines.
                list.Add(yaraIndicator.Trim());
            }
            return list;
        }

        /// <summary>
        /// For "x(/abc/)", prefixPos is 1 and suffixPos is 6. After skipping "(/", prefixPos is 3,
        /// and Substring(3, 3) returns "abc".
        /// </summary>
        static string CleanIndicator(string indicator)
        {
            var prefixPos = indicator.IndexOf("(/");
            var suffixPos = indicator.LastIndexOf("/)");
            if (suffixPos == -1)
            {
                // Falls back to the case-insensitive closing "/i)" when the token has no plain
                // "/)".
                suffixPos = indicator.LastIndexOf("/i)");
            }
            if (prefixPos == -1 || suffixPos == -1 || prefixPos == suffixPos)
            {
                throw new FormatException(String.Format("Cannot clean yara Indicator: {0}, PrefixPos: {1}, SuffixPos: {2}", indicator, prefixPos, suffixPos));
            }
            prefixPos += "(/".Length;
            return indicator.Substring(prefixPos, suffixPos - prefixPos).Trim();
        }

        static string ReplaceFirst(string text, string search, string replace)
        {
            // The search begins at _lastPos, so a token found before the previous replacement's
            // end is not matched again. A token that no longer appears after that point throws
            // FormatException.
            var pos = text.IndexOf(search, _lastPos);
            if (pos < 0)
            {
                throw new FormatException(String.Format("Cannot replace first for yara Indicator: {0}, in Text: {1}", search, text));
            }
            _lastPos = pos + search.Length;
            return text.Substring(0, pos) + replace + text.Substring(_lastPos);
        }

    }
}
