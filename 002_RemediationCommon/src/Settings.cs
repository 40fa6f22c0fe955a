namespace RemediationCommon {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.weldevel.com/remediationSettings/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.weldevel.com/remediationSettings/v1/", IsNullable=false)]
    public partial class Settings {
        
        private string logConfigurationFileField;
        
        private string folderToRestoreFileStreams;
        
        private string dataDirectoryField;
        
        private string passwordField;
        
        private int dumpCycleTimeField;
        
        /// <remarks/>
        public string LogConfigurationFile {
            get {
                if((this.logConfigurationFileField == null)) {
                    return this.logConfigurationFileField;
                }
                return System.Environment.ExpandEnvironmentVariables(this.logConfigurationFileField);
            }
            set {
                this.logConfigurationFileField = value;
            }
        }

        /// <remarks/>
        public string FolderToRestoreFileStreams {
            get {
                if((this.folderToRestoreFileStreams == null)) {
                    return this.folderToRestoreFileStreams;
                }
                return System.Environment.ExpandEnvironmentVariables(this.folderToRestoreFileStreams);
            }
            set {
                this.folderToRestoreFileStreams = value;
            }
        }
        
        /// <remarks/>
        public string DataDirectory {
            get {
                if((this.dataDirectoryField == null)) {
                    return this.dataDirectoryField;
                }
                return System.Environment.ExpandEnvironmentVariables(this.dataDirectoryField);
            }
            set {
                this.dataDirectoryField = value;
            }
        }

        /// <remarks/>
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        /// <remarks/>
        public int DumpCycleTime {
            get {
                return this.dumpCycleTimeField;
            }
            set {
                this.dumpCycleTimeField = value;
            }
        }
    }
}
