/*
 * Confidence levels; an unset field defaults to High, not Unknown.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum ConfidenceLevel
    {
        High,
        Medium,
        Low,
        Unknown
    }
}
