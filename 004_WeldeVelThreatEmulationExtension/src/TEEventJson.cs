#region References

using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response;
using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Stand-alone file event that does not derive from ExtensionEventBase; it redeclares
    /// protocol_version, browser and log_date, and carries Te instead of Tex.
    /// </summary>
    [DataContract]
    internal class TEEventJson
    {
        #region Data Members

        /// <summary>
        /// Must stay spelled the same as the base-class member so both event shapes share the key.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string protocol_version { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string browser { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_name { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_size { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_type { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_sha1 { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_url { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string cleaned_file_name { get; set; }

        /// <summary>
        /// Base64 file content; it is omitted when null, so leaving it unset keeps the message
        /// small.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_b64 { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string log_date { get; set; }

        /// <summary>
        /// A string rather than a bool, so an unset flag is omitted instead of being sent as false.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string is_orig_file_downloaded { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string te_cookie { get; set; }

        /// <summary>
        /// Nested object of type Te, left out of the JSON when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Te te { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string userAgent { get; set; }

        #endregion
    }
}
