/*
 * Holds the JSON-shaped input of the unshared signature format: regex attributes of indicators,
 * and rules made of nested process conditions. ParserBaseIndicatorAttribute receives raw pattern
 * strings, and CreateRegexPattern checks them, optionally lowercases them, compiles them into
 * RegexPattens and then discards the raw strings. Rule and Process carry a rule's uid, its name
 * and a tree of lowercased conditions that ParserManager turns into rule trees.
 */
using NGAV.Tool.DataResearch;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NGAV.Const;
using NGAV.Core.Exceptions;
using NGAV.Logging;

namespace NGAV.Core.Signatures.ParserUnsharedFormat
{
    public class ParserBaseIndicatorAttribute
    {
        private static Type _source = typeof(ParserBaseIndicatorAttribute);
        public ParserBaseIndicatorAttribute()
        {
            RegexPattens = new List<Regex>();
            patterns = new List<string>();
            ToLower = string.Empty;
            _patterns = new List<string>();
        }
        private List<String> _patterns { get; set; }

        /// <summary>
        /// Raw pattern strings are kept only until CreateRegexPattern runs; that method clears the
        /// list afterwards, even when it throws.
        /// </summary>
        public List<String> patterns
        {
            get
            {
                return _patterns;
            }
            set
            {
                _patterns = value;
            }
        }

        /// <summary>
        /// Filled only by CreateRegexPattern: one Regex per pattern when unique, otherwise a single
        /// alternation of all patterns.
        /// </summary>
        public List<Regex> RegexPattens { get; set; }
        /// <summary>
        /// Compared case-insensitively with "false"; any other value, including the empty default,
        /// turns lowercasing on.
        /// </summary>
        public string ToLower { get; set; }



        public void CreateRegexPattern(bool isUnique)
        {
            try
            {
                // With no patterns nothing is added, so RegexPattens stays empty and
                // PsIndicatorInfo.IsValid counts this attribute as absent.
                if (_patterns.Count == 0)
                {
                    return;
                }
                // Runs before lowercasing, so an error log shows the pattern as written; a throw
                // here still reaches the finally that clears the list.
                ValidateRegexs();
                if (ToLower.ToLower() != "false")
                {
                    // Escapes (\S, \p{Lu}, ...) keep their case, so their meaning does not change.
                    _patterns = _patterns.ConvertAll(pattern => Regex.Replace(pattern, @"\\[pP]\{[^}]*\}|\\.|[^\\]+",
                        part => part.Value.StartsWith(@"\") ? part.Value : part.Value.ToLower()));
                }
                if (isUnique)
                {
                    _patterns.ForEach(pattern => RegexPattens.Add(new Regex(pattern, RegexOptions.Compiled)));
                    return;
                }
                // Example: patterns "a.exe" and "b" become the single regex "a.exe|b", which
                // matches if any one of them does.
                RegexPattens.Add(new Regex(String.Join(@"|", _patterns), RegexOptions.Compiled));
            }
            finally
            {
                _patterns.Clear();
            }
            
        }

        /// <summary>
        /// Builds a Regex from each pattern in turn; on the first that fails it logs that pattern,
        /// and the finally throws IndicatorNotValidException, so later patterns are never checked.
        /// </summary>
        public void ValidateRegexs()
        {
            bool isValid = true;
            foreach (var pattern in _patterns)
            {
                try
                {
                    new Regex(pattern);
                }
                catch (Exception)
                {
                    Logger.Instance.Log(LogLevel.Error, _source, "Regex: {0} Not valid", pattern);
                    isValid = false;
                    continue;
                }
                finally
                {
                    if (!isValid)
                    {
                        throw new IndicatorNotValidException("RegexNotValid");
                    }
                }
            }

        }

        public override string ToString()
        {

            // An empty ToLower is printed as "True" because the empty default enables lowercasing.
            return string.Format(
           ("\n" +
               "                    ToLower: {0}" + "\n" +
               "                    Pattern: {1}"),
            ToLower == string.Empty ? "True" : ToLower,
            RegexPattens.Count == 0 ? "empty" : string.Join(Environment.NewLine + "                             ", RegexPattens)
           );
        }
    }

    /// <summary>
    /// One node of a rule's process tree; condition is lowercased on assignment, and process holds
    /// the child nodes.
    /// </summary>
    public class Process
    {
        private string _condition;

        public string condition
        {
            get { return _condition; }
            set { _condition = value.ToLower(); }
        }

        public string UID { get; set; }

        public List<Process> process { get; set; }

        public Process()
        {
            condition = string.Empty;
            UID = string.Empty;
            _condition = string.Empty;
            process = new List<Process>();
        }
    }

    /// <summary>
    /// A rule as read from JSON; uid is lowercased on assignment, and each entry in processes
    /// becomes one root tree in ParserManager.GenerateRule.
    /// </summary>
    public class Rule
    {
        private string _uid;
        public string uid
        {
            get { return _uid; }
            set { _uid = value.ToLower(); }
        }

        public string Name { get; set; }

        public List<Process> processes { get; set; }


        public Rule()
        {
            uid = string.Empty;
            _uid = string.Empty;
            Name = string.Empty;
            processes = new List<Process>();
        }
    }
}
