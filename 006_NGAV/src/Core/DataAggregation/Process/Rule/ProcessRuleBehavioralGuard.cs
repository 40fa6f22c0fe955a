/*
 * Tracks a BehavioralGuard rule made of several root conditions. It keeps one matched flag and one
 * execution-tree slot per root, created by SetDefault. The rule matches only when every root has
 * been marked matched through SetBehavioralGuardInfo. SetDefault clears all flags and slots for a
 * fresh evaluation.
 */
using System;
using System.Collections.Generic;
using NGAV.Helpers;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Logging;
using NGAV.Const;
using System.Linq;

namespace NGAV.Core.DataAggregation.Process.Rule
{
    public class ProcessRuleBehavioralGuard : ProcessRuleBase
    {
        private static Type _source = typeof(ProcessRuleBehavioralGuard);
        private int _rootsCount;

        public List<bool> MatchedRootsByIndex { get; private set; }

        public ProcessRuleBehavioralGuard(List<TreeNode<ProcessRuleTree>> root, string ruleMetadataPath, ComponentType componentType, bool validateByReputation, bool validateByMachineLearning)
            : base(root, ruleMetadataPath, componentType, validateByReputation)
        {
            // The root count is fixed here, and SetDefault always recreates this many slots.
            _rootsCount = root.Count;
            MatchedRootsByIndex = new List<bool>();
            ValidateByMachineLearning = validateByMachineLearning;
            SetDefault();
        }

        public override void SetDefault()
        {
            MatchedRootsByIndex.Clear();
            ExecutionTreeRoots.Clear();

            for (int i = 0; i < _rootsCount; i++)
            {
                MatchedRootsByIndex.Add(false);
                ExecutionTreeRoots.Add(new TreeNode<ProcessExecutionTree>(new ProcessExecutionTree()));
            }
        }

        public bool IsMatchedBehavioralGuardRule()
        {
            // All returns true on an empty list, so a rule built with no roots counts as matched.
            return MatchedRootsByIndex.All((matchedSubTreeCount) => { return matchedSubTreeCount; });
        }

        public void SetBehavioralGuardInfo(int ruleIndex, TreeNode<ProcessExecutionTree> matchedTree)
        {
            // ruleIndex must be below the root count, or the List indexer throws.
            MatchedRootsByIndex[ruleIndex] = true;
            ExecutionTreeRoots[ruleIndex] = matchedTree;
        }
    }
}
