/*
 * User check severities from Info to Critical; Info is the default zero value.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum UserCheckType
    {
        Info,
        Warning,
        Error,
        Critical
    }
}
