/*
 * Maps the XML policy sections for emulation environments, file-type lists and theft prevention
 * onto nested classes that XmlSerializer fills and writes. Every class here derives from Setting
 * and binds each child element in the same policy v1 namespace, so an element in any other
 * namespace does not bind. Nesting gives the XML path: EmulationEnvironment holds an
 * EnvironmentList of Image strings, and TheftPrevention holds protected_domains, then DomainsList,
 * then repeated Domain entries. Value-type settings are nullable, so an element left out of the
 * XML stays null after deserialization instead of becoming false or 0.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    #region EnvironmentList

#pragma warning disable 1591
    /// <summary>
    /// XmlRoot takes effect only when this class is serialized as the root object; nested under
    /// EmulationEnvironment, the element name comes from that property's XmlElement, which here is
    /// also EnvironmentList.
    /// </summary>
    [XmlRoot(ElementName = "EnvironmentList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class EnvironmentList : Setting
    {

        /// <summary>
        /// Stays null until the serializer or a caller assigns a list.
        /// </summary>
        private List<string> _Image;

        /// <summary>
        /// XmlElement on a list means each repeated Image child becomes one entry, with no wrapping
        /// element; three Image children give a list of three strings in document order.
        /// </summary>
        [XmlElement(ElementName = "Image", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<string> Image
        {
            get
            {
                return this._Image;
            }
            set
            {
                this._Image = value; ;
            }
        }
    }
    #endregion
#pragma warning restore 1591

    #region EmulationEnvironment

#pragma warning disable 1591
    /// <summary>
    /// Holds the emulation connection and size settings, plus an optional nested EnvironmentList,
    /// all as independent values with no cross-checks between them.
    /// </summary>
    [XmlRoot(ElementName = "EmulationEnvironment", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class EmulationEnvironment : Setting
    {

        /// <summary>
        /// Nullable so a policy that omits workingWithCloud leaves null, which readers can tell
        /// apart from an explicit false.
        /// </summary>
        private bool? _WorkingWithCloud;

        /// <summary>
        /// Kept as raw text; no address format is parsed or checked here.
        /// </summary>
        private string _LocalServerIP;

        private string _CloudServerAddress;

        /// <summary>
        /// Set independently of WorkingWithCloud; the class does not reject any combination of the
        /// two flags.
        /// </summary>
        private bool? _FallbackToCloud;

        /// <summary>
        /// These three sizes accept any int with no range check; XML text outside the int range
        /// makes deserialization throw rather than clamp.
        /// </summary>
        private int? _Default_max_upload_size;
        private int? _Max_file_size_file_monitor;
        private int? _Max_file_size_browser_extension;
        private bool? _UseDefaultEnvironments;
        private EnvironmentList _EnvironmentList;

        private string _TrustedPublicKeys;


        [XmlElement(ElementName = "workingWithCloud", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public bool? WorkingWithCloud
        {
            get
            {
                return this._WorkingWithCloud;
            }
            set
            {
                this._WorkingWithCloud = value;
            }
        }

        [XmlElement(ElementName = "localServerIP", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string LocalServerIP
        {
            get
            {
                return this._LocalServerIP;
            }
            set
            {
                this._LocalServerIP = value;
            }
        }

        [XmlElement(ElementName = "cloudServerAddress", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string CloudServerAddress
        {
            get
            {
                return this._CloudServerAddress;
            }
            set
            {
                this._CloudServerAddress = value;
            }
        }

        [XmlElement(ElementName = "fallbackToCloud", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public bool? FallbackToCloud
        {
            get
            {
                return this._FallbackToCloud;
            }
            set
            {
                this._FallbackToCloud = value;
            }
        }

        /// <summary>
        /// The XML element names keep the underscores of the property names, so they must match
        /// exactly, case included.
        /// </summary>
        [XmlElement(ElementName = "default_max_upload_size", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public int? Default_max_upload_size
        {
            get
            {
                return this._Default_max_upload_size;
            }
            set
            {
                this._Default_max_upload_size = value;
            }
        }
        [XmlElement(ElementName = "max_file_size_file_monitor", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public int? Max_file_size_file_monitor
        {
            get { return this._Max_file_size_file_monitor; }
            set { this._Max_file_size_file_monitor = value; }
        }
        [XmlElement(ElementName = "max_file_size_browser_extension", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public int? Max_file_size_browser_extension
        {
            get { return this._Max_file_size_browser_extension; }
            set { this._Max_file_size_browser_extension = value; }
        }

        /// <summary>
        /// The only property in this class tagged BrowserExtensionPolicy, and its Key differs from
        /// its XML element name, so a lookup by one name will not find the other.
        /// </summary>
        [XmlElement(ElementName = "useDefaultEnvironments", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "te_use_recommanded_environment")]

        public bool? UseDefaultEnvironments
        {
            get
            {
                return this._UseDefaultEnvironments;
            }
            set
            {
                this._UseDefaultEnvironments = value;
            }
        }

        /// <summary>
        /// Null when the policy has no EnvironmentList element, so callers must check it before
        /// reading Image.
        /// </summary>
        [XmlElement(ElementName = "EnvironmentList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public EnvironmentList EnvironmentList
        {
            get
            {
                return this._EnvironmentList;
            }
            set
            {
                this._EnvironmentList = value;
            }
        }

        /// <summary>
        /// Held as one opaque string; this class neither splits it into keys nor checks it.
        /// </summary>
        [XmlElement(ElementName = "trustedPublicKeys", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string TrustedPublicKeys
        {
            get
            {
                return this._TrustedPublicKeys;
            }
            set
            {
                this._TrustedPublicKeys = value;
            }
        }
    }
    #endregion
#pragma warning restore 1591

    #region AllowedFileTypesList
#pragma warning disable 1591
    /// <summary>
    /// No other class in this file holds it as a property, so here it deserializes only as its own
    /// AllowedFileTypesList root element.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "AllowedFileTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class AllowedFileTypesList : Setting
    {

        private List<string> _AllowedItem;

        /// <summary>
        /// Each repeated AllowedItem element adds one string, and duplicates are kept as they
        /// appear.
        /// </summary>
        [XmlElement(ElementName = "AllowedItem", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<string> AllowedItem
        {
            get
            {
                return this._AllowedItem;
            }
            set
            {
                this._AllowedItem = value; ;
            }
        }
    }
    #endregion
#pragma warning restore 1591

    #region BlockedFileTypesList
#pragma warning disable 1591
    /// <summary>
    /// Mirrors AllowedFileTypesList; nothing here stops the same string from appearing in both
    /// lists.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "BlockedFileTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BlockedFileTypesList : Setting
    {

        private List<string> _BlockedItem;

        /// <summary>
        /// Each repeated BlockedItem element becomes one list entry, in document order.
        /// </summary>
        [XmlElement(ElementName = "BlockedItem", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<string> BlockedItem
        {
            get
            {
                return this._BlockedItem;
            }
            set
            {
                this._BlockedItem = value; ;
            }
        }
    }
    #endregion
#pragma warning restore 1591

    #region TheftPrevention

#pragma warning disable 1591
    /// <summary>
    /// Eight of its properties carry BrowserExtensionPolicy with a Key equal to their XML element
    /// name; protected_domains is the only one without that tag.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "TheftPrevention", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class TheftPrevention : Setting
    {

        private bool? _Identity_protection_enabled;

        /// <summary>
        /// The mode settings are raw nullable integers with no enum mapping or range check, so any
        /// int in the XML is accepted unchanged.
        /// </summary>
        private int? _Phishing_detection_mode;

        private int? _Password_reuse_mode;

        private int? _Theft_logs_mode;

        private bool? _Permit_continue_anyway;

        private bool? _Permit_cancel_scan;

        private bool? _Show_threat_prevention;

        private bool? _Show_identity_protection;

        /// <summary>
        /// The field type and the property share the name Protected_domains.
        /// </summary>
        private Protected_domains _Protected_domains;

        [XmlElement(ElementName = "identity_protection_enabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "identity_protection_enabled")]
        public bool? Identity_protection_enabled
        {
            get
            {
                return this._Identity_protection_enabled;
            }
            set
            {
                this._Identity_protection_enabled = value;
            }
        }

        [XmlElement(ElementName = "phishing_detection_mode", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "phishing_detection_mode")]
        public int? Phishing_detection_mode
        {
            get
            {
                return this._Phishing_detection_mode;
            }
            set
            {

                this._Phishing_detection_mode = value;
            }
        }

        [XmlElement(ElementName = "password_reuse_mode", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "password_reuse_mode")]
        public int? Password_reuse_mode
        {
            get
            {
                return this._Password_reuse_mode;
            }
            set
            {
                this._Password_reuse_mode = value;
            }
        }

        [XmlElement(ElementName = "theft_logs_mode", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "theft_logs_mode")]
        public int? Theft_logs_mode
        {
            get
            {
                return this._Theft_logs_mode;
            }
            set
            {
                this._Theft_logs_mode = value;
            }
        }

        [XmlElement(ElementName = "permit_continue_anyway", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "permit_continue_anyway")]
        public bool? Permit_continue_anyway
        {
            get
            {
                return this._Permit_continue_anyway;
            }
            set
            {
                this._Permit_continue_anyway = value;
            }
        }

        [XmlElement(ElementName = "permit_cancel_scan", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "permit_cancel_scan")]
        public bool? Permit_cancel_scan
        {
            get
            {
                return this._Permit_cancel_scan;
            }
            set
            {
                this._Permit_cancel_scan = value;
            }
        }

        [XmlElement(ElementName = "show_threat_prevention", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "show_threat_prevention")]
        public bool? Show_threat_prevention
        {
            get
            {
                return this._Show_threat_prevention;
            }
            set
            {
                this._Show_threat_prevention = value;
            }
        }

        [XmlElement(ElementName = "show_identity_protection", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "show_identity_protection")]
        public bool? Show_identity_protection
        {
            get
            {
                return this._Show_identity_protection;
            }
            set
            {
                this._Show_identity_protection = value;
            }
        }

        /// <summary>
        /// When nested, the element must be lowercase protected_domains; the capitalised name in
        /// the class's XmlRoot applies only when Protected_domains is the root object.
        /// </summary>
        [XmlElement(ElementName = "protected_domains", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Protected_domains Protected_domains
        {
            get
            {
                return this._Protected_domains;
            }
            set
            {
                this._Protected_domains = value;
            }
        }
    }

    /// <summary>
    /// A wrapper whose only content is DomainsList, so a domain entry sits at TheftPrevention, then
    /// protected_domains, then DomainsList, then Domain.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "Protected_domains", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Protected_domains : Setting
    {

        private DomainsList _DomainsList;

        [XmlElement(ElementName = "DomainsList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public DomainsList DomainsList
        {
            get
            {
                return this._DomainsList;
            }
            set
            {
                this._DomainsList = value;
            }
        }
    }

    /// <summary>
    /// Holds the repeated Domain entries under a single DomainsList element.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "DomainsList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class DomainsList : Setting
    {

        private List<Domain> _Domain;

        /// <summary>
        /// The XML name is Domain, singular; the property name Domains never appears in the XML.
        /// </summary>
        [XmlElement(ElementName = "Domain", Namespace = "http://schema.weldevel.com/policy/v1/")]

        public List<Domain> Domains
        {
            get
            {
                return this._Domain;
            }
            set
            {
                this._Domain = value;
            }
        }
    }

    /// <summary>
    /// One protected-domain entry made of two plain strings; duplicate entries are kept as separate
    /// list items.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "Domain", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Domain : Setting
    {

        private string _Type;

        private string _DomainDetails;

        /// <summary>
        /// Accepted as any text, with no validation against a fixed set of values.
        /// </summary>
        [XmlElement(ElementName = "type", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string Type
        {
            get
            {
                return this._Type;
            }
            set
            {
                this._Type = value;
            }
        }

        [XmlElement(ElementName = "domainDetails", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string DomainDetails
        {
            get
            {
                return this._DomainDetails;
            }
            set
            {
                this._DomainDetails = value;
            }
        }
    }
    #endregion
#pragma warning restore 1591
}
