/*
 * Base class for a process rule. It holds the rule's condition trees, one execution-tree slot per
 * matchable part, ML and reputation validation settings, and a detection count. Subclasses decide
 * how many execution slots exist through SetDefault. They fill those slots as parts match and call
 * SetDefault again to reset.
 */
using System;
using System.Collections.Generic;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.ML;
using NGAV.Const;

namespace NGAV.Core.DataAggregation.Process
{
    public abstract class ProcessRuleBase
    {
        private static Type _source = typeof(ProcessRuleBase);

        public abstract void SetDefault();

        public string RuleMetadataPath { get; set; }

        public ComponentType ComponentType { get; private set; }

        public bool ValidateByReputation { get; private set; }

        public bool ValidateByMachineLearning { get; protected set; }

        public int NumberOfDetections { get; private set; }

        public MLResult MLResult { get; set; }

        public List<TreeNode<ProcessExecutionTree>> ExecutionTreeRoots { get; set; }

        public List<TreeNode<ProcessRuleTree>> RuleTreeRoots { get; private set; }

        public ProcessRuleBase(List<TreeNode<ProcessRuleTree>> root, string ruleMetadataPath, ComponentType componentType, bool validateByReputation)
        {
            RuleTreeRoots = root;
            RuleMetadataPath = ruleMetadataPath;
            ValidateByReputation = validateByReputation;
            ComponentType = componentType;
            MLResult = new MLResult();
            // This list is created before a subclass constructor runs, so SetDefault can fill it
            // from there.
            ExecutionTreeRoots = new List<TreeNode<ProcessExecutionTree>>();
            NumberOfDetections = 0;
        }

        public void SetCountOfDetections()
        {
            NumberOfDetections++;
        }

        /// <summary>
        /// Adds the rule ID to MatchedRules of every node yielded by Flatten in every current
        /// execution tree.
        /// </summary>
        public void MarkRuleAsAlreadyDetected(string ruleId)
        {
            foreach (TreeNode<ProcessExecutionTree> processTree in ExecutionTreeRoots)
            {
                foreach (ProcessExecutionTree flattenedRule in processTree.Flatten())
                {
                    flattenedRule.MatchedRules.Add(ruleId);
                }
            }
        }
    }
}
