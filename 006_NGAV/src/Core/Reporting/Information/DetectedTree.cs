/*
 * Wraps one detected process execution tree as a flat list, with one ProcessExecutionTreeBase per
 * node in the order Flatten yields them. ForensicsEvent reads the first entry to get a root's path
 * and pid key.
 */
using NGAV.Engine.DataAggregation.Process;
using NGAV.Helpers;
using NGAV.Logging;
using System;
using System.Collections.Generic;

namespace NGAV.Core.Reporting.Information
{
    public class DetectedTree
    {
        private static Type _source = typeof (DetectedTree);

        public DetectedTree Type { get; set; }

        public List<ProcessExecutionTreeBase> FlattenTreeNodes { get; private set; }

        #region CTor...

        public DetectedTree(TreeNode<ProcessExecutionTree> processExecutionTree)
        {
            // The list starts empty, so a tree whose Flatten yields nothing leaves zero entries,
            // and ForensicsEvent skips such roots.
            this.FlattenTreeNodes = new List<ProcessExecutionTreeBase>();
            

                foreach (var processNode in processExecutionTree.Flatten())
                {
                    var processExecutionTreeBaseNode = new ProcessExecutionTreeBase(processNode);
                    this.FlattenTreeNodes.Add(processExecutionTreeBaseNode);
                }
            
        }

        #endregion CTor
    }
}
