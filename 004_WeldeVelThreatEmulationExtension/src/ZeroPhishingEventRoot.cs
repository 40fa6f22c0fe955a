#region References

using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Wrapper placing the phishing event under the top-level "Logjson" key.
    /// </summary>
    [DataContract]
    internal class ZeroPhishingEventRoot
    {
        #region Data Members

        /// <summary>
        /// When null, the root serializes as an empty object.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public ZeroPhishingEvent Logjson { get; set; }

        #endregion
    }
}
