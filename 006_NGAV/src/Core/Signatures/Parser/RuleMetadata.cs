/*
 * Holds the metadata of one signature rule and normalizes its text to lower case. The uid, name
 * and description setters lowercase on assignment. The four string lists are lowercased only when
 * SetListsToLower is called, and that call then derives ProtectionType and ComponentType from the
 * lowered protection type strings through HelperEnum. The constructor leaves both enum properties
 * at Unknown. ToString renders every property except uid as a multi-line diagnostic string.
 */
using NGAV.Const;
using NGAV.Helpers;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.Signatures.Parser
{

    public class RuleMetadata
    {
        /// <summary>
        /// Strings start empty and lists start empty rather than null, so SetListsToLower and
        /// ToString can run on a fresh instance. Assigning uid, name and description goes through
        /// their lowercasing setters, and the backing fields are then set directly as well.
        /// </summary>
        public RuleMetadata()
        {
            this.uid = string.Empty;
            this.name = string.Empty;
            this.description = string.Empty;
            this.protectionTypes = new List<string>();
            this.categories = new List<string>();
            this.malwareFamilies = new List<string>();
            this.attributes = new List<string>();
            this.versions = new List<Version>();
            this.severity = 0;
            this.confidence = 0;
            this.protectionVersion = 0;
            //Internal Instance
            this._uid = string.Empty;
            this._name = string.Empty;
            this._description = string.Empty;
            this.ComponentType = ComponentType.Unknown;
            this.ProtectionType = ProtectionTypeEx.Unknown;
        }

        /// <summary>
        /// Each list is replaced by a new lowercased copy from ConvertAll, so any reference to an
        /// old list keeps the original casing. A null list or a null element throws.
        /// SetProtectionType runs last so that it maps the lowered strings.
        /// </summary>
        public void SetListsToLower()
        {
            this.protectionTypes = this.protectionTypes.ConvertAll(delegate (string protectionType)
            {
                return protectionType.ToLower();
            });

            this.categories = this.categories.ConvertAll(delegate (string categorie)
            {
                return categorie.ToLower();
            });

            this.malwareFamilies = this.malwareFamilies.ConvertAll(delegate (string malwareFamilie)
            {
                return malwareFamilie.ToLower();
            });

            this.attributes = this.attributes.ConvertAll(delegate (string attribute)
            {
                return attribute.ToLower();
            });

            this.SetProtectionType();
        }

        private string _uid;
        private string _name;
        private string _description;

        /// <summary>
        /// Any assigned value is stored lowercased, so "AbC" reads back as "abc". Assigning null
        /// throws because ToLower is called on it. The name and description setters below behave
        /// the same way.
        /// </summary>
        public string uid
        {
            get
            {
                return this._uid;
            }
            set
            {
                this._uid = value.ToLower();
            }
        }
        public string name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value.ToLower();
            }
        }


        public string description
        {
            get
            {
                return this._description;
            }
            set
            {
                this._description = value.ToLower();
            }
        }

        public double severity { get; set; }
        public double confidence { get; set; }

        public List<string> categories { get; set; }

        public List<string> malwareFamilies { get; set; }

        public List<string> attributes { get; set; }

        public List<string> protectionTypes { get; set; }

        public bool silent { get; set; }

        public int protectionVersion { get; set; }

        public List<Version> versions { get; set; }

        public ComponentType ComponentType { get; set; }

        public ProtectionTypeEx ProtectionType { get; set; }
        public override string ToString()
        {
            // Lists are joined with a space before the comma, so ["a","b"] prints as "a ,b", and
            // an empty list prints as nothing.
            return string.Format(@"
                            Name: {0}, 
                            ProtectionTypes: {1}, 
                            Description: {2}, 
                            Categories: {3}, 
                            MalwareFamilies: {4}, 
                            Versions: {5},
                            Severity: {6},
                            Confidence: {7},
                            attributes {8},
                            ProtectionVersion {9},
                            ComponentType: {10},
                            ProtectionType: {11},
                            Silent: {12}",
                                this.name,
                                string.Join(" ,", this.protectionTypes),
                                this.description,
                                string.Join(" ,", this.categories),
                                string.Join(" ,", this.malwareFamilies),
                                string.Join<Version>(" ,", this.versions),
                                this.severity,
                                this.confidence,
                                string.Join(" ,", this.attributes),
                                this.protectionVersion,
                                this.ComponentType.ToString(),
                                this.ProtectionType.ToString(),
                                this.silent.ToString()
                );
        }

        /// <summary>
        /// Each protection type string is mapped to both enums, and the loop stops at the first
        /// string for which both mappings are known, so the pair always comes from the same string.
        /// Example: for ["x","y"], where "x" maps only to a protection type and "y" maps to both,
        /// the loop ends on "y" with y's values.
        /// </summary>
        private void SetProtectionType()
        {
            foreach (string protectionType in this.protectionTypes)
            {
                this.ProtectionType = HelperEnum.FromProtectionTypeToEnum(protectionType);
                this.ComponentType = HelperEnum.FromComponentTypeToEnum(protectionType);
                if (this.ComponentType != ComponentType.Unknown && this.ProtectionType != ProtectionTypeEx.Unknown)
                {
                    break;
                }
            }

            // If no single string gave both values, both are reset to Unknown so a half-known pair
            // is never kept. With an empty list the loop does nothing and this check alone
            // decides.
            if (this.ComponentType == ComponentType.Unknown || this.ProtectionType == ProtectionTypeEx.Unknown)
            {
                this.ComponentType = ComponentType.Unknown;
                this.ProtectionType = ProtectionTypeEx.Unknown;
            }
        }
    }
}
