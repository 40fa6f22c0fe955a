/*
 * Tests the shared TreeExecution singleton that builds a process tree from process records. Each
 * test first clears the singleton, feeds RecordPs records through HandleIndicator, and then
 * compares TreeExecution.Instance.Root with a hand-built expected tree or checks which processes
 * sit directly under the root. MatchTrees walks both trees breadth first and pairs siblings by
 * PidCreationTime regardless of their order. The removal test uses real sleeps and takes about
 * fourteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Core.DataAggregation.Records;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Helpers;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.Signatures.Parser;
using NGAV.Logging;
using NGAV.UnitTests;
using NGAV.Const;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestTreeExecution
    {
     

        [TestMethod]
        public void ExecutionTreeBuildTest()
        {
            // Clear the singleton tree so earlier tests leave no nodes behind.
            TreeExecution.Instance.Clean(0);

            ReporteringTelemetry.IsEnabled = false;
            // Telemetry off and the rule match counter back to zero, so the run starts from a
            // known global state.
            Signatures.Instance.RuleMatchCount = 0;

            // Arguments are pid, creation time, op time, path, args, md5, signer, invalidSigner,
            // parent pid, parent creation time and operation; every record uses operation 17. Pid
            // 100 arrives before its parent 101, yet the expected tree places it under 101.
            List<RecordPs> recordsToHandle = new List<RecordPs>() {

                EfrPsRecord(100, 1, 0, "", "", "", "", "false", 101, 1, 17),
                EfrPsRecord(101, 1, 0, "", "", "", "", "false", 112, 7, 17),
                EfrPsRecord(102, 2, 0, "", "", "", "", "false", 101, 1, 17),
                EfrPsRecord(103, 2, 0, "", "", "", "", "false", 102, 2, 17),
                EfrPsRecord(104, 3, 0, "", "", "", "", "false", 107, 3, 17),
                EfrPsRecord(105, 4, 0, "", "", "", "", "false", 109, 4, 17),
                EfrPsRecord(106, 2, 0, "", "", "", "", "false", 102, 2, 17),
                EfrPsRecord(107, 3, 0, "", "", "", "", "false", 108, 4, 17),
                EfrPsRecord(108, 4, 0, "", "", "", "", "false", 109, 4, 17),
                EfrPsRecord(109, 4, 0, "", "", "", "", "false", 111, 6, 17),
                EfrPsRecord(110, 1, 0, "", "", "", "", "false", 101, 1, 17),
            };
            recordsToHandle.ForEach(element =>
                                        {
                                            TreeExecution.Instance.HandleIndicator(element);
                                        });

            // Create ExecutionTree as excpected
            var evaluatedTreeRoot = TreeExecution.Instance.Root;
            // The expected parent creation time for 101 and 109 is 6, while the input record for
            // 101 has 7, so MatchTrees compares only each node's own pid and creation time.
            var fakeTreeRoot = GenerateFakeTreeForHandleIndicator();

            // MatchTrees compares shape, child counts and each node's pid and creation time.
            Assert.IsTrue(MatchTrees(fakeTreeRoot, evaluatedTreeRoot));
            
        }

        [TestMethod]
        public void ExecutionTreeRemoveOldProcsTest()
        {
             
            TreeExecution.Instance.Clean(0);


            ReporteringTelemetry.IsEnabled = false;
            Signatures.Instance.RuleMatchCount = 0;

            List<RecordPs> recordsToHandle = new List<RecordPs>() {

                EfrPsRecord(100, 1, 0, "", "", "", "", "false", 101, 1, 17),
                EfrPsRecord(102, 2, 0, "", "", "", "", "false", 101, 1, 17),
                EfrPsRecord(103, 2, 0, "", "", "", "", "false", 102, 2, 17),
                EfrPsRecord(104, 3, 0, "", "", "", "", "false", 107, 3, 17),
                EfrPsRecord(105, 4, 0, "", "", "", "", "false", 109, 4, 17),
                EfrPsRecord(106, 2, 0, "", "", "", "", "false", 102, 2, 17),
                EfrPsRecord(107, 3, 0, "", "", "", "", "false", 108, 4, 17),
                EfrPsRecord(108, 4, 0, "", "", "", "", "false", 109, 4, 17),
                EfrPsRecord(109, 4, 0, "", "", "", "", "false", 111, 6, 17),
                EfrPsRecord(110, 1, 0, "", "", "", "", "false", 101, 1, 17),
                EfrPsRecord(101, 1, 0, "", "", "", "", "false", 112, 7, 17)
            };
            recordsToHandle.ForEach(element =>
            {
                TreeExecution.Instance.HandleIndicator(element);
            });

            // Operation 18 records for 104 and, five seconds later, 101; at the first sweep below
            // they are about 9 s and 4 s old, at the second about 14 s and 9 s.
            TreeExecution.Instance.HandleIndicator(EfrPsRecord(104, 3, 0, "", "", "", "", "false", 107, 3, 18));

            Thread.Sleep(TimeSpan.FromSeconds(5));
          
            TreeExecution.Instance.HandleIndicator(EfrPsRecord(101, 1, 0, "", "", "", "", "false", 112, 7, 18));

            Thread.Sleep(TimeSpan.FromSeconds(4));
          
            // The age limit is given in minutes: TimeSpan.FromSeconds(5).TotalMinutes is 5/60,
            // about 0.083.
            TreeExecution.Instance.RemoveOldProcs(TimeSpan.FromSeconds(5).TotalMinutes);
            Thread.Sleep(TimeSpan.FromSeconds(5));
            
            TreeExecution.Instance.RemoveOldProcs(TimeSpan.FromSeconds(5).TotalMinutes);
            
            // Create ExecutionTree as excpected
            var evaluatedTreeRoot = TreeExecution.Instance.Root;
            // The expected tree holds ten of the eleven processes, leaving out 104 but keeping
            // 101.
            var fakeTreeRoot = GenerateFakeTreeForRemoveOldProcs();

            Assert.IsTrue(MatchTrees(fakeTreeRoot, evaluatedTreeRoot));
        }

        /// <summary>
        /// The size limits count only what the tree holds: stop events of processes it never held,
        /// starts it refuses and a Clean leave no count behind.
        /// </summary>
        [TestMethod]
        public void ExecutionTreeLimitsCountOnlyTheProcessesItHolds()
        {
            TreeExecution.Instance.Clean(0);
            ReporteringTelemetry.IsEnabled = false;
            // start builds an operation 17 record with creation time 1 and parent 0, so its
            // PidCreationTime reads pid, underscore, 1; held looks only at the root's direct
            // children, e.g. pid 20000 is found as "20000_1".
            Func<int, string, RecordPs> start = (pid, md5) => EfrPsRecord(pid, 1, 0, "", "", md5, "", "false", 0, 0, 17);
            Func<int, bool> held = pid => TreeExecution.Instance.Root.Children.Any(node => node.Value.PidCreationTime == pid + "_1");

            // Operation 18 records for pids 90001 to 90003, which were never started, then an
            // immediate sweep with age 0.
            for (int pid = 90001; pid <= 90003; pid++)
                TreeExecution.Instance.HandleIndicator(EfrPsRecord(pid, 1, 0, "", "", "", "", "false", 0, 0, 18));
            TreeExecution.Instance.RemoveOldProcs(0);
            // One start more than TreeProcessCountLimit, each with its own md5, then
            // HashDictionaryCountLimit starts that all share the md5 "copied", beginning at pid
            // 10001.
            for (int pid = 1; pid <= Constants.TreeProcessCountLimit + 1; pid++)
                TreeExecution.Instance.HandleIndicator(start(pid, pid.ToString()));
            for (int pid = 10001; pid <= 10000 + Constants.HashDictionaryCountLimit; pid++)
                TreeExecution.Instance.HandleIndicator(start(pid, "copied"));
            Assert.IsFalse(held(10001), "a start past the size limit was taken");

            // Operation 18 for pids 1 and 2 and a sweep with age 0, after which one more "copied"
            // start must be taken; that holds only if the refused "copied" starts added nothing to
            // that md5's count.
            TreeExecution.Instance.HandleIndicator(EfrPsRecord(1, 1, 0, "", "", "1", "", "false", 0, 0, 18));
            TreeExecution.Instance.HandleIndicator(EfrPsRecord(2, 1, 0, "", "", "2", "", "false", 0, 0, 18));
            TreeExecution.Instance.RemoveOldProcs(0);
            TreeExecution.Instance.HandleIndicator(start(20000, "copied"));
            Assert.IsTrue(held(20000), "the refused starts were counted for their hash");

            // One more start before Clean; after Clean, pid 30000 must be taken.
            TreeExecution.Instance.HandleIndicator(start(20001, "20001"));
            TreeExecution.Instance.Clean(0);
            TreeExecution.Instance.HandleIndicator(start(30000, "30000"));
            Assert.IsTrue(held(30000), "the count outlived Clean");
            // Clear again so the filled tree does not reach later tests.
            TreeExecution.Instance.Clean(0);
        }

        /// <summary>
        /// Nodes are attached by index into Children, so each index refers to the children present
        /// when that line runs, not to the final layout.
        /// </summary>
        TreeNode<ProcessExecutionTree> GenerateFakeTreeForHandleIndicator()
        {
            // The root wraps Constants.ExecutionTreeRootPid with zero times and empty strings;
            // MatchTrees never compares the two roots themselves, only what lies under them.
            var fakeTreeRoot = new TreeNode<ProcessExecutionTree>(new ProcessExecutionTree(new RecordPs(Constants.ExecutionTreeRootPid, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty,
                                                                               "false", 0, 0, 0)));

            fakeTreeRoot.AddChild(new ProcessExecutionTree(EfrPsRecord(101, 1, 0, "", "", "", "", "false", 112, 6, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(100, 1, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(102, 2, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(110, 1, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].Children[1].AddChild(new ProcessExecutionTree(EfrPsRecord(103, 2, 0, "", "", "", "", "false", 102, 2, 17)));
            fakeTreeRoot.Children[0].Children[1].AddChild(new ProcessExecutionTree(EfrPsRecord(106, 2, 0, "", "", "", "", "false", 102, 2, 17)));

            fakeTreeRoot.AddChild(new ProcessExecutionTree(EfrPsRecord(109, 4, 0, "", "", "", "", "false", 112, 6, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(105, 4, 0, "", "", "", "", "false", 109, 4, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(108, 4, 0, "", "", "", "", "false", 109, 4, 17)));
            fakeTreeRoot.Children[0].Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(107, 3, 0, "", "", "", "", "false", 108, 4, 17)));
            fakeTreeRoot.Children[0].Children[0].Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(104, 3, 0, "", "", "", "", "false", 107, 3, 17)));
     


            return fakeTreeRoot;

        }

        TreeNode<ProcessExecutionTree> GenerateFakeTreeForRemoveOldProcs()
        {
            var fakeTreeRoot = new TreeNode<ProcessExecutionTree>(new ProcessExecutionTree(new RecordPs(Constants.ExecutionTreeRootPid, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty,
                                                                               "false", 0, 0, 0)));

            fakeTreeRoot.AddChild(new ProcessExecutionTree(EfrPsRecord(109, 4, 0, "", "", "", "", "false", 112, 6, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(105, 4, 0, "", "", "", "", "false", 109, 4, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(108, 4, 0, "", "", "", "", "false", 109, 4, 17)));
            fakeTreeRoot.Children[0].Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(107, 3, 0, "", "", "", "", "false", 108, 4, 17)));


            fakeTreeRoot.AddChild(new ProcessExecutionTree(EfrPsRecord(101, 1, 0, "", "", "", "", "false", 112, 6, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(100, 1, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(102, 2, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].AddChild(new ProcessExecutionTree(EfrPsRecord(110, 1, 0, "", "", "", "", "false", 101, 1, 17)));
            fakeTreeRoot.Children[0].Children[1].AddChild(new ProcessExecutionTree(EfrPsRecord(103, 2, 0, "", "", "", "", "false", 102, 2, 17)));
            fakeTreeRoot.Children[0].Children[1].AddChild(new ProcessExecutionTree(EfrPsRecord(106, 2, 0, "", "", "", "", "false", 102, 2, 17)));




            return fakeTreeRoot;

        }
        /// <summary>
        /// Walks both trees level by level with two queues kept in step: each evaluated child is
        /// enqueued together with the expected child it was paired with. Returns false at the first
        /// node whose child count differs or whose child finds no partner, and true once every
        /// evaluated node has been checked; fields other than PidCreationTime are not compared.
        /// </summary>
        bool MatchTrees(TreeNode<ProcessExecutionTree> fakeTreeRoot, TreeNode<ProcessExecutionTree> evaluatedTreeRoot)
        {

            var fakeQue = new Queue<TreeNode<ProcessExecutionTree>>();
            var evaQue = new Queue<TreeNode<ProcessExecutionTree>>();

            fakeQue.Enqueue(fakeTreeRoot);

            // Travers on all nodes from root as bfs
            // and match the childs
            evaQue.Enqueue(evaluatedTreeRoot);
            // The loop tests only the evaluated queue; the expected queue has the same length
            // because nodes are always enqueued in pairs.
            while (evaQue.Count > 0)
            {
                var fakeNode = fakeQue.Dequeue();
                var evaNode = evaQue.Dequeue();
                // Both nodes must have the same number of children.
                if (fakeNode.Children.Count() != evaNode.Children.Count())
                {
                    return false;
                }
                // Fresh for each parent, so a PidCreationTime may recur under another parent but
                // is paired at most once among siblings.
                HashSet<string> alreadyMatchedChildren = new HashSet<string>();

                foreach (var child in evaNode.Children)
                {
                    TreeNode<ProcessExecutionTree> matchedNode = null;
                    // Each evaluated child is paired with the expected child not yet taken that
                    // has the same PidCreationTime.
                    if (!MatchChildren(alreadyMatchedChildren, child, fakeNode, ref matchedNode))
                    {
                        return false;
                    }

                    fakeQue.Enqueue(matchedNode);
                    evaQue.Enqueue(child);

                }

            }

            return true;


        }

        /// <summary>
        /// Pairs by equal PidCreationTime, without reusing one expected child; returns false when
        /// no untaken expected child matches.
        /// </summary>
        private bool MatchChildren(HashSet<string> matchedProcsFromTree, TreeNode<ProcessExecutionTree> ruleNodeChild, TreeNode<ProcessExecutionTree> treeNode, ref TreeNode<ProcessExecutionTree> matchedNode)
        {

            foreach (TreeNode<ProcessExecutionTree> child in treeNode.Children)
            {

                // Among expected siblings with the same PidCreationTime, the first one not yet
                // taken is chosen.
                if (!matchedProcsFromTree.Contains(child.Value.PidCreationTime) &&
                    child.Value.PidCreationTime == ruleNodeChild.Value.PidCreationTime)
                {
                    matchedNode = child;

                    matchedProcsFromTree.Add(child.Value.PidCreationTime);
                    return true;
                }
            }

            return false;

        }
        /// <summary>
        /// Same argument order as RecordPs; used both for the records fed to the tree and for the
        /// expected nodes, so both sides are built the same way.
        /// </summary>
        public RecordPs EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5, string signer, string invalidSigner, int pPid,
                                  long pCreationTime, int operation)
        {
            return new RecordPs(pid, creationTime, opTime, path, args, md5, signer, invalidSigner, pPid, pCreationTime, operation);
        }
    }
}
