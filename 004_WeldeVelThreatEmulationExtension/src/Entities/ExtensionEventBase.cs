#region References

using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response;
using System.Runtime.Serialization;

#endregion

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.Entities
{
    /// <summary>
    /// Shared members of extension events; since the data member names are the property names,
    /// renaming a property changes the JSON key the extension exchanges.
    /// </summary>
    [DataContract]
    internal class ExtensionEventBase
    {
        #region Data Members

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string protocol_version { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string browser { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string log_date { get; set; }

        /// <summary>
        /// Left out of the JSON when null, like every member here.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Tex tex { get; set; }

        #endregion
    }
}
