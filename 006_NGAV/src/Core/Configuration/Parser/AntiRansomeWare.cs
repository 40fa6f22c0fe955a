/*
 * Node of the server policy XML that holds BackupAndRestore. The constructor creates the child
 * first, so a missing element deserializes to an empty object instead of null.
 */
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "AntiRansomeWare", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class AntiRansomeWare
    {
        [XmlElement(ElementName = "BackupAndRestore", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public BackupAndRestore BackupAndRestore { get; set; }

        public AntiRansomeWare()
        {
            BackupAndRestore = new BackupAndRestore();
        }
    }
}
