/*
 * Collects what a matched process rule reports: its metadata read from JSON, the detected
 * execution trees with their printed descriptions, the printed rule trees, the validation flags,
 * the machine learning result and the detection count. A copy constructor lets ForensicsEvent
 * build on an existing detection. KibanaJson flattens a ForensicsEvent's metadata and printed
 * trees into a serializable shape, and WeeklyHeartBeatTelemetryJson is a plain holder of string
 * fields.
 */
using NGAV.Core.DataAggregation.Process;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.ML;
using NGAV.Core.Signatures.Parser;
using System;
using System.Collections.Generic;
using NGAV.Const;

namespace NGAV.Core.Reporting.Information
{

    public class DetectedTrees
    {
        private static Type _source = typeof(DetectedTrees);

        /// <summary>
        /// Snapshot of processRule.NumberOfDetections taken at construction and checked by
        /// DetectionCountReachLimit.
        /// </summary>
        private int _numberOfDetections;

        public DetectedTrees Type { get; set; }

        public RuleMetadata Metadata { get; private set; }

        public List<DetectedTree> Roots { get; private set; }

        public bool ValidateByReputation { get; private set; }

        public bool ValidateByMachineLearning { get; private set; }

        public List<string> TreesRootDescription { get; set; }

        public List<string> RulesRootDescription { get; set; }

        public MLResult MLResult { get; private set; }

        #region CTor...

        public DetectedTrees(ProcessRuleBase processRule)
        {
            // Metadata is read through HelperJson from the file at the rule's RuleMetadataPath
            // each time this constructor runs.
            this.Metadata = HelperJson.DeserializeRuleMetadata(processRule.RuleMetadataPath);
            this.ValidateByReputation = processRule.ValidateByReputation;
            this.ValidateByMachineLearning = processRule.ValidateByMachineLearning;
            this.MLResult = processRule.MLResult;
            this.Roots = new List<DetectedTree>();

            // Set Tree raw with empty description
            this.TreesRootDescription = new List<string>();
            // Descriptions and DetectedTree entries are added in the same loop, so
            // TreesRootDescription[i] always describes Roots[i].
            foreach (var executionTreeRoot in processRule.ExecutionTreeRoots)
            {
                this.TreesRootDescription.Add(executionTreeRoot.Print());
                this.Roots.Add(new DetectedTree(executionTreeRoot));
            }

            // Set Rules Root Description

            this.RulesRootDescription = new List<string>();

            foreach (TreeNode<ProcessRuleTree> root in processRule.RuleTreeRoots)
            {

                this.RulesRootDescription.Add(root.Print());
            }
            this._numberOfDetections = processRule.NumberOfDetections;
        }

        /// <summary>
        /// Copies references, not contents: the lists and Metadata are shared with the source
        /// instance, so a change through one is seen through the other.
        /// </summary>
        public DetectedTrees(DetectedTrees detectedTrees)
        {
            this.Metadata = detectedTrees.Metadata;
            this.Roots = detectedTrees.Roots;
            this.TreesRootDescription = detectedTrees.TreesRootDescription;
            this.RulesRootDescription = detectedTrees.RulesRootDescription;
            this.ValidateByReputation = detectedTrees.ValidateByReputation;
            this.ValidateByMachineLearning = detectedTrees.ValidateByMachineLearning;
            this.MLResult = detectedTrees.MLResult;
        }

        #endregion CTor

