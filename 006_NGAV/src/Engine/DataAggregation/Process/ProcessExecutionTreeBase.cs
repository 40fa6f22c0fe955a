/*
 * Holds the shared process fields: indicator matches, pid-creation-time string, path and MD5. The
 * parameterless constructor leaves all four null. The copy constructor builds each IndicatorMatch
 * anew through its copy constructor into a new list, so adding to the copy's list does not change
 * the source node's list.
 */
using NGAV.Core.DataAggregation.Indicators;
using System;
using System.Collections.Generic;

namespace NGAV.Engine.DataAggregation.Process
{
    public class ProcessExecutionTreeBase
    {
        public List<IndicatorMatch> IndicatorMatches { get; set; }
        public String PidCreationTime { get; set; }
        public String Path { get; set; }
        public String MD5 { get; set; }
        public ProcessExecutionTreeBase()
        {

        }

        public ProcessExecutionTreeBase(ProcessExecutionTree processExecutionTree)
        {
            // A new list is built here, so the copy and the source node never share the same list
            // object.
            IndicatorMatches = new List<IndicatorMatch>();
            foreach (var indicator in processExecutionTree.IndicatorMatches)
            {
                IndicatorMatches.Add(new IndicatorMatch(indicator));
            }
            PidCreationTime = processExecutionTree.PidCreationTime;
            Path = processExecutionTree.Path;
            MD5 = processExecutionTree.MD5;
        }
        static private Type _source = typeof(ProcessExecutionTreeBase);
    }
}
