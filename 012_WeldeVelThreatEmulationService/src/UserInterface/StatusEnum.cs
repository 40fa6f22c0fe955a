/*
 * Status values; an unset field defaults to Initializing, the zero value.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum StatusEnum
    {
        Initializing,
        On,
        Warning,
        Error,
        Off
    }
}