        public bool DetectionCountReachLimit()
        {
            // The limit is inclusive: with a limit of 10, a count of 10 already counts as reached,
            // is logged, and returns true.
            if (this._numberOfDetections >= Constants.RuleDetectionCountLimit)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Detection count for RuleName: {0} reach to limit, ignoring detection", this.Metadata.name);
                return true;
            }
            return false;
        }
    }

    public class WeeklyHeartBeatTelemetryJson
    {
        public string pkgVersion { get; set; }

        public string experimentalSignatures { get; set; }

        public string machineLearningValidation { get; set; }

        public string enforcementActionsLow { get; set; }

        public string enforcementActionsMedium { get; set; }

        public string enforcementActionsHigh { get; set; }

        public WeeklyHeartBeatTelemetryJson()
        {
            // Every field starts as an empty string, so none of them is null when the object is
            // serialized.
            this.pkgVersion = String.Empty;
            this.experimentalSignatures = String.Empty;
            this.machineLearningValidation = String.Empty;
            this.enforcementActionsLow = String.Empty;
            this.enforcementActionsMedium = String.Empty;
            this.enforcementActionsHigh = String.Empty; ;
        }
    }

    public class KibanaJson
    {
        /// <summary>
        /// Flat copy of a ForensicsEvent's rule metadata, ML result and printed trees, which
        /// ReportingStatistics serializes into the event's JSON file and its telemetry.
        /// </summary>
        public string uid { get; set; }
        public List<string> protectionTypes { get; set; }
        public double severity { get; set; }
        public double confidence { get; set; }
        public string name { get; set; }
        public List<string> categories { get; set; }
        public List<string> malwareFamilies { get; set; }
        public bool silent { get; set; }
        public string enforcementType { get; set; }

        public double machimeLearningScore { get; set; }
        public MLVerdict machimeLearningVerdict { get; set; }

        public List<Signatures.Parser.Version> versions { get; set; }
        public string[] ruleTree { get; set; }
        public string[] detectionTree { get; set; }

        public KibanaJson(ForensicsEvent forensicsEvent)
        {
            uid = forensicsEvent.Metadata.uid;
            this.protectionTypes = forensicsEvent.Metadata.protectionTypes;
            this.severity = forensicsEvent.Metadata.severity;
            this.confidence = forensicsEvent.Metadata.confidence;
            this.name = forensicsEvent.Metadata.name;
            this.categories = forensicsEvent.Metadata.categories;
            this.malwareFamilies = forensicsEvent.Metadata.malwareFamilies;
            this.silent = forensicsEvent.Metadata.silent;
            // MLResult is dereferenced directly, so a null MLResult throws NullReferenceException
            // here.
            this.machimeLearningScore = forensicsEvent.MLResult.Score;
            this.machimeLearningVerdict = forensicsEvent.MLResult.Verdict;
            this.versions = forensicsEvent.Metadata.versions;
            this.enforcementType = forensicsEvent.EnforcementType.ToString();


            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Each printed tree is followed by a dashed separator and Environment.NewLine, so
            // every tree in the output ends with a divider line.
            forensicsEvent.TreesRootDescription.ForEach(treeRootDescription => sb.Append(treeRootDescription
                + "-----------------------------------------------------------------------------------------------------------------------------------------------------"
                + System.Environment.NewLine));

            // Cutting the last two characters drops the final NewLine where it is \r\n; the
            // remaining \r characters are removed and the text is split on \n into lines. For one
            // description "a\r\nb\r\n" the result is ["a", "b", "-----…"]. With no descriptions
            // the length is 0 and ToString(0, -2) throws ArgumentOutOfRangeException.
            this.detectionTree = sb.ToString(0, sb.Length - 2)
                .Replace("\r", string.Empty)
                .Split('\n');

            // The builder is reused for the rule trees, so it must be cleared first or the
            // detection trees would be repeated in ruleTree.
            sb.Clear();

            forensicsEvent.RulesRootDescription.ForEach(ruleRootDescription => sb.Append(ruleRootDescription
               + "-----------------------------------------------------------------------------------------------------------------------------------------------------"
               + System.Environment.NewLine));

            // Same trimming and splitting as detectionTree, with the same exception when there are
            // no rule tree descriptions.
            this.ruleTree = sb.ToString(0, sb.Length - 2)
                .Replace("\r", string.Empty)
                .Split('\n');
        }
    }
}
