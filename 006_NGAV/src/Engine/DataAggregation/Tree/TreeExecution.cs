/*
 * Keeps one lock-guarded tree of processes that collects indicator matches per process and
 * triggers rule matching. In HandleIndicator, a process-start record must pass duplicate,
 * tree-size and per-hash checks before Add links it under its parent or the root and adopts
 * root-level orphans. A repeated MD5 is compared against a stored reference process to flag hash
 * copies. Stop records are queued, and RemoveOldProcs prunes them after their time-to-live. Other
 * records go to Update, which merges indicators into the known node or parks them, within a total
 * limit, until the start arrives. _flattenTree, _hashCounts and both counters must stay in step
 * with the tree, and Clean resets them together.
 */
using NGAV.Const;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Core.SuspiciousEvent;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Engine.DataAggregation.Records;
using NGAV.ML;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NGAV.Engine.DataAggregation.Tree
{
    public class TreeExecution
    {

        public TreeNode<ProcessExecutionTree> Root { get; set; }
        private object _guard = new object();
        /// <summary>
        /// Eagerly created singleton; the private constructor seeds Root with a placeholder process
        /// that uses Constants.ExecutionTreeRootPid and empty fields.
        /// </summary>
        private static readonly TreeExecution _instance = new TreeExecution();
        public static TreeExecution Instance => _instance;
        private static Type _source = typeof(TreeExecution);

        /// <summary>
        /// Stop records queued by HandleIndicator; each entry stays until RemoveOldProcs finds it
        /// older than the time-to-live.
        /// </summary>
        public List<RecordPs> _procsToRemove = new List<RecordPs>();
        /// <summary>
        /// Keyed by PidCreationTime; _totalTempIndicatorsCount holds the sum of all list lengths
        /// and is adjusted on every add and removal.
        /// </summary>
        private Dictionary<string, List<IndicatorMatch>> _indicatorsTempContainer = new Dictionary<string, List<IndicatorMatch>>();//wait for ps creation event in tree
        /// <summary>
        /// Keyed by MD5; each entry counts tree processes with that hash and names one reference
        /// process for hash-copy comparison.
        /// </summary>
        private Dictionary<string, HashCount> _hashCounts = new Dictionary<string, HashCount>();//used to check if hashcopy suspicious event
        /// <summary>
        /// Maps PidCreationTime to its node, so Update and HashCopyDetection avoid a full tree
        /// search; Add adds entries and TryRemoveProc removes them.
        /// </summary>
        private Dictionary<string, TreeNode<ProcessExecutionTree>> _flattenTree = new Dictionary<string, TreeNode<ProcessExecutionTree>>();//fast search tree
        /// <summary>
        /// Raised once per node in Add and lowered in RemoveOldProcs; compared with
        /// Constants.TreeProcessCountLimit.
        /// </summary>
        private long _totalProcessCount = 0;
        private long _totalTempIndicatorsCount = 0;

        private TreeExecution()
        {
            var emptyNodeTreePs = new ProcessExecutionTree(new RecordPs(Constants.ExecutionTreeRootPid, 0, 0, string.Empty, string.Empty, 
            string.Empty, string.Empty, "false", 0, 0, 0));//empty root

            Root = new TreeNode<ProcessExecutionTree>(emptyNodeTreePs);
        }

        /// <summary>
        /// Handle new record process Creation/Termination or indicators found in other records
        /// </summary>
        /// <param name="rec"></param>
        public void HandleIndicator(RecordBase rec)
        {
            // Any exception is caught and reported with the record's key, so it does not reach the
            // caller.
            try
            {
                // All tree state is touched only under _guard; the RemoveOldProcs call made from
                // CheckLimitSize takes the same lock again, which C# lock allows on the same
                // thread.
                lock (_guard)
                {
                    if (rec.RecordType == DataType.Process)
                    {
                        var recPs = rec as RecordPs;
                        if (recPs.Op == ProcessOp.Started)
                        {
                            if (recPs.MD5 == Constants.ZeroHash)//temporarily till the driver fix the issue of writing MD5 value in process start events
                            {
                                return;
                            }

                            // A repeated start for a key already in _flattenTree is ignored, which
                            // also keeps _flattenTree.Add in Add from meeting a duplicate key.
                            if (AlreadyExist(recPs))
                            {
                                return;
                            }

                            // The tree size check runs first, so a process refused for tree size
                            // does not count toward its hash.
                            if (!CheckLimitSize(recPs))
                            {
                                return;
                            }

                            // A new MD5 gets a HashCount; a known MD5 is refused at
                            // Constants.HashDictionaryCountLimit, and otherwise it is checked for
                            // hash copy and its count is raised.
                            if (!CheckLimitSizeForProc(recPs))
                            {
                                return;
                            }

                            Add(recPs);
                        }
                        else if (recPs.Op == ProcessOp.Stopped)
                        {
                            // The node stays in the tree; it is only queued here until
                            // RemoveOldProcs ages it out.
                            AddToRemovedProcesses(recPs);
                        }
                    }
                    else
                    {
                        // Any non-process record is treated as a carrier of indicator matches for
                        // the process with the same PidCreationTime.
                        Update(rec);
                    }
                }
            }
            catch (Exception ex)
            {
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, $"Failed at handle record in execution tree: {rec.PidCreationTime}");
            }
        }

        /// <summary>
        /// Prunes queued stop records whose PStoppedTime, compared with UtcNow, is at least
        /// timeToLiveInMinutes old; younger records stay queued for a later call. Example: with 5
        /// minutes, a process stopped 3 minutes ago is skipped and one stopped 6 minutes ago is
        /// removed.
        /// </summary>
        public void RemoveOldProcs(double timeToLiveInMinutes)
        {
            lock (_guard)
            {
                if (_procsToRemove.Count == 0)
                {
                    return;
                }

                // Removals are collected here and applied after the loop, because removing from
                // _procsToRemove while enumerating it would throw.
                List<RecordPs> procsToDelete = new List<RecordPs>();
                foreach (var recPs in _procsToRemove)
                {
                    TreeNode<ProcessExecutionTree> removedNode = null;
                    if ((DateTime.UtcNow - recPs.PStoppedTime) < TimeSpan.FromMinutes(timeToLiveInMinutes))
                    {
                        continue;
                    }
                    procsToDelete.Add(recPs);
                    if (_indicatorsTempContainer.ContainsKey(recPs.PidCreationTime))//process wasn't created yet
                    {
                        // The indicators parked for the never-started process are discarded, and
                        // the counter share they added is released with them.
                        RemoveFromTempTree(recPs.PidCreationTime);
                    }
                    else if (!Root.TryFind(nodePs => recPs.PidCreationTime == nodePs.PidCreationTime, out removedNode))//process wasn't find
                    {
                        // Such a record is still dropped from the queue, because procsToDelete
                        // already holds it.
                        Logger.Instance.Log(LogLevel.Trace, _source, "Trying to remove a non existing process in the tree. Process: {0}\n                            Process is deleted from the procsToRemove list.", recPs.ToString());
                        continue;
                    }
                    else
                    {
                        // TryRemoveProc detaches the node only when it has no children; otherwise
                        // it leaves the node marked ReadyForRemoval, so a later child removal can
                        // cascade through it.
                        TryRemoveProc(removedNode);
                        // Lowered only for processes that Add counted.
                        _totalProcessCount--;
                    }
                }

                Logger.Instance.Log(LogLevel.Trace, _source, "Removed processes count: {0}", procsToDelete.Count);
                procsToDelete.ForEach(removedProc => { _procsToRemove.Remove(removedProc); });
                procsToDelete.Clear();
            }          
        }

        /// <summary>
        /// Resets the tree and all its side tables under the lock; a nonzero isFinishedDB only adds
        /// an info log line.
        /// </summary>
        public void Clean(int isFinishedDB = 0)
        {
            lock (_guard)
            {
                try
                {
                    // Clears the root's children and the counters that follow them.
                    Root.Clear();
                    _totalProcessCount = 0;
                    _totalTempIndicatorsCount = 0;
                    _procsToRemove.Clear();
                    _indicatorsTempContainer.Clear();
                    _hashCounts.Clear();
                    _flattenTree.Clear();
                    if (isFinishedDB != 0)
                    {
                        Logger.Instance.Log(LogLevel.Info, _source, $"**** Finished Database ****");
                    }
                }
                catch (Exception ex)
                {
                    string toReport = "Failed clean TreeExecution components";

                    ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, toReport);
                }
            }
        }

        /// <summary>
        /// Called only from CheckLimitSizeForProc for an MD5 already in _hashCounts, so the indexer
        /// lookups below find an entry; SuspiciousEvents compares the new process with the stored
        /// reference.
        /// </summary>
        private void CheckHashCopySuspiciousEvent(RecordPs recPs)
        {
            try
            {
                bool hashCopyWithTempExclusion, hashCopyWithoutTempExclusion;
                SuspiciousEvents.Instance.HashCopy(
                    recPs,
                    _hashCounts[recPs.MD5],
                    out hashCopyWithTempExclusion,
                    out hashCopyWithoutTempExclusion);

                if (hashCopyWithoutTempExclusion)// Same hash & same signature without temp exclusion
                {
                    HashCopyDetection(recPs, Constants.HashCopyWithoutTempExclusionSrcIndicator, Constants.HashCopyWithoutTempExclusionDstIndicator);
                }

                if (hashCopyWithTempExclusion)// Same hash & same signature & diff file path are suspicious (Known vulnerability: Lyceum)
                {
                    HashCopyDetection(recPs, Constants.HashCopySrcIndicator, Constants.HashCopyDstIndicator);
                }

                // When either flag is set, the reference entry stays unchanged; otherwise the new
                // process becomes the reference, so later starts are compared with the latest
                // unflagged one.
                if (hashCopyWithTempExclusion || hashCopyWithoutTempExclusion)
                {
                    //Don't add if consider as exclusion
                    return;
                }
                //Insert to dictionary the only exists hash
                _hashCounts[recPs.MD5].PidCreationTime = recPs.PidCreationTime;
                _hashCounts[recPs.MD5].Path = recPs.Path;
                _hashCounts[recPs.MD5].Signer = recPs.Signer;
            }
            catch (Exception ex)
            {
                // The failure is reported and swallowed, so CheckLimitSizeForProc still raises
                // Count afterwards.
                var toReport = "Faild to check hashcopy event";
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, toReport);
            }
        }

        /// <summary>
        /// Marks both sides of a copy. The reference process, if still in _flattenTree, gets the
        /// source indicator and an immediate rule match. The new process gets the destination
        /// indicator, which Add later merges into its node.
        /// </summary>
        private void HashCopyDetection(RecordPs recPs, string hashCopySrcIndicator, string hashCopyDstIndicator)
        {
            TreeNode<ProcessExecutionTree> src;
            // The reference process may have left the tree already; the copy is still marked.
            if (_flattenTree.TryGetValue(_hashCounts[recPs.MD5].PidCreationTime, out src))
            {
                // The source indicator is appended straight to the node's list, without
                // AddNewIndicators, and the whole list is then matched.
                src.Value.IndicatorMatches.Add(new IndicatorMatch(hashCopySrcIndicator, src.Value.ToStringStatistics()));
                Signatures.Instance.MatchRule(src, src.Value.IndicatorMatches);
            }
            recPs.AddIndicator(hashCopyDstIndicator);
        }

        private bool CheckLimitSizeForProc(RecordPs recPs)
        {
            // The first start of an MD5 creates the entry with Count 1 and makes this process the
            // reference.
            if (!_hashCounts.ContainsKey(recPs.MD5))
            {
                _hashCounts.Add(
                        recPs.MD5,
                        new HashCount(recPs.PidCreationTime, recPs.Path, recPs.Signer));
            }
            else
            {
                // Example: if the limit were 10 and Count were 10, the next start with that hash
                // would be refused and never enter the tree.
                if (_hashCounts[recPs.MD5].Count >= Constants.HashDictionaryCountLimit)//Max allowd _recordMD5Count key per MD5 - avoid flooding dictionary
                {
                    Logger.Instance.Log(LogLevel.Trace, _source, "Process: {0} cannot be added to the hash count due to process count limit: {1}", recPs.ToString(), Constants.HashDictionaryCountLimit);
                    return false;
                }
                CheckHashCopySuspiciousEvent(recPs);
                // Count rises after the hash-copy check, even when that check threw and was
                // reported.
                _hashCounts[recPs.MD5].Count++;
            }

            return true;
        }

        /// <summary>
        /// The strict greater-than lets the count go one past the limit. Example: with a limit of
        /// 100 and 100 counted, the start passes and the count becomes 101. The next start triggers
        /// a prune with the standard time-to-live and is refused only if the prune does not bring
        /// the count back to 100 or below.
        /// </summary>
        private bool CheckLimitSize(RecordPs recPs)
        {
            if (_totalProcessCount > Constants.TreeProcessCountLimit)
            {
                Logger.Instance.Log(LogLevel.Trace, _source, "Process: {0} cannot be added to the tree due to process count limit: {1} Trying to remove old processes", recPs.ToString(), Constants.TreeProcessCountLimit);
                RemoveOldProcs(Constants.TimeToLiveAfterprocStoppedInMinutes);
            }

            if (_totalProcessCount > Constants.TreeProcessCountLimit)
            {
                Logger.Instance.Log(LogLevel.Trace, _source, "Ignoring Process: {0} cannot be added to the tree due to process count limit: {1}", recPs.ToString(), Constants.TreeProcessCountLimit);
                return false;
            }

            return true;
        }

        private void Add(RecordPs recPs)
        {
            // Counted before anything else, to pair with the single decrement in RemoveOldProcs.
            _totalProcessCount++;
            ProcessExecutionTree proc = new ProcessExecutionTree(recPs);
            List<IndicatorMatch> pendingIndicators = null;

            // Indicators that arrived before this start are moved from the temp container into the
            // record, and their share of _totalTempIndicatorsCount is released.
            if (GetFromTempTree(recPs.PidCreationTime, ref pendingIndicators))//Insert indicators from temp if needed
            {
                recPs.IndicatorMatches.AddRange(pendingIndicators);
            }

            TreeNode<ProcessExecutionTree> father = null;
            TreeNode<ProcessExecutionTree> newProcessTreeNode = null;

            // The parent is searched for across the whole tree by PPidCreationTime; when no parent
            // is found, the process goes directly under Root.
            if (Root.TryFind(nodePs => nodePs.PidCreationTime == proc.PPidCreationTime, out father))
            {
                newProcessTreeNode = father.AddChild(proc);
            }
            else
            {
                newProcessTreeNode = Root.AddChild(proc);
            }

            // Root-level nodes whose parent key equals this process's key started before their
            // parent was seen, and are moved under the new node. Example: child 200_5 arrives
            // while parent 100_3 is unknown and sits under Root; when 100_3 starts, 200_5 moves
            // beneath it.
            newProcessTreeNode.MoveNodes(GetOrphans(proc));

            // Check if there are any indicators previously found for the process
            newProcessTreeNode.Value.AddNewMLIndicators(recPs.MLIndicatorsMatches);
            MLMatrix.Instance.HandleProcess(newProcessTreeNode);

            // Registered after linking; AlreadyExist has ruled out a duplicate key.
            _flattenTree.Add(proc.PidCreationTime, newProcessTreeNode);

            // Rules are matched only when AddNewIndicators returns true, and the count test skips
            // the call for an empty list.
            if (recPs.IndicatorMatches.Count > 0 && newProcessTreeNode.Value.AddNewIndicators(recPs.IndicatorMatches) == true)
            {
                Signatures.Instance.MatchRule(newProcessTreeNode, recPs.IndicatorMatches);
            }

            // Logs the entire tree at LogLevel.All after every add.
            Print();
        }

        private void AddToRemovedProcesses(RecordPs recPs)
        {
            _procsToRemove.Add(recPs);
        }

        private void Update(RecordBase rec)
        {
            TreeNode<ProcessExecutionTree> processTreeNode = null;

            // For a known process, ML matches are applied first, then rule indicators are merged
            // and matched only when AddNewIndicators returns true.
            if (_flattenTree.TryGetValue(rec.PidCreationTime, out processTreeNode))
            {
                // Add ML indicators
                processTreeNode.Value.AddNewMLIndicators(rec.MLIndicatorsMatches);
                MLMatrix.Instance.HandleProcess(processTreeNode);

                if (processTreeNode.Value.AddNewIndicators(rec.IndicatorMatches) == true)
                {
                    Signatures.Instance.MatchRule(processTreeNode, rec.IndicatorMatches);
                }
                return;
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Cannot find process for matched indicators: {0}", string.Join(",", rec.IndicatorMatches));

            // The check is a strict greater-than on the total of parked indicators. Once it is
            // exceeded, the record's indicators are dropped; ML matches are never parked on this
            // path in any case.
            if (_totalTempIndicatorsCount > Constants.TempTreeCountLimit)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Ignoring Process: {0} cannot be added to the tree due to process count limit: {1}", rec.ToString(), Constants.TreeProcessCountLimit);
                return;
            }

            List<IndicatorMatch> pendingIndicators;
            // Lists accumulate per key, so several records for a process that has not started add
            // up until Add drains them or RemoveOldProcs drops them.
            if (!_indicatorsTempContainer.TryGetValue(rec.PidCreationTime, out pendingIndicators))
            {
                pendingIndicators = new List<IndicatorMatch>();
            }

            pendingIndicators.AddRange(rec.IndicatorMatches);
            _totalTempIndicatorsCount += rec.IndicatorMatches.Count;
            _indicatorsTempContainer[rec.PidCreationTime] = pendingIndicators;
        }

        /// <summary>
        /// Walks upward from a stopped node and detaches each node that is marked ReadyForRemoval
        /// and has no children. Example: parent P stopped while child C is alive, so P stays
        /// marked. When C is removed, the loop detaches C, then finds P marked and childless and
        /// detaches P too.
        /// </summary>
        private void TryRemoveProc(TreeNode<ProcessExecutionTree> psNode)
        {
            psNode.Value.ReadyForRemoval = true;

            TreeNode<ProcessExecutionTree> node = psNode;

            while (node.Value.ReadyForRemoval && node.Children.Count == 0)
            {
                var removedNode = node;
                node = node.Parent;
                node.RemoveChild(removedNode);

                if (_flattenTree.ContainsKey(removedNode.Value.PidCreationTime))
                {
                    _flattenTree.Remove(removedNode.Value.PidCreationTime);
                }

                //Remove hashcount only if removed proc is the "first" proc that have the hash (value in dictionary)
                if (_hashCounts.ContainsKey(removedNode.Value.MD5))
                {
                    // Count is lowered for each removed node with a tracked MD5, and the entry
                    // goes at zero, so a later start with that hash creates a fresh reference.
                    _hashCounts[removedNode.Value.MD5].Count--;
                    if (_hashCounts[removedNode.Value.MD5].Count == 0)//In case of "first" proc is removed
                    {
                        _hashCounts.Remove(removedNode.Value.MD5);
                    }
                }

                MLMatrix.Instance.RemoveRootFromMLMatrix(removedNode.Value);
            }
        }

        private bool AlreadyExist(RecordPs recPs)
        {
            if (_flattenTree.ContainsKey(recPs.PidCreationTime))
            {
                Logger.Instance.Log(LogLevel.Trace, _source, "Process PidCreationTime: {0} Path:{1} already exist in flattenTree", recPs.PidCreationTime, recPs.Path);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only Root's direct children are checked, since a process whose parent was unknown at its
        /// start was placed there.
        /// </summary>
        private List<TreeNode<ProcessExecutionTree>> GetOrphans(ProcessExecutionTree procNode)
        {
            string pidCreationTime = procNode.PidCreationTime;
            List<TreeNode<ProcessExecutionTree>> orphans = new List<TreeNode<ProcessExecutionTree>>();

            foreach (var child in Root.Children)
            {
                if (pidCreationTime == child.Value.PPidCreationTime)
                {
                    orphans.Add(child);
                }
            }

            return orphans;
        }


        /// <summary>
        /// Returns the parked list itself and removes it from the container in one step.
        /// </summary>
        private bool GetFromTempTree(string pidCreationTime, ref List<IndicatorMatch> pendingIndicators)
        {
            if (!_indicatorsTempContainer.TryGetValue(pidCreationTime, out pendingIndicators))
            {
                return false;
            }
            RemoveFromTempTree(pidCreationTime);
            return true;
        }

        private void RemoveFromTempTree(string pidCreationTime)
        {
            // The counter is lowered from the stored list before Remove; the key must exist, or
            // the indexer throws KeyNotFoundException, and both callers check for it first.
            _totalTempIndicatorsCount -= _indicatorsTempContainer[pidCreationTime].Count;
            bool isRemoved = _indicatorsTempContainer.Remove(pidCreationTime);

            Logger.Instance.Log(LogLevel.All, _source, $"{(isRemoved ? "Succeed" : "Faild")} to remove, process PidCreationTime: {pidCreationTime}");
        }

        private void Print()
        {
            Logger.Instance.Log(LogLevel.All, _source, $"<-------------------------- Execution tree begin --------------------------> {Environment.NewLine} {Root.Print()} {Environment.NewLine} <-------------------------- Execution tree end -------------------------->");
        }

    }
}
