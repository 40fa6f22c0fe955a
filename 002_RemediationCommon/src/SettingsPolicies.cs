namespace RemediationCommon
{
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/RemediationPolicy/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.weldevel.com/RemediationPolicy/v1/", IsNullable=false)]
    public class SettingsPolicies {
        
        private EFRPolicy eFRPolicyField;
        
        private Settings settingsField;

        public SettingsPolicies() {
            this.EFRPolicy = new EFRPolicy();
            this.Settings = new Settings();
        }

        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schema.weldevel.com/policy/v1/")]
        public EFRPolicy EFRPolicy {
            get {
                return this.eFRPolicyField;
            }
            set {
                this.eFRPolicyField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schema.weldevel.com/remediationSettings/v1/")]
        public Settings Settings {
            get {
                return this.settingsField;
            }
            set {
                this.settingsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyQuarantinePolicy
    {

        private long maxQuarantineSizeField;

        private string folderToRestoreImportedFilesField;

        private long maxQuarantineSizeMBField;

        private EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination quarantineCopyDestinationField;

        private int quarantineExpirationDaysField;

        private string quarantineFolderField;

        private bool allowUsersToRestoreField;

        private bool allowUsersToDeleteField;

        public long MaxQuarantineSizeBytes
        {
            get
            {
                if (maxQuarantineSizeField != 0)
                {
                    return this.maxQuarantineSizeField;
                }
                return maxQuarantineSizeMBField * 1024 * 1024;
            }
            set
            {
                this.maxQuarantineSizeField = value;
            }
        }

        public string FolderToRestoreImportedFiles
        {
            get
            {
                if (this.folderToRestoreImportedFilesField != null)
                {
                    return Environment.ExpandEnvironmentVariables(this.folderToRestoreImportedFilesField);
                }
                return this.folderToRestoreImportedFilesField;
            }
            set
            {
                this.folderToRestoreImportedFilesField = value;
            }
        }

        public long MaxQuarantineSizeMB
        {
            get
            {
                return this.maxQuarantineSizeMBField;
            }
            set
            {
                this.maxQuarantineSizeMBField = value;
            }
        }

        public EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination QuarantineCopyDestination
        {
            get
            {
                return this.quarantineCopyDestinationField;
            }
            set
            {
                this.quarantineCopyDestinationField = value;
            }
        }

        public int QuarantineExpirationDays
        {
            get
            {
                return this.quarantineExpirationDaysField;
            }
            set
            {
                this.quarantineExpirationDaysField = value;
            }
        }

        public string QuarantineFolder
        {
            get
            {
                if (this.quarantineFolderField != null)
                {
                    return Environment.ExpandEnvironmentVariables(this.quarantineFolderField);
                }
                return this.quarantineFolderField;

            }
            set
            {
                this.quarantineFolderField = value;
            }
        }

        public bool AllowUsersToRestore
        {
            get
            {
                return this.allowUsersToRestoreField;
            }
            set
            {
                this.allowUsersToRestoreField = value;
            }
        }

        public bool AllowUsersToDelete
        {
            get
            {
                return this.allowUsersToDeleteField;
            }
            set
            {
                this.allowUsersToDeleteField = value;
            }
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/policy/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.weldevel.com/policy/v1/", IsNullable=false)]
    public class EFRPolicy {
        
        private EFRPolicyUepmPolicyInfo uepmPolicyInfoField;
        
        private EFRPolicyRemediationPolicy remediationPolicyField;
        
        public EFRPolicyUepmPolicyInfo UepmPolicyInfo {
            get {
                return this.uepmPolicyInfoField;
            }
            set {
                this.uepmPolicyInfoField = value;
            }
        }
        
        public EFRPolicyRemediationPolicy RemediationPolicy {
            get {
                return this.remediationPolicyField;
            }
            set {
                this.remediationPolicyField = value;
            }
        }
    }
}
