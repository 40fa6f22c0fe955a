/*
 * Matches incoming records against loaded indicators, then evaluates the rules those indicators
 * belong to. MatchIndicators sends a record to a per-type matcher by its DataType. That matcher
 * tests each indicator's regex attributes through MatchIndicator and MatchRegex and attaches the
 * indicators that pass to the record. MatchRule takes a process tree node and its matched
 * indicators and finds related rules through IndicatorKeyRuleValue and Rules. It then matches each
 * rule's process-rule tree against the execution tree with MatchTrees, MatchChildren and
 * EvaluteProcess. The three dictionaries are shared state on a single instance; this class only
 * reads them.
 */
using Newtonsoft.Json;
using NGAV.Const;
using NGAV.Core.Configuration;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.DataAggregation.Process;
using NGAV.Core.Reporting;
using NGAV.Core.Reporting.Information;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Core.Signatures.Validation;
using NGAV.Core.SuspiciousEvent;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.ML;
using NGAV.Tool.DataResearch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Signatures.Parser;
using NGAV.Core.DataAggregation.Process.Rule;
using System.Text.RegularExpressions;
using System.Text;

namespace NGAV.Core.Signatures
{
    /// <summary>
    /// The private constructor and the static _instance make this a singleton, reached through
    /// Instance.
    /// </summary>
    class Signatures
    {
        #region MixedRules

        /// <summary>
        /// Returns true only when the root process satisfies the root rule node and every rule node
        /// below it is paired with a distinct process at the same relative position. The two queues
        /// advance in lockstep, so each dequeued process is the one matched to the dequeued rule
        /// node. matchedTree is replaced with a new root once the root check passes, so on failure
        /// it holds a partial tree. Every matched process, at any depth, is added as a direct child
        /// of that root.
        /// </summary>
        public bool MatchTrees(TreeNode<ProcessExecutionTree> procRootNode, TreeNode<ProcessRuleTree> ruleRootNode, ref TreeNode<ProcessExecutionTree> matchedTree, ComponentType componentType)
        {
            // The root pair is checked here; the loop below tests only children.
            if (EvaluteProcess(procRootNode, ruleRootNode, componentType) == false)
            {
                return false;
            }

            Queue<TreeNode<ProcessRuleTree>> ruleQueue = new Queue<TreeNode<ProcessRuleTree>>();
            Queue<TreeNode<ProcessExecutionTree>> procQueue = new Queue<TreeNode<ProcessExecutionTree>>();

            procQueue.Enqueue(procRootNode);
            ruleQueue.Enqueue(ruleRootNode);
            matchedTree = new TreeNode<ProcessExecutionTree>(procRootNode.Value);

            bool success = true;
            while (ruleQueue.Count > 0)
            {
                var currentProc = procQueue.Dequeue();
                var currentRule = ruleQueue.Dequeue();

                // The set is fresh for each parent, so one child process cannot satisfy two
                // sibling rule nodes. Example: rule children A and B sit under a process with
                // children p1 and p2. If p1 passes A, p1 is excluded when B is tried, so B must be
                // satisfied by p2.
                HashSet<string> matchedProcsFromTree = new HashSet<string>();
                foreach (var ruleChild in currentRule.Children)
                {
                    TreeNode<ProcessExecutionTree> sampleRoot = null;
                    if (!MatchChildren(matchedProcsFromTree, ruleChild, currentProc, ref sampleRoot, componentType))
                    {
                        // A single unmatched rule child fails the whole tree; break leaves the
                        // foreach and the check below returns false.
                        success = false;
                        break;
                    }

                    //Enques for later check s children if any exist
                    procQueue.Enqueue(sampleRoot);
                    ruleQueue.Enqueue(ruleChild);

                    matchedTree.AddChild(sampleRoot.Value);
                }

                if (!success)
                {
                    return false;
                }
            }

            return success;
        }

