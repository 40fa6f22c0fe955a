/*
 * Policy node between AntiRansomeWare and BackupProcessExclusion. Its constructor fills the child,
 * so callers can walk the chain without null checks when the element is absent.
 */
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "BackupAndRestore", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BackupAndRestore
    {
        [XmlElement(ElementName = "BackupProcessExclusion", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public BackupProcessExclusion BackupProcessExclusion { get; set; }

        public BackupAndRestore()
        {
            BackupProcessExclusion = new BackupProcessExclusion();
        }
    }
}
