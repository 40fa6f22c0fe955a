#region References

using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Wrapper placing the event under the top-level "TEjson" key.
    /// </summary>
    [DataContract]
    internal class TEEventJsonRoot
    {
        #region Data Members

        /// <summary>
        /// When null, the root serializes as an empty object.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public TEEventJson TEjson { get; set; }

        #endregion
    }
}
