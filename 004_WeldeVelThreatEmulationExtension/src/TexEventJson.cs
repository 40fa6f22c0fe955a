#region References

using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Downloaded-file event that adds file details to the members of ExtensionEventBase.
    /// </summary>
    [DataContract]
    internal class TexEventJson : ExtensionEventBase
    {
        #region Data Members

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_name { get; set; }

        /// <summary>
        /// The size is carried as a string, so numeric formatting is the caller's job.
        /// </summary>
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
        /// File content as a base64 string; this can make the JSON large.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string file_b64 { get; set; }

        /// <summary>
        /// Sits beside browser from the base class, and both are omitted when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string userAgent { get; set; }

        #endregion
    }
}
