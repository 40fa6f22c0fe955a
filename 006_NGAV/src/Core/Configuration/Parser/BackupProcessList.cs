/*
 * Holds repeated Process elements. XmlElement on a List maps each <Process> with no wrapper
 * element, and the list starts empty, so having no entries gives Count 0.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "BackupProcessList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BackupProcessList
    {
        [XmlElement(ElementName = "Process", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<Process> Processes { get; set; }

        public BackupProcessList()
        {
            Processes = new List<Process>();
        }
    }
}
