#region References

using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Wrapper whose single member becomes the top-level "Pingjson" key.
    /// </summary>
    [DataContract]
    internal class PingJsonRoot
    {
        #region Data Members

        /// <summary>
        /// A null ping produces an empty JSON object.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public PingJson Pingjson { get; set; }

        #endregion
    }
}
