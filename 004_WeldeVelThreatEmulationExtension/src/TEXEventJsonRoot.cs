#region References

using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Wrapper placing the file event under the top-level "TEXjson" key.
    /// </summary>
    [DataContract]
    internal class TEXEventJsonRoot
    {
        #region Data Members

        /// <summary>
        /// When null, the root serializes as an empty object.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public TexEventJson TEXjson { get; set; }

        #endregion
    }
}
