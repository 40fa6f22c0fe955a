/*
 * Root of the ngavPolicy XML: enforcement actions plus two string settings. As in
 * EnforcementActions, each setter lowercases input and drops null or empty values.
 */
using System;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "ngavPolicy")]
    public class NGAVpolicy
    {
        /// <summary>
        /// Hold lowercased text; for example, "True" is stored as "true".
        /// </summary>
        private string _experimentalSignatures;
        private string _machineLearningValidation;

        [XmlElement(ElementName = "enforcementActions")]
        public EnforcementActions EnforcementActions { get; set; }

        [XmlElement(ElementName = "experimentalSignatures")]
        public string ExperimentalSignatures
        {  
            get { return _experimentalSignatures; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _experimentalSignatures = value.ToLower();
                }
            }
        }

        [XmlElement(ElementName = "machineLearningValidation")]
        public string MachineLearningValidation
        {
            get { return _machineLearningValidation; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _machineLearningValidation = value.ToLower();
                }
            }
        }

        /// <summary>
        /// The two string assignments go through setters that ignore empty input, and the backing
        /// fields are not set first. Both properties therefore stay null until deserialization
        /// supplies a non-empty value.
        /// </summary>
        public NGAVpolicy()
        {
            EnforcementActions = new EnforcementActions();
            ExperimentalSignatures = String.Empty;
            MachineLearningValidation = String.Empty;
        }
    }
}
