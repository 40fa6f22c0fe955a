/*
 * Confidence levels with explicit values 0 to 3, ordered by rising confidence. Each has a
 * "Confidence::"-prefixed Description key.
 */
using System.ComponentModel;

namespace NGAV.Const
{
    public enum DetectionConfidence
    {
        [Description("Confidence::Unknown")]
        Unknown     = 0,
        [Description("Confidence::Low")]
        Low         = 1,
        [Description("Confidence::Medium")]
        Medium      = 2,
        [Description("Confidence::High")]
        High        = 3,
    }
}
