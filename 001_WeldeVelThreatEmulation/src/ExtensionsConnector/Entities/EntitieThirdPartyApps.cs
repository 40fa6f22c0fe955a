/*
 * Holds a third-party application's name and publisher, both starting empty, and ToString formats
 * them as one line such as "Name: x, Publisher: y".
 */
using System;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.Entities
{
    public class EntitieThirdPartyApps
    {
        private string m_name;
        private string m_publisher;

        public string Name { get => m_name; set => m_name = value; }
        public string Publisher { get => m_publisher; set => m_publisher = value; }

        public EntitieThirdPartyApps()
        {
            Name = String.Empty;
            Publisher = String.Empty;
        }

        public override string ToString()
        {
            return string.Format("Name: {0}, Publisher: {1}", Name, Publisher);
        }
    }
}
