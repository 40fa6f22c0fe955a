#region References

using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Health-check message from a browser extension.
    /// </summary>
    [DataContract]
    internal class PingJson
    {
        #region Data Members

        /// <summary>
        /// These member names are the JSON keys, so their casing must match what the extension
        /// sends.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string browser { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string userAgent { get; set; }

        /// <summary>
        /// Omitted entirely when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string pingMessage { get; set; }

        #endregion
    }
}
