namespace RemediationCommon {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    public partial class EFRPolicyRemediationPolicyEntry {
        
        private EFRPolicyRemediationPolicyEntryListType listTypeField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public EFRPolicyRemediationPolicyEntryListType ListType {
            get {
                return this.listTypeField;
            }
            set {
                this.listTypeField = value;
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    public partial class EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination {
        
        private string pathField;
        
        /// <remarks/>
        public string Path {
            get {
                if ((this.pathField == null)) {
                    return this.pathField;
                }
                return System.Environment.ExpandEnvironmentVariables(this.pathField);
            }
            set {
                this.pathField = value;
            }
        }
    }
}
