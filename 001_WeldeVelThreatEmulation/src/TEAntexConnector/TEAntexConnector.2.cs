using System.Collections.Generic;
using System.ComponentModel;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.TEAntexConnector.VbscriptProtection;

namespace WeldeVel.ThreatEmulation.TEAntexConnector
{
    public enum AntexActionType
    {
        Unknown,
        Ignor,
        Suspend,
        Kill,
    };

    /// <summary>
    /// AUDIT is 0 and PREVENT is 1; the order decides these values.
    /// </summary>
    public enum AntexResponseType
    {
        ANTEX_RESP_AUDIT,
        ANTEX_RESP_PREVENT
    };

    /// <summary>
    /// The Description text of each member is worded to follow a phrase such as "detected" in alert
    /// text, so new members need a matching description and must be appended to keep existing
    /// numeric values unchanged.
    /// </summary>
    public enum AntexAttackType
    {
        [Description("unkown")]
        ANTEX_AK_UNKNOWN,
        [Description("error")]
        ANTEX_AK_INTERNAL_ERROR,
        [Description("unhandled exception")]
        ANTEX_AK_UNHANDLED_EXCEPTION,
        [Description("a shellcode exploit")]
        ANTEX_AK_IMPORTS_EXPORTS,
        [Description("a ROP exploit")]
        ANTEX_AK_ROP_GENERIC,
        [Description("a ROP virtual memory allocation exploit")]
        ANTEX_AK_ROP_VM_ALLOC,
        [Description("a ROP virtual memory protection exploit")]
        ANTEX_AK_ROP_VM_PROTECT,
        [Description("a ROP virtual memory mapping exploit")]
        ANTEX_AK_ROP_VM_MAP,
        [Description("a ROP execution exploit")]
        ANTEX_AK_ROP_EXEC,
        /// <summary>
        /// Alert type for the script-engine protection added by VbscriptProtectionManager.
        /// </summary>
        [Description("a VB script execution exploit")]
        ANTEX_AK_VB_SANDBOX,
        [Description("a JScript execution exploit")]
        ANTEX_AK_JSCRIPT_SANDBOX,
        [Description("a Stack Pivot exploit")]
        ANTEX_AK_STACK_PIVOT,
    };

}
