#region References

using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Phishing detection event; inherits protocol_version, browser, log_date and tex from
    /// ExtensionEventBase.
    /// </summary>
    [DataContract]
    internal class ZeroPhishingEvent : ExtensionEventBase
    {
        #region Data Members

        /// <summary>
        /// Key casing is mixed across members (log_id, Client_Name, Full_URL), and each property
        /// name is the JSON key exactly as written, so none can be normalized without changing the
        /// exchanged format.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string product { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string log_id { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string product_family { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string type { get; set; }

        /// <summary>
        /// Capitalized keys such as this one must keep their exact casing.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Client_Name { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string url { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Referrer { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Full_URL { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Domain_Name { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Base_Domain { get; set; }

        /// <summary>
        /// Carried as a string, so no address validation or parsing happens during serialization.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Domain_IP { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Country { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Organization { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Form_URL { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Frame_URL { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Site_Title { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string description { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Alleged_Domain { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string user { get; set; }

        /// <summary>
        /// Scan_Time and Time_of_Event are plain strings, so their format is whatever the sender
        /// supplies.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Scan_Time { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string verdict { get; set; }

        /// <summary>
        /// A string rather than a bool, so an absent value is omitted instead of being written as
        /// false.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Monitor_Only { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Incident_ID { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Time_of_Event { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Action { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string user_response { get; set; }

        /// <summary>
        /// The underscores and casing here form the key verbatim.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserCheck_message_to_user { get; set; }

        /// <summary>
        /// Also present on TexEventJson; it is declared separately in each type, not in the base
        /// class.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_name { get; set; }

        #endregion
    }
}
