/*
 * Tracks a YARA rule whose single condition lists several indicators. It keeps one execution-tree
 * slot and one matched flag per indicator. Each indicator name is mapped to a fixed slot index
 * when the rule is built. SetYaraInfo stores the matching process tree in that indicator's slot
 * and marks the indicator matched. SetDefault clears all slots and flags.
 */
using System;
using System.Collections.Generic;
using NGAV.Helpers;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Logging;
using NGAV.Const;
using NGAV.Core.Reporting;
using NGAV.Core.DataAggregation.Indicators;
using System.Linq;

namespace NGAV.Core.DataAggregation.Process.Rule
{
    public class ProcessRuleYara : ProcessRuleBase
    {
        private static Type _source = typeof(ProcessRuleYara);
        private Dictionary<string, int> _yaraIndicatorsIndexer;

        public Dictionary<string, bool> YaraIndicatorState { get; private set; }

        public ProcessRuleYara(List<TreeNode<ProcessRuleTree>> root, string ruleMetadataPath, ComponentType componentType, bool validateByReputation)
            : base(root, ruleMetadataPath, componentType, validateByReputation)
        {

            YaraIndicatorState = new Dictionary<string, bool>();
            var indicatorIndex = 0;

            //When matching YARA rule we always have only 1 subrule Condition. We need this just for consistency with the current structure.
            _yaraIndicatorsIndexer = RuleTreeRoots[0].Value.IndicatorsTokens.ToDictionary(indicatorToken => indicatorToken.Key, tokenRes => indicatorIndex++);

            SetDefault();
        }

        public override void SetDefault()
        {
            YaraIndicatorState.Clear();
            ExecutionTreeRoots.Clear();

            // Slots are added in the indexer's key order, so slot i belongs to the indicator
            // mapped to i.
            foreach (var indicator in _yaraIndicatorsIndexer.Keys)
            {
                YaraIndicatorState.Add(indicator, false);
                ExecutionTreeRoots.Add(new TreeNode<ProcessExecutionTree>(new ProcessExecutionTree()));
            }
        }

        public void SetYaraInfo(TreeNode<ProcessExecutionTree> matchedProc, IndicatorMatch indicatorMatch)
        {
            int ruleIndex;
            // An ID that was not in the condition is reported to telemetry and otherwise ignored.
            if (!TryGetIndex(indicatorMatch.Id, out ruleIndex))
            {
                return;
            }
            ExecutionTreeRoots[ruleIndex] = matchedProc;
            YaraIndicatorState[indicatorMatch.Id] = true;
        }

        private bool TryGetIndex(string indicator, out int executionTreeRootsIndex)
        {
            if (!_yaraIndicatorsIndexer.TryGetValue(indicator, out executionTreeRootsIndex))
            {
                var ex = new Exception("TryGetValue failed to execute");
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, String.Format("Failed to get the indicator: {0} from the dictionary", indicator));
                return false;
            }
            return true;
        }
    }
}
