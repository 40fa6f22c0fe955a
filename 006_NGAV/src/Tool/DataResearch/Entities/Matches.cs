/*
 * Collects what the engine matched during a research run, per process id kept as a string.
 * Indicator matches are keyed by indicator id and then pid, and fired rules are kept as one
 * DetectedRule per rule name holding all its pids. Evaluated indicators map each indicator to the
 * pids it was evaluated for.
 */
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.DataAggregation.Process;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation.Records;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Helpers;
using NGAV.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NGAV.Tool.DataResearch.Entities
{
    // Contains three maps
    // One for the OS mathces of an indicator
    // Second for the detected rules
    // Third for the evaluated indicators
    public class Matches
    {
        /// <summary>
        /// Indicator id to a map from pid to match data; e.g. two records for pid 42 matching
        /// indicator A leave one entry, A -&gt; {"42": data of the later record}.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _matchedIndicators;

        private List<DetectedRule> _matchedRules;

        /// <summary>
        /// Indicator to pids in call order; each evaluation appends its pid, so repeats are kept.
        /// </summary>
        private Dictionary<string, List<string>> _evaluatedIndicators;
           

        public Dictionary<string, Dictionary<string, string>> MatchedIndicators
        {
            get { return _matchedIndicators; }
            set { _matchedIndicators = value; }
        }

        public Dictionary<string, List<string>> EvaluatedIndicators
        {
            get { return _evaluatedIndicators; }
            set { _evaluatedIndicators = value; }
        }

        public List<DetectedRule> MatchedRules
        {
            get { return _matchedRules; }
            set { _matchedRules = value; }
        }

        public Matches()
        {
            _matchedIndicators = new Dictionary<string, Dictionary<string, string>>();
            _evaluatedIndicators = new Dictionary<string, List<string>>();
            _matchedRules = new List<DetectedRule>();
        }


        public void AddMatchedIndicators(RecordBase record)
        {
            foreach (var iMatch in record.IndicatorMatches)
            {


                Dictionary<string, string> pidToMatch;

                if (_matchedIndicators.TryGetValue(iMatch.Id, out pidToMatch))
                {
                    pidToMatch[record.Pid.ToString()] = iMatch.Data;
                }
                else
                {
                    pidToMatch = new Dictionary<string, string>();
                    pidToMatch[record.Pid.ToString()] = iMatch.Data;
                    _matchedIndicators.Add(iMatch.Id, pidToMatch);
                }
            }

        }

        // Sees if the rule already exists to add a pid to its compound
        // Or creates a new one 
        public void AddMatchedRule(string name, string pid)
        {
            bool exist = false;

            // A name seen before gets the pid appended to each entry with that name, even a pid
            // already listed. Only the first call for a name builds a DetectedRule, which also
            // gathers the rule's indicators.
            foreach (var rule in _matchedRules.Where(rule => rule.Name.Equals(name)))
            {
                rule.PidList.Add(pid);
                exist = true;
            }

            if (!exist)
            {
                _matchedRules.Add(new DetectedRule(name, pid));
            }


        }

        public void AddEvaluatedIndicator(string indicator, string pid)
        {
            List<string> pidList;
            if (_evaluatedIndicators.TryGetValue(indicator, out pidList))
            {
                pidList.Add(pid);
            }
            else
            {
                pidList = new List<string>();
                pidList.Add(pid);
                _evaluatedIndicators.Add(indicator, pidList);
            }

        }

    }
}
