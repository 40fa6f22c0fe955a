/*
 * Represents one process in the execution tree, built from a process record or blank, and collects
 * the indicators, ML features and rules matched against it. AddNewIndicators keeps only indicators
 * with a new Id, refuses any process excluded by policy, and logs the new and full lists when
 * something was added. AddNewMLIndicators deduplicates by Id the same way but has no policy check.
 * The WindowsProcess flag is computed once, at construction from a record, from the pid, file
 * name, directory and signer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using NGAV.Const;
using NGAV.Core.Configuration;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.DataAggregation.Records;
using NGAV.Logging;
using NGAV.Helpers;
using NGAV.ML;

namespace NGAV.Engine.DataAggregation.Process
{
    public class ProcessExecutionTree : ProcessExecutionTreeBase
    {
        public Int32 Pid { get; set; }
        public Int64 CreationTime { get; set; }
        public Int32 PPid { get; set; }
        public Int64 PCreationTime { get; set; }
        public String PPidCreationTime { get; set; }
        public String ArgsDecoded { get; set; }
        public String Args { get; set; }
        public String Signer { get; set; }
        public String InvalidSigner { get; set; }
        public List<string> MatchedRules { get; set; }
        public List<IndicatorMatch> MLFeaturesMatches { get; set; }
        public bool ReadyForRemoval { get; set; }
        public bool WindowsProcess { get; set; }

        /// <summary>
        /// Blank node with empty strings and lists; WindowsProcess is false here and is not
        /// computed.
        /// </summary>
        public ProcessExecutionTree(): base()
        {
            Pid = 0;
            CreationTime = 0;
            PPid = 0;
            PCreationTime = 0;
            PidCreationTime = String.Empty;
            PPidCreationTime = String.Empty;
            Path = String.Empty;
            ArgsDecoded = String.Empty;
            Args = String.Empty;
            MD5 = String.Empty;
            Signer = String.Empty;
            InvalidSigner = String.Empty;
            MatchedRules = new List<string>();
            IndicatorMatches = new List<IndicatorMatch>();
            MLFeaturesMatches = new List<IndicatorMatch>();
            WindowsProcess = false;
        }

        public ProcessExecutionTree(RecordPs psRec): base()
        {
            Pid = psRec.Pid;
            CreationTime = psRec.CreationTime;
            PPid = psRec.PPid;
            PCreationTime = psRec.PCreationTime;
            PidCreationTime = psRec.PidCreationTime;
            PPidCreationTime = psRec.PPidCreationTime;
            Path = psRec.Path;
            ArgsDecoded = psRec.ArgsDecoded;
            Args = psRec.Args;
            MD5 = psRec.MD5;
            Signer = psRec.Signer;
            InvalidSigner = psRec.InvalidSigner;
            // WinProcess reads Pid, Path and Signer, so it must run after those are assigned
            // above.
            WindowsProcess = WinProcess();
            IndicatorMatches = new List<IndicatorMatch>();
            MLFeaturesMatches = new List<IndicatorMatch>();
            MatchedRules = new List<string>();
        }

        /// <summary>
        /// Each added item is checked against the list as it grows, so repeated Ids inside one
        /// batch are also added only once.
        /// </summary>
        public void AddNewMLIndicators(IEnumerable<IndicatorMatch> mlIndicatorsMatches)
        {
            foreach (var mlIndicatorMatch in mlIndicatorsMatches)
            {
                if (!AlreadyExistInMLfeaturesMatches(mlIndicatorMatch.Id))
                {
                    MLFeaturesMatches.Add(mlIndicatorMatch);
                }
            }
        }

        /// <summary>
        /// Returns true only if at least one indicator with a new Id was added. Example: stored
        /// {A}, incoming {A, B, B} adds B once and returns true, logging "B, " as new and "A, B, "
        /// as the full list.
        /// </summary>
        public bool AddNewIndicators(IEnumerable<IndicatorMatch> indicatorMatches)
        {
            bool newIndicatorAdded = false;
            // An excluded process gains no indicators, and the method returns false without
            // logging.
            if (Policy.Instance.IsProcExcluded(Path, MD5, Signer))
            {
                return newIndicatorAdded;
            }

            StringBuilder indicatorListStr = new StringBuilder();
            indicatorListStr.Append(@"
                Adding new indicators to tree, PidCreationTime: {0} Path: {1}
                NewIndicators: ".
                Fmt(PidCreationTime, Path));

            foreach (var indicatorMatch in indicatorMatches)
            {
                // Indicator already in tree
                if (AlreadyExistInMatchedIndicators(indicatorMatch.Id))
                {
                    continue;
                }

                // New indicator
                indicatorListStr.Append("{0}, ".Fmt(indicatorMatch.Id));

                IndicatorMatches.Add(indicatorMatch);
                newIndicatorAdded = true;
            }

            // Logging happens only when something was added, so repeated batches of known
            // indicators stay silent.
            if (newIndicatorAdded)
            {
                indicatorListStr.Append(@"
                IndicatorsFullList: ");
                IndicatorMatches.ForEach(indicatorMatch => indicatorListStr.Append("{0}, ".Fmt(indicatorMatch.Id)));

                Logger.Instance.Log(LogLevel.Info, _source, indicatorListStr.ToString());
            }

            return newIndicatorAdded;
        }

        public override String ToString()
        {
            // The Args slot shows ArgsDecoded, and indicator matches are joined using their own
            // ToString.
            return String.Format("Path: {0}, PidCreationTime: {1}, PPidCreationTime: {2}, Args: {3}, MD5:{4}, Signer: {5}, InvalidSigner: {6} IndicatorMatches: {7}",
                Path, PidCreationTime, PPidCreationTime, ArgsDecoded, MD5, Signer, InvalidSigner, String.Join(",", IndicatorMatches));
        }

        public string ToStringStatistics()
        {
            return @"
                Record Type: Process
                Path: {0}
                ArgsDecoded: {1}
                Args: {2}
                MD5: {3}
                Signer: {4}
                InvalidSigner: {5}".Fmt(Path, ArgsDecoded, Args, MD5, Signer,InvalidSigner);

        }

        bool AlreadyExistInMatchedIndicators(string id)
        {
            return IndicatorMatches.Any(indicatorMatches => indicatorMatches.Id == id);
        }
        
        bool AlreadyExistInMLfeaturesMatches(string id)
        {
            return MLFeaturesMatches.Any(feature => feature.Id == id);
        }

        /// <summary>
        /// Root pid counts as Windows; a file name in the ML rootable list does not, even under the
        /// Windows directory; otherwise the path must start with the Windows directory,
        /// case-sensitively, and the signer must be in the Microsoft signer list.
        /// </summary>
        bool WinProcess()
        {
            if (Pid == Constants.ExecutionTreeRootPid)
            {
                return true;
            }
            if (MLMatrix.Instance.MLMatrixRootableWinProcs.Contains(System.IO.Path.GetFileName(Path)))
            {
                return false;
            }

            return (Path.StartsWith(Constants.WindowsDirectory) && Constants.MicrosoftSignatures.Contains(Signer));
        }

        private static Type _source = typeof(ProcessExecutionTree);
    }
}