        /// <summary>
        /// Takes the first child of treeNode, in child order, that is not yet in
        /// matchedProcsFromTree and passes EvaluteProcess against the rule node. It records that
        /// child's PidCreationTime so later sibling rule nodes skip it. Once a child is taken, no
        /// other assignment is tried. Returns false and leaves matchedNode untouched when no child
        /// fits.
        /// </summary>
        private bool MatchChildren(HashSet<string> matchedProcsFromTree, TreeNode<ProcessRuleTree> ruleNodeChild, TreeNode<ProcessExecutionTree> treeNode, ref TreeNode<ProcessExecutionTree> matchedNode,ComponentType componentType)
        {
            foreach (var procChild in treeNode.Children)
            {
                if (!matchedProcsFromTree.Contains(procChild.Value.PidCreationTime) &&
                    EvaluteProcess(procChild, ruleNodeChild,componentType))
                {
                    matchedNode = procChild;
                    matchedProcsFromTree.Add(procChild.Value.PidCreationTime);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Delegates the decision to the rule node's own EvaluteIndicators over the process's
        /// IndicatorMatches. The finally block writes the closing separator on every exit path,
        /// including the early return and any exception.
        /// </summary>
        private bool EvaluteProcess(TreeNode<ProcessExecutionTree> treeProc, TreeNode<ProcessRuleTree> ruleProc, ComponentType detectionComponentType)
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, _source, "       ----------------------------------------------------------------------------------------------------");
                Logger.Instance.Log(LogLevel.Info, _source, "           Evaluation for process Path: {0} PidCreationTime: {1}", treeProc.Value.Path, treeProc.Value.PidCreationTime);

                // Each rule child needs its own process child in MatchChildren. Example: a rule
                // node with 3 children can never be paired with a process that has 2 children, so
                // it is rejected without evaluating indicators.
                if (ruleProc.Children.Count > treeProc.Children.Count)
                { 
                    Logger.Instance.Log(LogLevel.Info, _source, "    Ignoring evaluation for process Path: {0} process Children Count: {1} smaller than rule children Count: {2}", treeProc.Value.Path, treeProc.Children.Count, ruleProc.Children.Count);
                    return false;
                }

                return ruleProc.Value.EvaluteIndicators(treeProc.Value.IndicatorMatches, detectionComponentType);
            }
            finally
            {
                Logger.Instance.Log(LogLevel.Info, _source, "       ----------------------------------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Walks up depth ancestors from procNode into processRootNode. The predicate passed to
        /// GetAncestor tests Pid == Constants.ExecutionTreeRootPid. It returns false when the walk
        /// cannot reach that depth.
        /// </summary>
        private bool GetTreeRootByDepth(int depth, TreeNode<ProcessExecutionTree> procNode, ref TreeNode<ProcessExecutionTree> processRootNode)
        {
            Logger.Instance.Log(LogLevel.Info, _source, "   Try find tree execution root by Depth: {0}", depth);

            if (procNode.GetAncestor(depth, ref processRootNode, processInfo => processInfo.Pid == Constants.ExecutionTreeRootPid) == false) 
            { 
                Logger.Instance.Log(LogLevel.Info, _source, "Can't find root for process path: {0}, PidCreationTime: {1}, distance: {2} to big", procNode.Value.Path, procNode.Value.PidCreationTime, depth);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Incremented by MatchRule for each published detection and held at 10000 at most; the
        /// setter is public.
        /// </summary>
        public int RuleMatchCount { get; set; }

        /// <summary>
        /// The First function to call upon a new event.
        /// This function will publish matched rules
        /// </summary>
        /// <param name="treeNode"></param>
        /// <param name="MatchedIndicators"></param>
        public void MatchRule(TreeNode<ProcessExecutionTree> treeNode, List<IndicatorMatch> MatchedIndicators)
        {
            // The builders sit outside the try so the catch can report the last rule name and
            // indicator being processed. They are cleared and refilled for each item.
            StringBuilder indicatorID = new StringBuilder();
            StringBuilder ruleName = new StringBuilder();
            try
            {
                //Main Indicators  loop
                foreach (var indicatorMatch in MatchedIndicators)
                {
                    // Appends the match object's string form, not its Id.
                    indicatorID.Clear().Append(indicatorMatch);

                    Logger.Instance.Log(LogLevel.Info, _source, "Starting evaluation for Indicator ID: {0}", indicatorMatch.Id);

                    // Every indicator is recorded as evaluated for the pid before any check of
                    // whether a rule uses it.
                    DataHolder.Instance.AddEvaluatedIndicator(treeNode.Value.Pid, indicatorMatch.Id);
                    //Check if the indicator exist in our related indicator rules
                    HashSet<string> ruleNames = null;
                    // An indicator with no entry in IndicatorKeyRuleValue is logged and skipped.
                    if (GetRelatedRootRulesID(indicatorMatch, ref ruleNames))
                    {
                        //Main rules loop
                        foreach (var currentRuleName in ruleNames)
                        {
                            // Excluded rules, and rules already in this process node's
                            // MatchedRules, are skipped before any tree matching.
                            if (Policy.Instance.IsRuleExcluded(currentRuleName) || IsAlreadyTriggerd(treeNode, currentRuleName))
                            {
                                continue;
                            }

                            ruleName.Clear().Append(currentRuleName);
                            ProcessRuleBase RuleToMatch = null;

                            //is rule is main rule in rules list.
                            if (GetRuleContentByID(currentRuleName, ref RuleToMatch))
                            {
                                Logger.Instance.Log(LogLevel.Info, _source, "   Evaluate related rule Name: {0}", currentRuleName);

                                // Yara rules are matched from the triggering process itself. Any
                                // other component type is handled as a behavioral guard rule.
                                if (RuleToMatch.ComponentType == ComponentType.Yara)
                                {
                                    ProcessRuleYara yaraRule = RuleToMatch as ProcessRuleYara;
                                    if (!EvaluateYaraRule(yaraRule, treeNode, indicatorMatch))
                                    {
                                        continue;
                                    }

                                    // Dynamic indicator tokens in every rule tree are reset only
                                    // after a successful Yara match; a failed match hits the
                                    // continue above and skips this reset.
                                    RuleToMatch.RuleTreeRoots.ForEach(root => ResetRuleIndicators(root));
                                }
                                else
                                {
                                    ProcessRuleBehavioralGuard BehavioralGuardRule = RuleToMatch as ProcessRuleBehavioralGuard;
                                    if (!EvaluateBehavioralGuardRule(BehavioralGuardRule, indicatorMatch, currentRuleName, treeNode))
                                    {
                                        continue;
                                    }

                                    // The ML verdict is stored on the rule before the detection is
                                    // published below.
                                    BehavioralGuardRule.MLResult = MLMatrix.Instance.ValidateByMLMatrix(treeNode, currentRuleName);
                                }

                                // Publishing runs in this order: record the match for the pid,
                                // count it, mark the rule as detected, queue it for validation,
                                // then return its detections to default.
                                DataHolder.Instance.AddMatchedRule(treeNode.Value.Pid, currentRuleName);
                                RuleToMatch.SetCountOfDetections();        //Will only increment the counter in the rule
                                RuleToMatch.MarkRuleAsAlreadyDetected(currentRuleName);
                                // Must stay ahead of SetDefault below, so the validation entry is
                                // created before the rule's detections are reset.
                                ValidationFP.Instance.AddToValidation(new DetectedTrees(RuleToMatch));
                                RuleToMatch.SetDefault();                 //Will only set the detections of the rule to its default value
                                // The counter stops at 10000; later matches leave it there.
                                if (this.RuleMatchCount < 10000)
                                {
                                    this.RuleMatchCount++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends processing of all remaining indicators and rules for this
                // call. It is reported and not rethrown.
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, 
                    $"Failed MatchRule. rule name : {ruleName.ToString()} , indicator id : {indicatorID.ToString()}");
            }
        }

        /// <summary>
        /// Each rule tree is tried on its own. The depths where the indicator appears in a tree
        /// give candidate ancestors of treeNode to use as the execution-tree root. The first depth
        /// whose ancestor subtree matches stores the matched tree under that tree's index and ends
        /// the depth loop for that tree. The final answer comes from the rule's
        /// IsMatchedBehavioralGuardRule, called after all trees have been tried.
        /// </summary>
        private bool EvaluateBehavioralGuardRule(ProcessRuleBehavioralGuard BehavioralGuardRule, IndicatorMatch indicatorMatch, String relatedRuleID, TreeNode<ProcessExecutionTree> treeNode)
        {
            // Shared across trees and depths; it is handed to SetBehavioralGuardInfo only right
            // after a successful MatchTrees.
            TreeNode<ProcessExecutionTree> matchedTree = null;

            //Main rule tree loop:  (loop over all Rule trees)
            for (int index = 0; index < BehavioralGuardRule.RuleTreeRoots.Count; index++)
            {
                int depthToIterate = 0;
                HashSet<int> ruleDepthResaults = new HashSet<int>();

                // Example: the indicator sits on the rule root and on a grandchild, which yields
                // {0, 2}. Depth 0 matches from treeNode's own position, and depth 2 walks two
                // ancestors up from treeNode.
                GetDepthNumber(ref ruleDepthResaults, depthToIterate, indicatorMatch, BehavioralGuardRule.RuleTreeRoots[index]);
                // No depth means the indicator does not occur in this tree, so the tree is skipped
                // with a warning.
                if (ruleDepthResaults.Count == 0)
                {
                    Logger.Instance.Log(LogLevel.Warn, _source, "Can't find depth for indicator ID: {0}, In rule Name: {1}", indicatorMatch.Id, relatedRuleID);
                    continue;
                }

                //Main rule depth loop:     (loop over all related depth under specified tree)
                foreach (var ruleDepth in ruleDepthResaults)
                {
                    //Fetch tree by depth and sets the parent to be the depth  node 
                    TreeNode<ProcessExecutionTree> currentProcNode = null;
                    if (!GetTreeRootByDepth(ruleDepth, treeNode, ref currentProcNode))
                    {
                        continue;
                    }

                    if (MatchTrees(currentProcNode, BehavioralGuardRule.RuleTreeRoots[index], ref matchedTree, ComponentType.BehavioralGuard))
                    {
                        //is rule is main Behavioral Guard rule
                        BehavioralGuardRule.SetBehavioralGuardInfo(index, matchedTree);
                        break;
                    }
                }
            }
            return BehavioralGuardRule.IsMatchedBehavioralGuardRule();
        }

        /// <summary>
        /// Uses only the first rule tree root. It matches with treeNode as the execution root, with
        /// no ancestor walk, after SetYaraInfo has run. The matched tree is not used further.
        /// </summary>
        private bool EvaluateYaraRule(ProcessRuleYara yaraRule, TreeNode<ProcessExecutionTree> treeNode, IndicatorMatch indicatorMatch)
        {
            TreeNode<ProcessExecutionTree> matchedTree = null;
            yaraRule.SetYaraInfo(treeNode, indicatorMatch);
            return MatchTrees(treeNode, yaraRule.RuleTreeRoots[0], ref matchedTree, ComponentType.Yara);
        }

        /// <summary>
        /// This function will set the rule dynamic Indicators to their default value.
        /// </summary>
        /// <param name="ruleToReset"></param>
        private void ResetRuleIndicators(TreeNode<ProcessRuleTree> ruleToReset)
        {
            // Resets this node, then recurses depth-first into every child, so the whole rule tree
            // is reset.
            ruleToReset.Value.SetIdicatorsTokensToDefault();
            ruleToReset.Children.ForEach(child => ResetRuleIndicators(child));
        }

        /// <summary>
        /// Collects the depth of every rule node whose indicators include indicatorMatch.Id, with
        /// the root at depth 0. depthToIterate is passed by value, so all siblings receive the same
        /// child depth. The HashSet keeps each depth once even when several nodes at one depth hold
        /// the indicator.
        /// </summary>
        private void GetDepthNumber(ref HashSet<int> ruleDepthResaults, int depthToIterate, IndicatorMatch indicatorMatch, TreeNode<ProcessRuleTree> ruleRootNode)
        {
            if (ruleRootNode.Value.IsIndicatorExist(indicatorMatch.Id))
            {
                ruleDepthResaults.Add(depthToIterate);
            }

            depthToIterate++;

            foreach (var childRuleRoot in ruleRootNode.Children)
            {
                GetDepthNumber(ref ruleDepthResaults, depthToIterate, indicatorMatch, childRuleRoot);
            }
        }

        /// <summary>
        /// A missing rule name is logged and returns false; TryGetValue leaves ruleInfo null in
        /// that case.
        /// </summary>
        private bool GetRuleContentByID(string ruleName, ref ProcessRuleBase ruleInfo)
        {
            if (!Rules.TryGetValue(ruleName, out ruleInfo))
            {
                Logger.Instance.Log(LogLevel.Warn, _source, "Cannot find rule Name: {0} for evaluation", ruleName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A rule counts as already triggered when its name is already in the process node's
        /// MatchedRules.
        /// </summary>
        private bool IsAlreadyTriggerd(TreeNode<ProcessExecutionTree> procInfo, string ruleName)
        {
            
            if (procInfo.Value.MatchedRules.Contains(ruleName))
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Skipping evaluation for rule Name: {0}, Process path: {1}, PidCreationTime: {2} already detected once", ruleName, procInfo.Value.Path, procInfo.Value.PidCreationTime);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps an indicator ID to the names of the rules that use it; relatedRules is null when
        /// the ID is unknown.
        /// </summary>
        private bool GetRelatedRootRulesID(IndicatorMatch indicatorMatch, ref HashSet<string> relatedRules)
        {
            if (!IndicatorKeyRuleValue.TryGetValue(indicatorMatch.Id, out relatedRules))
            {
                Logger.Instance.Log(LogLevel.Warn, _source, "Cannot find realted rules to indicator: {0}", indicatorMatch.Id);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Created once when the type is initialized; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly Signatures _instance = new Signatures();
        public static Signatures Instance => _instance;

        /// <summary>
        /// Keyed by rule name and read by GetRuleContentByID.
        /// </summary>
        public Dictionary<string, ProcessRuleBase> Rules = new Dictionary<string, ProcessRuleBase>();
        /// <summary>
        /// Indicator ID to the names of the rules using it; read by GetRelatedRootRulesID.
        /// </summary>
        public Dictionary<string, HashSet<string>> IndicatorKeyRuleValue = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Indicators grouped by the record type they apply to. Each per-type matcher casts every
        /// Indicator's Info to that type's info class.
        /// </summary>
        public Dictionary<DataType, List<Indicator>> Indicators = new Dictionary<DataType, List<Indicator>>();

        private Signatures()
        {

        }

        private static Type _source = typeof(Signatures);

        /// <summary>
        /// Returns whether rec should be treated as matched. A type with no loaded indicators
        /// returns true only for process records. Process records also get true from MatchPsInfo
        /// whatever indicators match. Any caught exception is reported and yields false.
        /// </summary>
        public bool MatchIndicators(global::NGAV.Engine.DataAggregation.Records.RecordBase rec)
        {
            try
            {
                List<Indicator> indicators;
                if (!Indicators.TryGetValue(rec.RecordType, out indicators))
                {
                    return rec.RecordType == DataType.Process; //Ps always true
                }

                switch (rec.RecordType)
                {
                    case DataType.File:
                        return MatchFileInfo(rec as RecordFile, indicators);

                    case DataType.Process:
                        return MatchPsInfo(rec as RecordPs, indicators);

                    case DataType.Network:
                        return MatchNetInfo(rec as RecordNetwork, indicators);

                    case DataType.Registry:
                        return MatchRegInfo(rec as RecordReg, indicators);

                    case DataType.Script:
                        return MatchScriptInfo(rec as RecordScript, indicators);

                    default:
                        return false;
                }
            }
            catch (InvalidOperationException ex)
            {
                // Reports how long the current process has been running.
                string data = $"Failed to match indicator. EFR is on for: {DateTime.Now.Subtract(System.Diagnostics.Process.GetCurrentProcess().StartTime)}";
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, data);
            }
            catch (ArgumentException ex)
            {
                // Argument exceptions are reported, with the path, only for file records. For
                // other types they are dropped without a report, and false is returned.
                if (rec.RecordType == DataType.File)
                {
                    string data = $"Failed to match indicator. Path: {(rec as RecordFile).Path}";
                    ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, data);
                }
            }
            catch (Exception ex)
            {
                string message = $"Failed to match indicator";
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, message);
            }

            return false;
        }

        /// <summary>
        /// Adds, by ID, every indicator of rec's type whose lowercased ID equals triggerType
        /// exactly, with no regex matching. triggerType is not lowercased here, so it must already
        /// be lowercase to match.
        /// </summary>
        public bool MatchExternalInfo(global::NGAV.Engine.DataAggregation.Records.RecordBase rec,string triggerType)
        {
            List<Indicator> indicators;
            if (!Indicators.TryGetValue(rec.RecordType, out indicators))
            {
                return false;
            }

            foreach (var indicator in indicators)
            {
                if (indicator.ID.ToLower() != triggerType)
                    continue;

                rec.AddIndicator(indicator.ID);
            }

            return rec.ContainMatchedIndicators();
        }

        /// <summary>
        /// An indicator is attached only when the op mask matches and every attribute with patterns
        /// matches. The || chain short-circuits, so Count.ReachToLimit is called only after all
        /// other checks pass.
        /// </summary>
        private bool MatchRegInfo(RecordReg recReg, List<Indicator> indicators)
        {
            foreach (var currentIndicator in indicators)
            {
                RegIndicatorInfo regInfo = currentIndicator.Info as RegIndicatorInfo;

                if (!HelperOpMask.IsMatched(regInfo.regIndicatorOpMask, recReg.OpMask) ||
                    !MatchIndicator(currentIndicator.ID, regInfo.regIndicatorKey, recReg.Key, regInfo.Count, recReg) ||
                    !MatchIndicator(currentIndicator.ID, regInfo.regIndicatorValue, recReg.Value, regInfo.Count, recReg) ||
                    !MatchIndicator(currentIndicator.ID, regInfo.regIndicatorNewData, recReg.NewData, regInfo.Count, recReg) ||
                    !MatchIndicator(currentIndicator.ID, regInfo.regIndicatorOldData, recReg.OldData, regInfo.Count, recReg) ||
                    !regInfo.Count.ReachToLimit(recReg.PidCreationTime))
                {
                    continue;
                }

                recReg.AddIndicator(currentIndicator);
            }

            return recReg.ContainMatchedIndicators();
        }

        /// <summary>
        /// URL, referer, user agent and listen state must all match. IP and port each pass when
        /// either the source or the destination value matches. The HTTP action must match too,
        /// before Count.ReachToLimit is checked.
        /// </summary>
        private bool MatchNetInfo(RecordNetwork recNet, List<Indicator> indicators)
        {
            foreach (var currentIndicator in indicators)
            {
                NetIndicatorInfo netInfo = currentIndicator.Info as NetIndicatorInfo;

                if (!MatchIndicator(currentIndicator.ID, netInfo.netIndicatorHTTP.netIndicatorHTTPUrl, recNet.Url, netInfo.Count, recNet) ||
                    !MatchIndicator(currentIndicator.ID, netInfo.netIndicatorHTTP.netIndicatorHTTPReferer, recNet.Referer, netInfo.Count, recNet) ||
                    !MatchIndicator(currentIndicator.ID, netInfo.netIndicatorHTTP.netIndicatorHTTPUserAgent, recNet.UserAgent, netInfo.Count, recNet) ||
                    !MatchIndicator(currentIndicator.ID, netInfo.netIndicatorIsListen, recNet.IsListen, netInfo.Count, recNet))
                {
                    continue;
                }

                //SrcIP, DestIP, SrcPort and DestPort can replace each one with another. Thus needed to check with or.
                bool isMatchedSrcIP = MatchIndicator(currentIndicator.ID, netInfo.netIndicatorIp, recNet.SrcIP, netInfo.Count, recNet);
                // Both directions are always evaluated, so MatchRegex may call count.SetInfo for
                // each of them.
                bool isMatchedDestIP = MatchIndicator(currentIndicator.ID, netInfo.netIndicatorIp, recNet.DestIP, netInfo.Count, recNet);

                if (!isMatchedSrcIP && !isMatchedDestIP)
                {
                    continue;
                }

                bool isMatchedSrcPort = MatchIndicator(currentIndicator.ID, netInfo.netIndicatorPort, recNet.SrcPort, netInfo.Count, recNet);
                bool isMatchedDestPort = MatchIndicator(currentIndicator.ID, netInfo.netIndicatorPort, recNet.DestPort, netInfo.Count, recNet);

                if (!isMatchedSrcPort && !isMatchedDestPort)
                {
                    continue;
                }

                // The action is compared by its ToString text.
                if (!MatchIndicator(currentIndicator.ID, netInfo.netIndicatorHTTP.netIndicatorHTTPAction, recNet.Action.ToString(), netInfo.Count, recNet) ||
                    !netInfo.Count.ReachToLimit(recNet.PidCreationTime))
                {
                    continue;
                }

                recNet.AddIndicator(currentIndicator);
            }

            return recNet.ContainMatchedIndicators();
        }

        /// <summary>
        /// Stopped processes return true with no indicator work. For other processes, the
        /// camouflage and PowerShell indicators are added first, whatever the table holds. Each
        /// table indicator then needs its path, args, MD5, signer and invalid-signer attributes to
        /// match and Count.ReachToLimit to pass. The method returns true no matter how many
        /// indicators matched.
        /// </summary>
        private bool MatchPsInfo(RecordPs recPs, List<Indicator> indicators)
        {
            if (recPs.Op == ProcessOp.Stopped)
            {
                return true;
            }

            AddCamouflageIndicators(recPs);
            AddPowerShellArgsIndicators(recPs);

            foreach (var currentIndicator in indicators)
            {
                PsIndicatorInfo psInfo = currentIndicator.Info as PsIndicatorInfo;

                if (!MatchIndicator(currentIndicator.ID, psInfo.psIndicatorPath, recPs.Path, psInfo.Count, recPs))
                {
                    continue;
                }

                //Args and ArgsDecoded can replace each one with another. Thus needed to check with or.
                bool isMatchedArgsDecoded = MatchIndicator(currentIndicator.ID, psInfo.psIndicatorArgs, recPs.ArgsDecoded, psInfo.Count, recPs);
                // Args is lowercased before matching; ArgsDecoded is used as given.
                bool isMatchedArgs = MatchIndicator(currentIndicator.ID, psInfo.psIndicatorArgs, recPs.Args.ToLower(), psInfo.Count, recPs);

                if (!isMatchedArgsDecoded && !isMatchedArgs)
                {
                    continue;
                }

                if (!MatchIndicator(currentIndicator.ID, psInfo.psIndicatorMd5, recPs.MD5, psInfo.Count, recPs) ||
                    !MatchIndicator(currentIndicator.ID, psInfo.psIndicatorSigner, recPs.Signer, psInfo.Count, recPs) ||
                    !MatchIndicator(currentIndicator.ID, psInfo.psIndicatorInvalidSigner, recPs.InvalidSigner, psInfo.Count, recPs) ||
                    !psInfo.Count.ReachToLimit(recPs.PidCreationTime))
                {
                    continue;
                }

                recPs.AddIndicator(currentIndicator);
            }

            return true;
        }

        private void AddCamouflageIndicators(RecordPs recPs)
        {
            // The check uses the file name without its extension; for example, a path ending in
            // a.exe is checked as a.
            string actualProcName = Path.GetFileNameWithoutExtension(recPs.Path);
            if (SuspiciousEvents.Instance.ProcessNameCamouflage(actualProcName))
            {
                recPs.AddIndicator(Constants.CamouflageIndicator);
            }
        }

        /// <summary>
        /// Runs only when the image file name equals Constants.Powershell exactly, in an ordinal
        /// case-sensitive compare, and the args differ from Constants.ImageNoArgs. Mixed case is
        /// tested on the raw Args, the variable check on ArgsDecoded, and the rest on
        /// ArgsPartlyDecoded. ArgsPartlyDecoded is emptied at the end, so these checks must run
        /// first, and later readers see an empty string. The two early returns skip that clearing.
        /// </summary>
        private void AddPowerShellArgsIndicators(RecordPs recPs)
        {
            if (Path.GetFileName(recPs.Path) != Constants.Powershell)
            {
                return;
            }

            if (recPs.Args == Constants.ImageNoArgs)
            {
                return;
            }

            if (SuspiciousEvents.Instance.IsPSMixedCase(recPs.Args))
            {
                recPs.AddIndicator(Constants.PowerShellArgsMixCaseIndicator);
            }

            if (SuspiciousEvents.Instance.IsPSStringObf(recPs.ArgsPartlyDecoded))
            {
                recPs.AddIndicator(Constants.PowerShellArgsStringObfIndicator);
            }

            if (SuspiciousEvents.Instance.IsPSSpecialChars(recPs.ArgsPartlyDecoded))
            {
                recPs.AddIndicator(Constants.PowerShellArgsSpecialCharsIndicator);
            }

            if (SuspiciousEvents.Instance.IsPSVariable(recPs.ArgsDecoded))
            {
                recPs.AddIndicator(Constants.PowerShellArgsVariableIndicator);
            }

            if (SuspiciousEvents.Instance.IsPSWhiteSpaces(recPs.ArgsPartlyDecoded))
            {
                recPs.AddIndicator(Constants.PowerShellArgsWhiteSpacesIndicator);
            }

            //We dont need ArgsPartlyDecoded, We will set it to empty.
            recPs.ArgsPartlyDecoded = string.Empty;
        }

        /// <summary>
        /// Adds the fake-extension indicator first. Then each indicator must match the op mask, the
        /// file name and the full path, where either Path or NewPath may satisfy each check, and
        /// finally pass Count.ReachToLimit. Path.GetFileName returns null for a null NewPath, and
        /// MatchIndicator then fails that side unless the attribute has no patterns.
        /// </summary>
        private bool MatchFileInfo(RecordFile recFile, List<Indicator> indicators)
        {
            if (SuspiciousEvents.Instance.FakeExtension(recFile.Path, recFile.FileType))
            {
                recFile.AddIndicator(Constants.FakeExtensionIndicator);
            }

            foreach (var currentIndicator in indicators)
            {
                FileIndicatorInfo fileInfo = currentIndicator.Info as FileIndicatorInfo;

                if (!HelperOpMask.IsMatched(fileInfo.fileIndicatorOpMask, recFile.OpMask))
                {
                    continue;
                }

                //Path and NewPath can replace each one with another. Thus needed to check with or.
                bool isMatchedName = MatchIndicator(currentIndicator.ID, fileInfo.fileIndicatorName, Path.GetFileName(recFile.Path), fileInfo.Count, recFile);
                bool isMatchedNewName = MatchIndicator(currentIndicator.ID, fileInfo.fileIndicatorName, Path.GetFileName(recFile.NewPath), fileInfo.Count, recFile);

                if (!isMatchedName && !isMatchedNewName)
                {
                    continue;
                }

                bool isMatchedFullPath = MatchIndicator(currentIndicator.ID, fileInfo.fileIndicatorFullPath, recFile.Path, fileInfo.Count, recFile);
                bool isMatchedFullNewPath = MatchIndicator(currentIndicator.ID, fileInfo.fileIndicatorFullPath, recFile.NewPath, fileInfo.Count, recFile);

                if (!isMatchedFullPath && !isMatchedFullNewPath)
                {
                    continue;
                }

                if (!fileInfo.Count.ReachToLimit(recFile.PidCreationTime))
                {
                    continue;
                }

                recFile.AddIndicator(currentIndicator);
            }

            return recFile.ContainMatchedIndicators();
        }

        private bool MatchScriptInfo(RecordScript recScript, List<Indicator> indicators)
        {
            // we can't match AMSI_CONTENT with out count, so we add this indicator.
            if (HelperIndicator.IndicatorIsLoadedToEngine(Constants.AmsiContentIndicator, DataType.External))
            {
                recScript.AddIndicator(Constants.AmsiContentIndicator);
            }

            foreach (var currentIndicator in indicators)
            {
                ScriptIndicatorInfo scriptInfo = currentIndicator.Info as ScriptIndicatorInfo;

                // Only the data attribute is tested, against lowercased script text. Unlike the
                // other matchers, no Count.ReachToLimit check gates the indicator.
                if (!MatchIndicator(currentIndicator.ID, scriptInfo.scriptIndicatorData, recScript.ScriptData.ToLower(), scriptInfo.Count, recScript))
                {
                    continue;
                }

                recScript.AddIndicator(currentIndicator);
            }

            return recScript.ContainMatchedIndicators();
        }

        /// <summary>
        /// An attribute with no patterns passes even when recStr is null or empty. Otherwise a null
        /// or empty value fails without running any regex. Example: an indicator that defines only
        /// path patterns passes the MD5 and signer checks for any record.
        /// </summary>
        private bool MatchIndicator(string indicatorID, ParserBaseIndicatorAttribute indicator, string recStr, Count count, global::NGAV.Engine.DataAggregation.Records.RecordBase rec)
        {
            if (indicator.RegexPattens.Count == 0)
            {
                return true;
            }

            if (string.IsNullOrEmpty(recStr))
            {
                return false;
            }

            return MatchRegex(indicatorID, indicator, recStr, count, rec);
        }

        /// <summary>
        /// Stops at the first pattern that matches, so count.SetInfo runs at most once per call
        /// even when several patterns would match. Returns false when none match.
        /// </summary>
        private bool MatchRegex(string indicatorID, ParserBaseIndicatorAttribute indicatorFromConfig, string salRecStr, Count count, global::NGAV.Engine.DataAggregation.Records.RecordBase rec)
        {
            foreach (Regex regexPattern in indicatorFromConfig.RegexPattens)
            {
                if (!regexPattern.IsMatch(salRecStr))
                {
                    continue;
                }

                //hard optimization - used only when count is needed
                if (count.NeedToUse())
                {
                    // SetInfo receives the matched value. Callers that test several record fields
                    // can therefore feed it more than once per indicator.
                    count.SetInfo(rec, salRecStr);
                }

                // The trace shows the process's current count when counting is in use; otherwise
                // it logs a fixed literal marker.
                Logger.Instance.Log(LogLevel.Trace, _source, @"
                Partial indicator matched. IndicatorID: {0}, data: {1}, count: {2}, sal regexPatten: {3}"
                , indicatorID, salRecStr, count.NeedToUse() ? count.GetCount(rec.PidCreationTime).ToString() : "D_R_C", regexPattern.ToString());
                return true;
            }

            return false;
        }
    }
}
