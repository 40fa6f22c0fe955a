/*
 * Severity levels, implicitly 0 to 3 in declaration order, each with a "Severity::" Description
 * string.
 */
using System.ComponentModel;

namespace NGAV.Const
{
    public enum DetectionSeverity
    {
        [Description("Severity::Unknown")]
        Unknown,
        [Description("Severity::Low")]
        Low,
        [Description("Severity::Medium")]
        Medium,
        [Description("Severity::High")]
        High,
    }
}
