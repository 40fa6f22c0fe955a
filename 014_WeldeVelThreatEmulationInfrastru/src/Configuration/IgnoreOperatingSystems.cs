/*
 * Lists operating system versions read from repeated osVersion elements. These elements have no
 * XML namespace, unlike the policy Setting classes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{ 
    [XmlRoot(ElementName = "ignoreOperatingSystems")]
    public class IgnoreOperatingSystems
    {

        [XmlElement(ElementName = "osVersion")]
        public List<OsVersion> OsVersion { get; set; }
    }
}
