/*
 * Wraps BackupProcessList. Every element uses the same policy namespace, and an element in another
 * namespace won't bind, leaving the constructor default in place.
 */
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "BackupProcessExclusion", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BackupProcessExclusion
    {
        [XmlElement(ElementName = "BackupProcessList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public BackupProcessList BackupProcessList { get; set; }

        public BackupProcessExclusion()
        {
            BackupProcessList = new BackupProcessList();
        }
    }
}
