/*
 * Holds the browser extension section of a policy document as read and written by XmlSerializer.
 * Every scalar setting is either nullable or a string, so an element missing from the XML leaves
 * its property null, and a caller can tell an unset option from an explicit false or zero. Twelve
 * scalar properties also carry a BrowserExtensionPolicy key equal to their element name. The first
 * four scalars and the six nested settings carry no key. Nested settings are separate Setting
 * subclasses, and each one reads its own subtree with its own mappings.
 */
using System;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "BrowserExtension", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BrowserExtension : Setting
    {

        /// <summary>
        /// Backing fields start as null. XmlSerializer assigns a field only through its property
        /// setter, and only when the matching element is present in the XML.
        /// </summary>
        private Nullable<bool> browserExtensionsEnabledField;

        private string browserExtensionsAdditionalDataField;

        private string chromeExtensionIdField;

        private string inlineTexCertificateField;

        /// <summary>
        /// This is the only integer-valued scalar. Text that isn't a valid integer makes
        /// deserialization throw an exception instead of leaving the value null.
        /// </summary>
        private Nullable<int> override_user_settings_minutesField;

        private Nullable<bool> block_encryptedField;

        private Nullable<bool> fail_closeField;

        private Nullable<bool> file_protection_enabledField;

        private Nullable<bool> browsing_protection_enabledField;

        private Nullable<bool> save_original_file_on_serverField;

        private Nullable<bool> options_disabledField;

        private Nullable<bool> manual_scan_disabledField;

        private Nullable<bool> show_notificationsField;

        private Nullable<bool> append_http_headerField;

        private Nullable<bool> logs_enabledField;

        private Nullable<bool> show_notifications_on_background_teField;

        /// <summary>
        /// The nested setting fields hold references to separately deserialized objects. Each stays
        /// null when its element is absent, which is different from an element that is present but
        /// has no children.
        /// </summary>
        private AllowedFileTypesList allowedFileTypesListField;

        private BlockedFileTypesList blockedFileTypesListField;

        private TheftPrevention theftPreventionField;

        private ExtractionElementsList extractionElementsListField;

        private ActionsForTypesList actionsForTypesListField;
        
        private ActionPerFileTypeList actionPerFileTypeListField;

        /// <summary>
        /// Top-level switch for the section. Unlike the snake_case settings further down, it has no
        /// BrowserExtensionPolicy key, so only its XML element name ties it to the document.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "BrowserExtensionsEnabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> BrowserExtensionsEnabled
        {
            get
            {
                return this.browserExtensionsEnabledField;
            }
            set
            {
                this.browserExtensionsEnabledField = value;
            }
        }

        /// <summary>
        /// Free text that is carried as is. No format is parsed or checked on the way in or out.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "BrowserExtensionsAdditionalData", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string BrowserExtensionsAdditionalData
        {
            get
            {
                return this.browserExtensionsAdditionalDataField;
            }
            set
            {
                this.browserExtensionsAdditionalDataField = value;
            }
        }

        /// <summary>
        /// The identifier is kept as a raw string exactly as it appears in the element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ChromeExtensionId", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string ChromeExtensionId
        {
            get
            {
                return this.chromeExtensionIdField;
            }
            set
            {
                this.chromeExtensionIdField = value;
            }
        }

        /// <summary>
        /// Certificate content is stored as the element's text. No decoding or validation happens
        /// in this class.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "InlineTexCertificate", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string InlineTexCertificate
        {
            get
            {
                return this.inlineTexCertificateField;
            }
            set
            {
                this.inlineTexCertificateField = value;
            }
        }

        /// <summary>
        /// The XML element name and the policy key are two separate strings that happen to hold the
        /// same value here. The C# property name can change without affecting either, because both
        /// attributes spell the name out.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "override_user_settings_minutes", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "override_user_settings_minutes")]
        public Nullable<int> Override_user_settings_minutes
        {
            get
            {
                return this.override_user_settings_minutesField;
            }
            set
            {
                this.override_user_settings_minutesField = value;
            }
        }

        /// <summary>
        /// Nullable bool settings accept only the XML Schema boolean forms true, false, 1 and 0,
        /// and matching is case-sensitive. Text such as True or yes makes deserialization throw an
        /// exception.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "block_encrypted", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "block_encrypted")]
        public Nullable<bool> Block_encrypted
        {
            get
            {
                return this.block_encryptedField;
            }
            set
            {
                this.block_encryptedField = value;
            }
        }

        /// <summary>
        /// Null means the policy did not mention this option. Code reading it has to choose its own
        /// default for that case, since the class supplies none.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "fail_close", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "fail_close")]
        public Nullable<bool> Fail_close
        {
            get
            {
                return this.fail_closeField;
            }
            set
            {
                this.fail_closeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "file_protection_enabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "file_protection_enabled")]
        public Nullable<bool> File_protection_enabled
        {
            get
            {
                return this.file_protection_enabledField;
            }
            set
            {
                this.file_protection_enabledField = value;
            }
        }

        /// <summary>
        /// The order of attributes on a member has no effect. On several properties from here on,
        /// the policy key is listed before the XML mapping.
        /// </summary>
        [BrowserExtensionPolicy(Key = "browsing_protection_enabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "browsing_protection_enabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Browsing_protection_enabled
        {
            get
            {
                return this.browsing_protection_enabledField;
            }
            set
            {
                this.browsing_protection_enabledField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "save_original_file_on_server", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "save_original_file_on_server")]
        public Nullable<bool> Save_original_file_on_server
        {
            get
            {
                return this.save_original_file_on_serverField;
            }
            set
            {
                this.save_original_file_on_serverField = value;
            }
        }

        /// <summary>
        /// When adding a setting, both strings must be set. The XmlElement name drives XML binding,
        /// and the BrowserExtensionPolicy key is the value that attribute exposes.
        /// </summary>
        [BrowserExtensionPolicy(Key = "options_disabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "options_disabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Options_disabled
        {
            get
            {
                return this.options_disabledField;
            }
            set
            {
                this.options_disabledField = value;
            }
        }

        [BrowserExtensionPolicy(Key = "manual_scan_disabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "manual_scan_disabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Manual_scan_disabled
        {
            get
            {
                return this.manual_scan_disabledField;
            }
            set
            {
                this.manual_scan_disabledField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "show_notifications", Namespace = "http://schema.weldevel.com/policy/v1/")]
        [BrowserExtensionPolicy(Key = "show_notifications")]
        public Nullable<bool> Show_notifications
        {
            get
            {
                return this.show_notificationsField;
            }
            set
            {
                this.show_notificationsField = value;
            }
        }

        [BrowserExtensionPolicy(Key = "append_http_header")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "append_http_header", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Append_http_header
        {
            get
            {
                return this.append_http_headerField;
            }
            set
            {
                this.append_http_headerField = value;
            }
        }

        [BrowserExtensionPolicy(Key = "logs_enabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "logs_enabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Logs_enabled
        {
            get
            {
                return this.logs_enabledField;
            }
            set
            {
                this.logs_enabledField = value;
            }
        }

        /// <summary>
        /// The element name and the key both end in _te exactly as written. XmlSerializer matches
        /// element names case-sensitively, so the XML must use this exact spelling.
        /// </summary>
        [BrowserExtensionPolicy(Key = "show_notifications_on_background_te")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "show_notifications_on_background_te", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Show_notifications_on_background_te
        {
            get
            {
                return this.show_notifications_on_background_teField;
            }
            set
            {
                this.show_notifications_on_background_teField = value;
            }
        }

        /// <summary>
        /// Nested settings start here. Each property refers to its own Setting subclass, and that
        /// class's mappings read its child elements.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "AllowedFileTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public AllowedFileTypesList AllowedFileTypesList
        {
            get
            {
                return this.allowedFileTypesListField;
            }
            set
            {
                this.allowedFileTypesListField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "BlockedFileTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public BlockedFileTypesList BlockedFileTypesList
        {
            get
            {
                return this.blockedFileTypesListField;
            }
            set
            {
                this.blockedFileTypesListField = value;
            }
        }

        /// <summary>
        /// A single nested setting object rather than a list. It is null when the policy has no
        /// TheftPrevention element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "TheftPrevention", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public TheftPrevention TheftPrevention
        {
            get
            {
                return this.theftPreventionField;
            }
            set
            {
                this.theftPreventionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ExtractionElementsList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public ExtractionElementsList ExtractionElementsList
        {
            get
            {
                return this.extractionElementsListField;
            }
            set
            {
                this.extractionElementsListField = value;
            }
        }

        /// <summary>
        /// ActionsForTypesList and ActionPerFileTypeList share one shape, a list of Type entries.
        /// Only the element name each property binds to tells them apart, so swapping these names
        /// would swap their contents.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ActionsForTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public ActionsForTypesList ActionsForTypesList
        {
            get
            {
                return this.actionsForTypesListField;
            }
            set
            {
                this.actionsForTypesListField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ActionPerFileTypeList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public ActionPerFileTypeList ActionPerFileTypeList
        {
            get
            {
                return this.actionPerFileTypeListField;
            }
            set
            {
                this.actionPerFileTypeListField = value;
            }
        }
    }
}
