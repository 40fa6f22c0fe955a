namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration {
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// Carries one attribute of the shutdownPermission element nested under userControls. The
    /// XmlRoot name takes effect only when this class is serialized on its own; inside UserControls
    /// the XmlElement on the ShutdownPermission property decides the element name, and the two
    /// agree here.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="shutdownPermission", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class ShutdownPermission {
        
        private string networkProtectionField;

        /// <summary>
        /// The attribute text is stored exactly as written: a missing attribute leaves null while
        /// networkProtection="" gives an empty string, so callers can tell "not set" from "set to
        /// nothing".
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="networkProtection")]
        public string NetworkProtection {
            get {
                return this.networkProtectionField;
            }
            set {
                this.networkProtectionField = value;
            }
        }
    }
    
    /// <summary>
    /// Combines one nested element with three attribute flags. A document without the
    /// shutdownPermission child leaves ShutdownPermission null, so code reading
    /// ShutdownPermission.NetworkProtection has to check that level first.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="userControls", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class UserControls {
        
        private ShutdownPermission shutdownPermissionField;
        
        private string showTrayField;
        
        private string lockTrayField;
        
        private string showLogViewerField;

        /// <summary>
        /// The property holds a single object rather than a list, so the section is modelled as
        /// appearing at most once under userControls.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="shutdownPermission", Namespace="http://schema.weldevel.com/policy/v1/")]
        public ShutdownPermission ShutdownPermission {
            get {
                return this.shutdownPermissionField;
            }
            set {
                this.shutdownPermissionField = value;
            }
        }
        
        /// <summary>
        /// The display flags stay strings, so values such as "true", "1" or "yes" all arrive
        /// unchanged; nothing here checks or converts them.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="showTray")]
        public string ShowTray {
            get {
                return this.showTrayField;
            }
            set {
                this.showTrayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="lockTray")]
        public string LockTray {
            get {
                return this.lockTrayField;
            }
            set {
                this.lockTrayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="showLogViewer")]
        public string ShowLogViewer {
            get {
                return this.showLogViewerField;
            }
            set {
                this.showLogViewerField = value;
            }
        }
    }
    
    /// <summary>
    /// Holds the log upload and retention settings entirely as attributes of one logs element, each
    /// kept as unparsed text.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="logs", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class Logs {
        
        private string uploadField;
        
        /// <summary>
        /// Intervals, counts and ages are not converted to numbers during deserialization; a value
        /// such as "abc" reads without error and is only caught, if at all, where some caller
        /// parses it.
        /// </summary>
        private string uploadIntervalField;
        
        private string minEventsField;
        
        private string startupGracePeriodField;
        
        private string maxEventsField;
        
        private string maxEventAgeField;
        
        private string dropEventAgeField;
        
        private string reportInterval3DField;
        
        private string pushOpsServerUpdateIntervalSecField;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="upload")]
        public string Upload {
            get {
                return this.uploadField;
            }
            set {
                this.uploadField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="uploadInterval")]
        public string UploadInterval {
            get {
                return this.uploadIntervalField;
            }
            set {
                this.uploadIntervalField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="minEvents")]
        public string MinEvents {
            get {
                return this.minEventsField;
            }
            set {
                this.minEventsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="startupGracePeriod")]
        public string StartupGracePeriod {
            get {
                return this.startupGracePeriodField;
            }
            set {
                this.startupGracePeriodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="maxEvents")]
        public string MaxEvents {
            get {
                return this.maxEventsField;
            }
            set {
                this.maxEventsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="maxEventAge")]
        public string MaxEventAge {
            get {
                return this.maxEventAgeField;
            }
            set {
                this.maxEventAgeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="dropEventAge")]
        public string DropEventAge {
            get {
                return this.dropEventAgeField;
            }
            set {
                this.dropEventAgeField = value;
            }
        }
        
        /// <summary>
        /// XML names are case-sensitive: this attribute and PushOpsServerUpdateIntervalSec start
        /// with a capital letter, unlike the other attributes of logs, so a document that writes
        /// reportInterval3D leaves this property null.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="ReportInterval3D")]
        public string ReportInterval3D {
            get {
                return this.reportInterval3DField;
            }
            set {
                this.reportInterval3DField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="PushOpsServerUpdateIntervalSec")]
        public string PushOpsServerUpdateIntervalSec {
            get {
                return this.pushOpsServerUpdateIntervalSecField;
            }
            set {
                this.pushOpsServerUpdateIntervalSecField = value;
            }
        }
    }
    
    /// <summary>
    /// Holds the two attributes of the uninstall element under installation as plain text, with no
    /// transformation on read or write.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="uninstall", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class Uninstall {
        
        private string passwordField;
        
        private string passwordKeyField;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="password")]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="passwordKey")]
        public string PasswordKey {
            get {
                return this.passwordKeyField;
            }
            set {
                this.passwordKeyField = value;
            }
        }
    }
    
    /// <summary>
    /// Uses the same password attribute name as Uninstall but binds from the separate
    /// legacyUninstall element, so the two password values are stored independently and one never
    /// overwrites the other.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="legacyUninstall", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class LegacyUninstall {
        
        private string passwordField;
        
        private string fdePasswordField;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="password")]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="fdePassword")]
        public string FdePassword {
            get {
                return this.fdePasswordField;
            }
            set {
                this.fdePasswordField = value;
            }
        }
    }
    
    /// <summary>
    /// Wraps one attribute whose text is not converted to bool despite its flag-like name; how
    /// "true", "1" or other spellings are compared is left to readers.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="tokenAuthentication", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class TokenAuthentication {
        
        private string isTokenAuthenticationEnabledField;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="isTokenAuthenticationEnabled")]
        public string IsTokenAuthenticationEnabled {
            get {
                return this.isTokenAuthenticationEnabledField;
            }
            set {
                this.isTokenAuthenticationEnabledField = value;
            }
        }
    }
    
    /// <summary>
    /// Patch settings kept as two text attributes; the enable flag and the check interval are
    /// neither parsed nor related to each other here.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="patchInstallation", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class PatchInstallation {
        
        private string enablePatchInstallationField;
        
        private string checkNewPatchIntervalField;

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="enablePatchInstallation")]
        public string EnablePatchInstallation {
            get {
                return this.enablePatchInstallationField;
            }
            set {
                this.enablePatchInstallationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="checkNewPatchInterval")]
        public string CheckNewPatchInterval {
            get {
                return this.checkNewPatchIntervalField;
            }
            set {
                this.checkNewPatchIntervalField = value;
            }
        }
    }
    
    /// <summary>
    /// Groups four optional child sections with three attribute settings. Each child section is its
    /// own element under installation in the policy namespace, and any that is missing leaves its
    /// property null, so a path such as Installation.Uninstall.Password needs a null check at both
    /// the Installation and the Uninstall level.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="installation", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class Installation {
        
        private Uninstall uninstallField;
        
        private LegacyUninstall legacyUninstallField;
        
        private TokenAuthentication tokenAuthenticationField;
        
        private PatchInstallation patchInstallationField;
        
        private string silentRestartField;
        
        private string forceInstallationTimeoutHoursField;
        
        private string remindUserPeriodMinutesField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="uninstall", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Uninstall Uninstall {
            get {
                return this.uninstallField;
            }
            set {
                this.uninstallField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="legacyUninstall", Namespace="http://schema.weldevel.com/policy/v1/")]
        public LegacyUninstall LegacyUninstall {
            get {
                return this.legacyUninstallField;
            }
            set {
                this.legacyUninstallField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="tokenAuthentication", Namespace="http://schema.weldevel.com/policy/v1/")]
        public TokenAuthentication TokenAuthentication {
            get {
                return this.tokenAuthenticationField;
            }
            set {
                this.tokenAuthenticationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="patchInstallation", Namespace="http://schema.weldevel.com/policy/v1/")]
        public PatchInstallation PatchInstallation {
            get {
                return this.patchInstallationField;
            }
            set {
                this.patchInstallationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="silentRestart")]
        public string SilentRestart {
            get {
                return this.silentRestartField;
            }
            set {
                this.silentRestartField = value;
            }
        }
        
        /// <summary>
        /// Both time values are text and are neither range-checked nor converted here, so "0", "-5"
        /// and an empty string all pass through as written.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="forceInstallationTimeoutHours")]
        public string ForceInstallationTimeoutHours {
            get {
                return this.forceInstallationTimeoutHoursField;
            }
            set {
                this.forceInstallationTimeoutHoursField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="remindUserPeriodMinutes")]
        public string RemindUserPeriodMinutes {
            get {
                return this.remindUserPeriodMinutesField;
            }
            set {
                this.remindUserPeriodMinutesField = value;
            }
        }
    }
    
    /// <summary>
    /// Holds the only typed scalar setting in this file: because AllowTelemetry is a bool, the
    /// serializer itself converts the attribute text instead of leaving it to callers.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="telemetry", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class TelemetryControl {
        
        /// <summary>
        /// A missing AllowTelemetry attribute leaves the field at its default false, the same as
        /// AllowTelemetry="false"; a telemetry element that is missing entirely instead leaves
        /// CPSettings.Telemetry null.
        /// </summary>
        private bool allowTelemetryField;

        /// <summary>
        /// The attribute text must be a valid xs:boolean (true, false, 1 or 0); any other text,
        /// such as "yes", makes deserialization throw rather than yield a value. When writing, the
        /// value is always emitted as true or false, even when it was never set.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="AllowTelemetry")]
        public bool AllowTelemetry {
            get {
                return this.allowTelemetryField;
            }
            set {
                this.allowTelemetryField = value;
            }
        }
    }
    
    /// <summary>
    /// Root type to hand to XmlSerializer: the document element must be named CPSettings in the
    /// policy namespace, otherwise deserialization throws. Below the root, children are matched by
    /// name and namespace, and elements that match no property are skipped rather than causing an
    /// error.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="CPSettings", Namespace="http://schema.weldevel.com/policy/v1/")]
    public class CPSettings {
        
        /// <summary>
        /// Each section field stays null until the serializer meets its element; when writing, null
        /// sections are left out, so an object with only Logs assigned produces a CPSettings
        /// element with just a logs child.
        /// </summary>
        private UepmPolicyInfo uepmPolicyInfoField;
        
        private Policy_info policy_infoField;
        
        private UserControls userControlsField;
        
        private Logs logsField;
        
        private Installation installationField;
        
        private string policyFilesField;
        
        private string policyFiles2Field;
        
        private TelemetryControl telemetryField;
        
        private string versionField;
        
        private string xmlnsField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="UepmPolicyInfo", Namespace="http://schema.weldevel.com/policy/v1/")]
        public UepmPolicyInfo UepmPolicyInfo {
            get {
                return this.uepmPolicyInfoField;
            }
            set {
                this.uepmPolicyInfoField = value;
            }
        }
        
        /// <summary>
        /// policy_info and UepmPolicyInfo are separate elements with different names and separate
        /// properties; filling one does not fill the other.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="policy_info", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Policy_info Policy_info {
            get {
                return this.policy_infoField;
            }
            set {
                this.policy_infoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="userControls", Namespace="http://schema.weldevel.com/policy/v1/")]
        public UserControls UserControls {
            get {
                return this.userControlsField;
            }
            set {
                this.userControlsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="logs", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Logs Logs {
            get {
                return this.logsField;
            }
            set {
                this.logsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="installation", Namespace="http://schema.weldevel.com/policy/v1/")]
        public Installation Installation {
            get {
                return this.installationField;
            }
            set {
                this.installationField = value;
            }
        }
        
        /// <summary>
        /// policyFiles and policyFiles2 are text elements, not nested sections: the text content of
        /// each element becomes the string as written, and an absent element leaves null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName="policyFiles", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string PolicyFiles {
            get {
                return this.policyFilesField;
            }
            set {
                this.policyFilesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="policyFiles2", Namespace="http://schema.weldevel.com/policy/v1/")]
        public string PolicyFiles2 {
            get {
                return this.policyFiles2Field;
            }
            set {
                this.policyFiles2Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(ElementName="telemetry", Namespace="http://schema.weldevel.com/policy/v1/")]
        public TelemetryControl Telemetry {
            get {
                return this.telemetryField;
            }
            set {
                this.telemetryField = value;
            }
        }
        
        /// <summary>
        /// Version is read from an attribute on the root element and kept as text, so no version
        /// comparison or check happens during deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="version")]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="xmlns")]
        public string Xmlns {
            get {
                return this.xmlnsField;
            }
            set {
                this.xmlnsField = value;
            }
        }
    }
}
