namespace RemediationCommon {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="RemediationPolicy", Namespace="http://schema.weldevel.com/policy/v1/", IsNullable=false)]
    public partial class EFRPolicyRemediationPolicy {
        
        private EFRPolicyRemediationPolicyExclusionPolicy exclusionPolicyField;
        
        private EFRPolicyRemediationPolicyEntry[] exclusionListField;
        
        private EFRPolicyRemediationPolicyQuarantinePolicy quarantinePolicyField;
        
        /// <remarks/>
        public EFRPolicyRemediationPolicyExclusionPolicy ExclusionPolicy {
            get {
                return this.exclusionPolicyField;
            }
            set {
                this.exclusionPolicyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("entry", IsNullable=false)]
        public EFRPolicyRemediationPolicyEntry[] ExclusionList {
            get {
                return this.exclusionListField;
            }
            set {
                this.exclusionListField = value;
            }
        }
        
        /// <remarks/>
        public EFRPolicyRemediationPolicyQuarantinePolicy QuarantinePolicy {
            get {
                return this.quarantinePolicyField;
            }
            set {
                this.quarantinePolicyField = value;
            }
        }
        
        /// <remarks/>
        public override string ToString()
        {
            return EPNetUtils.Helper.XMLHelper.XMLSerialize(this, false, false);
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    public enum EFRPolicyRemediationPolicyEntryListType {
        
        /// <remarks/>
        File,
        
        /// <remarks/>
        Folder,
        
        /// <remarks/>
        SHA1,
        
        /// <remarks/>
        MD5,
        
        /// <remarks/>
        Certificate,
        
        /// <remarks/>
        FileExtension,

        /// <summary>Not a path: the entry's value names a switch, such as EnableVerboseTelemetry.</summary>
        Setting,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    public partial class EFRPolicyRemediationPolicyExclusionPolicy {
        
        private bool checkReputationByDefaultField;
        
        private bool overridePredefineExclusionListField;
        
        /// <remarks/>
        public bool CheckReputationByDefault {
            get {
                return this.checkReputationByDefaultField;
            }
            set {
                this.checkReputationByDefaultField = value;
            }
        }
        
        /// <remarks/>
        public bool OverridePredefineExclusionList {
            get {
                return this.overridePredefineExclusionListField;
            }
            set {
                this.overridePredefineExclusionListField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    public partial class EFRPolicyUepmPolicyInfo {
        
        private string policyNameField;
        
        private string policyDescriptionField;
        
        private int enforcementTypeField;
        
        private bool enforcementTypeFieldSpecified;
        
        private int securityLevelField;
        
        private bool securityLevelFieldSpecified;
        
        private int policyVersionField;
        
        private bool policyVersionFieldSpecified;
        
        private long installedOnField;
        
        private bool installedOnFieldSpecified;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string policyName {
            get {
                return this.policyNameField;
            }
            set {
                this.policyNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string policyDescription {
            get {
                return this.policyDescriptionField;
            }
            set {
                this.policyDescriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int enforcementType {
            get {
                return this.enforcementTypeField;
            }
            set {
                this.enforcementTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enforcementTypeSpecified {
            get {
                return this.enforcementTypeFieldSpecified;
            }
            set {
                this.enforcementTypeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int securityLevel {
            get {
                return this.securityLevelField;
            }
            set {
                this.securityLevelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool securityLevelSpecified {
            get {
                return this.securityLevelFieldSpecified;
            }
            set {
                this.securityLevelFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int policyVersion {
            get {
                return this.policyVersionField;
            }
            set {
                this.policyVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool policyVersionSpecified {
            get {
                return this.policyVersionFieldSpecified;
            }
            set {
                this.policyVersionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long installedOn {
            get {
                return this.installedOnField;
            }
            set {
                this.installedOnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool installedOnSpecified {
            get {
                return this.installedOnFieldSpecified;
            }
            set {
                this.installedOnFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
