/*
 * Enforcement mode of an incident. Description text can differ from the member name; for example,
 * Detect reads "Detected".
 */
using System.ComponentModel;

namespace NGAV.Const
{
    public enum EnforcementType
    {
        [Description("Unkown")]
        Unknown,

        [Description("Detected")]
        Detect,

        [Description("Prevented")]
        Prevent,

        [Description("Silent")]
        Silent,

        [Description("Ignore")]
        Ignore,
    }
}
