/*
 * Maps an EFRPolicy XML document onto classes for XmlSerializer, covering process exclusions,
 * logging, threat-emulation enforcement actions and update settings. EFRPolicy is the root, and
 * each section is a child element in the policy namespace; unlike the CPSettings types, these
 * classes carry their values as child elements, with process entries the one place that uses
 * attributes. Optional booleans and integers are Nullable, so an absent element reads as null
 * rather than false or zero, while the three enforcement levels are non-nullable enums that fall
 * back to the enum's zero value when missing.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration {
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// logAll is a child element, not an attribute: when it is absent LogAll is null, and when
    /// present its text must be a valid xs:boolean or reading throws.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="log", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class Log {
        
        private System.Nullable<bool> logAllField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="logAll", Namespace="http://schema.weldevel.com/policy/v1/")]
        public System.Nullable<bool> LogAll {
            get {
                return this.logAllField;
            }
            set {
                this.logAllField = value;
            }
        }
    }
    
    /// <summary>
    /// Describes one excluded process through four optional attributes; each absent attribute
    /// leaves its property null, so an entry can carry any subset of them. Its XmlRoot name matches
    /// the Process element name used by ProcessList.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="Process", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class ProcessExclusionEntry {
        
        private string signerField;
        
        private string fileNameField;
        
        private string originalFileNameField;
        
        private string md5Field;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="signer")]
        public string Signer {
            get {
                return this.signerField;
            }
            set {
                this.signerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="fileName")]
        public string FileName {
            get {
                return this.fileNameField;
            }
            set {
                this.fileNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="originalFileName")]
        public string OriginalFileName {
            get {
                return this.originalFileNameField;
            }
            set {
                this.originalFileNameField = value;
            }
        }
        
        /// <summary>
        /// The md5 text is stored verbatim; its letter case and length are neither normalized nor
        /// checked here.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="md5")]
        public string Md5 {
            get {
                return this.md5Field;
            }
            set {
                this.md5Field = value;
            }
        }
    }
    
    /// <summary>
    /// Because the list property uses XmlElement rather than XmlArray, Process elements sit
    /// directly inside ProcessList with no extra wrapper and are read into the list in document
    /// order. For example, a ProcessList with a Process carrying only fileName="a.exe" followed by
    /// a Process carrying only signer yields two entries, the first with just FileName set and the
    /// second with just Signer set.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="ProcessList", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class ProcessList {
        
        private System.Collections.Generic.List<ProcessExclusionEntry> processField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="Process", Namespace="http://schema.weldevel.com/policy/v1/")]
        public System.Collections.Generic.List<ProcessExclusionEntry> Process {
            get {
                return this.processField;
            }
            set {
                this.processField = value;
            }
        }
    }
    
    /// <summary>
    /// Adds one nesting level, so an entry sits at EFRPolicy/ProcessExclusion/ProcessList/Process;
    /// a missing level leaves the matching property null and the levels below it unreachable.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="ProcessExclusion", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class ProcessExclusion {
        
        private ProcessList processListField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="ProcessList", Namespace="http://schema.weldevel.com/policy/v1/")]
        public ProcessList ProcessList {
            get {
                return this.processListField;
            }
            set {
                this.processListField = value;
            }
        }
    }
    
    /// <summary>
    /// Maps each of three severity levels to an enforcement action. The fields are non-nullable
    /// enums, so a missing Low, Medium or High element leaves the enum's zero value, which looks
    /// the same as that value written out explicitly.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="EnforcementActions", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class EnforcementActions {
        
        private WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum lowField;
        
        private WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum mediumField;
        
        private WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum highField;

        /// <summary>
        /// Each element's text must match one of the enum's serialized names exactly; any other
        /// text makes deserialization throw instead of falling back to a default.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="Low", Namespace="http://schema.weldevel.com/policy/v1/")]
        public WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum Low {
            get {
                return this.lowField;
            }
            set {
                this.lowField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="Medium", Namespace="http://schema.weldevel.com/policy/v1/")]
        public WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum Medium {
            get {
                return this.mediumField;
            }
            set {
                this.mediumField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="High", Namespace="http://schema.weldevel.com/policy/v1/")]
        public WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo.EnforcementActionEnum High {
            get {
                return this.highField;
            }
            set {
                this.highField = value;
            }
        }
    }
    
    /// <summary>
    /// Serves only as the wrapper for EnforcementActions, so reading
    /// ThreatEmulation.EnforcementActions.High needs a null check at both levels.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="ThreatEmulation", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class ThreatEmulation {
        
        private EnforcementActions enforcementActionsField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="EnforcementActions", Namespace="http://schema.weldevel.com/policy/v1/")]
        public EnforcementActions EnforcementActions {
            get {
                return this.enforcementActionsField;
            }
            set {
                this.enforcementActionsField = value;
            }
        }
    }
    
    /// <summary>
    /// Update settings carried as child elements. The Nullable fields separate an omitted setting
    /// from an explicit false or zero: a missing IntervalHours reads as null, while an
    /// IntervalHours element containing 0 reads as 0.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="Updatability", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class Updatability {
        
        private System.Nullable<bool> enabledField;
        
        /// <summary>
        /// IntervalHours text must be a valid xs:int; a non-numeric value, or one outside the Int32
        /// range such as 3000000000, makes deserialization throw.
        /// </summary>
        private System.Nullable<int> intervalHoursField;
        
        private string destinationField;
        
        private string publicKeyField;
        
        private System.Nullable<bool> ifFirstUpdateFailsflagField;
        
        private string efrUpdatesField;
        
        private string efrUpdatesIfFirstUpdateFailsField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="Enabled", Namespace="http://schema.weldevel.com/policy/v1/")]
        public System.Nullable<bool> Enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="IntervalHours", Namespace="http://schema.weldevel.com/policy/v1/")]
        public System.Nullable<int> IntervalHours {
            get {
                return this.intervalHoursField;
            }
            set {
                this.intervalHoursField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="Destination", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string Destination {
            get {
                return this.destinationField;
            }
            set {
                this.destinationField = value;
            }
        }
        
        /// <summary>
        /// PublicKey keeps the element's text as written, with no decoding or validation during
        /// deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="PublicKey", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string PublicKey {
            get {
                return this.publicKeyField;
            }
            set {
                this.publicKeyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="IfFirstUpdateFailsflag", Namespace="http://schema.weldevel.com/policy/v1/")]
        public System.Nullable<bool> IfFirstUpdateFailsflag {
            get {
                return this.ifFirstUpdateFailsflagField;
            }
            set {
                this.ifFirstUpdateFailsflagField = value;
            }
        }
        
        /// <summary>
        /// EfrUpdates and EfrUpdatesIfFirstUpdateFails are independent text elements; nothing in
        /// this class ties either of them to the IfFirstUpdateFailsflag boolean.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="EfrUpdates", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string EfrUpdates {
            get {
                return this.efrUpdatesField;
            }
            set {
                this.efrUpdatesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="EfrUpdatesIfFirstUpdateFails", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string EfrUpdatesIfFirstUpdateFails {
            get {
                return this.efrUpdatesIfFirstUpdateFailsField;
            }
            set {
                this.efrUpdatesIfFirstUpdateFailsField = value;
            }
        }
    }
    
    /// <summary>
    /// Root type for XmlSerializer: the document element must be EFRPolicy in the policy namespace
    /// or deserialization throws. Every section is optional and stays null when absent, and
    /// sections are matched by exact, case-sensitive names, so the lowercase log element binds
    /// while a Log element would be skipped.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="EFRPolicy", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class EFRPolicy {
        
        /// <summary>
        /// The same UepmPolicyInfo type is used by CPSettings, so both policy kinds bind that
        /// element into the same shape.
        /// </summary>
        private UepmPolicyInfo uepmPolicyInfoField;
        
        private ProcessExclusion processExclusionField;
        
        private Log logField;
        
        private ThreatEmulation threatEmulationField;
        
        private Updatability updatabilityField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="UepmPolicyInfo", Namespace="http://schema.weldevel.com/policy/v1/")]
        public UepmPolicyInfo UepmPolicyInfo {
            get {
                return this.uepmPolicyInfoField;
            }
            set {
                this.uepmPolicyInfoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="ProcessExclusion", Namespace="http://schema.weldevel.com/policy/v1/")]
        public ProcessExclusion ProcessExclusion {
            get {
                return this.processExclusionField;
            }
            set {
                this.processExclusionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="log", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Log Log {
            get {
                return this.logField;
            }
            set {
                this.logField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="ThreatEmulation", Namespace="http://schema.weldevel.com/policy/v1/")]
        public ThreatEmulation ThreatEmulation {
            get {
                return this.threatEmulationField;
            }
            set {
                this.threatEmulationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="Updatability", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Updatability Updatability {
            get {
                return this.updatabilityField;
            }
            set {
                this.updatabilityField = value;
            }
        }
    }
}
