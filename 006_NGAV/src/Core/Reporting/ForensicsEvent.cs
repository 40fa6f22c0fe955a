/*
 * Turns a detection into the event that the reporting steps consume. It copies the detection data
 * from a DetectedTrees instance and adds a new incident id and the enforcement settings. It also
 * derives severity and the malware category, action and family from the rule metadata, plus the
 * paths and pid keys of the detected roots. The constructor throws FormatException when no root
 * has any nodes, so an event always has at least one root path.
 */
using EPNetUtils.Helper;
using NGAV.Connectors.UserInterface;
using NGAV.Const;
using NGAV.Core.Reporting.Information;
using NGAV.Core.Signatures.Parser;
using NGAV.Helpers;
using System;
using System.Collections.Generic;

namespace NGAV.Core.Reporting
{
    public class ForensicsEvent : DetectedTrees
    {

        public string incidentId { get; set; }

        public string RootsPidCreationTime { get; set; }

        public string RootsPaths { get; set; }

        public ComponentType ComponentType { get; set; }

        public EnforcementType EnforcementType { get; set; }

        public EnforcementAction EnforcementAction { get; set; }

        public DetectionConfidence DetectionConfidence { get; set; }

        public DetectionSeverity DetectionSaverity { get; set; }

        public string MalwareCategory { get; set; }

        public string MalwareAction { get; set; }

        public string MalwareFamily { get; set; }

        public string UIpath { get; set; }

        #region CTor...

        public ForensicsEvent(DetectedTrees detectedTrees, EnforcementType enforcementType, EnforcementAction enforcementAction,
            DetectionConfidence detectionConfidence) : base(detectedTrees)
        {
            // A fresh GUID for each event; ReportingStatistics uses it as the folder name for the
            // event's JSON.
            incidentId = Guid.NewGuid().ToString();
            this.EnforcementType = enforcementType;
            this.EnforcementAction = enforcementAction;
            this.DetectionConfidence = detectionConfidence;
            this.DetectionSaverity = HelperEnum.FromDetectionSaverityMetadataToEnum(this.Metadata.severity);
            this.ComponentType = ComponentType.BehavioralGuard;
            // Category and family are the first list entry with its first letter capitalized,
            // while MalwareAction lists every category; categories ["trojan", "dropper"] give
            // "Trojan" and "trojan, dropper".
            this.MalwareCategory = GetInfectionType(this.Metadata.categories);
            this.MalwareAction = string.Join(", ", this.Metadata.categories);
            this.MalwareFamily = GetInfectionType(base.Metadata.malwareFamilies);
            SetRootsInfo();
        }

        private void SetRootsInfo()
        {
            List<string> Paths = new List<string>();
            List<string> PidCreationTimes = new List<string>();

            // Each root adds the first entry of its flattened node list, and roots with no nodes
            // are skipped, so both lists always have equal length.
            foreach (DetectedTree root in base.Roots)
            {
                if(root.FlattenTreeNodes.Count != 0)
                {
                    PidCreationTimes.Add(root.FlattenTreeNodes[0].PidCreationTime);
                    Paths.Add(root.FlattenTreeNodes[0].Path);
                }
            }
            // Roots are joined with "|", so the keys "100_5" and "200_7" give "100_5|200_7"; these
            // strings are assigned even when the check below then throws.
            RootsPidCreationTime = string.Join("|", PidCreationTimes);
            RootsPaths = string.Join("|", Paths);
            if ((Paths.Count == 0) || (PidCreationTimes.Count == 0))
            {
                throw new FormatException("Cannot_Trigger_PathsRoot_Or_PidCreationTimeRoot_Is_Empty");
            }

            UIpath = Paths[0];
        }

        private string GetInfectionType(List<string> categories)
        {
            if (categories.Count == 0)
            {
                return Constants.UISuffixTitle;
            }

            if (string.IsNullOrEmpty(categories[0]))
            {
                return Constants.UISuffixTitle;
            }

            return this.FirstLetterToUpper(categories[0]);

        }

        /// <summary>
        /// Strings of length 0 or 1 go through ToUpper whole, so "a" gives "A"; longer strings
        /// change only their first character.
        /// </summary>
        private string FirstLetterToUpper(string str)
        {
            if (str.Length > 1)
            {
                return char.ToUpper(str[0]) + str.Substring(1);
            }

            return str.ToUpper();
        }
        #endregion CTor
    }
}
