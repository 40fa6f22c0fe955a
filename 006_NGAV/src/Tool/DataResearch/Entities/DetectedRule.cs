/*
 * Records one fired rule: its name, each process id it fired for, and the indicator tokens found
 * anywhere in the rule's trees, gathered once when the entry is built.
 */
using System.Collections.Generic;
using System.Linq;
using NGAV.Core.Signatures;
using NGAV.Core.DataAggregation.Process;
using NGAV.Core.Signatures.Parser;
using Newtonsoft.Json;


namespace NGAV.Tool.DataResearch.Entities
{
    // Contains detail regarding detected rule
    public class DetectedRule
    {
        private string _name;

        private List<string> _pidList;

        private List<string> _related_ind;

  
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<string> PidList
        {
            get { return _pidList; }
            set { _pidList = value; }
        }

        public List<string> Related_ind
        {
            get { return _related_ind; }
            set { _related_ind = value; }
        }


        /// <summary>
        /// Looks the rule up by name in Signatures.Instance.Rules, flattens each of its tree roots
        /// into a node list and appends every node's indicator tokens in that order, so a token
        /// used by two nodes appears twice. Later pids for the same rule are added through PidList
        /// by Matches.
        /// </summary>
        public DetectedRule(string name, string pid)
        {
            _name = name;
            _related_ind = new List<string>();
            // Creating pid list for a detected rule
            _pidList = new List<string>();
            _pidList.Add(pid);

            // Retrieving all the indicators for this rule
            var allNodes = new List<ProcessRuleTree>();
            Signatures.Instance.Rules[name].RuleTreeRoots.ForEach(root => allNodes.AddRange(root.Flatten().ToList()));
            foreach (var rule in allNodes)
            {
                _related_ind.AddRange(rule.GetIndicatorsTokens());
            }   
        }
    }
}
