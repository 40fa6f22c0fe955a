using System.Security.AccessControl;
using System.Security.Principal;

namespace RemediationCommon.Helper
{
    /// <summary>
    /// The parts of a file's security descriptor that the database keeps, in SDDL form.
    /// </summary>
    public class FileSecurityInfo
    {
        public string DACL { get; set; }
        public string SACL { get; set; }
        public bool InheritDACL { get; set; }
        public bool InheritSACL { get; set; }
        public string Owner { get; set; }
    }

    public static class FileSecurityConverter
    {
        /// <summary>
        /// Owned by the Administrators group, full control for Administrators and SYSTEM only.
        /// </summary>
        private const string AdministratorSddl = "O:BAG:SYD:PAI(A;;FA;;;BA)(A;;FA;;;SY)";

        public static FileSecurityInfo ToFileSecurityInfo(FileSecurity security)
        {
            return new FileSecurityInfo
            {
                DACL = security.GetSecurityDescriptorSddlForm(AccessControlSections.Access),
                SACL = security.GetSecurityDescriptorSddlForm(AccessControlSections.Audit),
                InheritDACL = !security.AreAccessRulesProtected,
                InheritSACL = !security.AreAuditRulesProtected,
                Owner = security.GetOwner(typeof(SecurityIdentifier))?.Value
            };
        }

        public static FileSecurity MakeAdministratorFileSecurity()
        {
            return FromSddl(AdministratorSddl);
        }

        public static FileSecurity MakeFileSecurity(string dacl, bool inheritsDacl, string sacl, bool inheritsSacl, string owner)
        {
            var security = new FileSecurity();
            if (HasContent(dacl))
            {
                security.SetSecurityDescriptorSddlForm(dacl, AccessControlSections.Access);
            }
            if (HasContent(sacl))
            {
                security.SetSecurityDescriptorSddlForm(sacl, AccessControlSections.Audit);
            }
            security.SetAccessRuleProtection(!inheritsDacl, true);
            security.SetAuditRuleProtection(!inheritsSacl, true);
            if (!string.IsNullOrEmpty(owner))
            {
                security.SetOwner(new SecurityIdentifier(owner));
            }
            return security;
        }

        public static FileSecurity FromSddl(string sddl)
        {
            var security = new FileSecurity();
            if (HasContent(sddl))
            {
                security.SetSecurityDescriptorSddlForm(sddl);
            }
            return security;
        }

        /// <summary>
        /// False for an SDDL with no owner, group or entry, such as the "D:" that Mono writes for an
        /// empty descriptor and then refuses to read.
        /// </summary>
        private static bool HasContent(string sddl)
        {
            return !string.IsNullOrEmpty(sddl) && (sddl.Contains("(") || sddl.Contains("O:") || sddl.Contains("G:"));
        }
    }
}
