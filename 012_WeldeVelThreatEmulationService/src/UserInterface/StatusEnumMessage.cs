/*
 * Status detail messages; Monitoring is zero and thus the default.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum StatusEnumMessage
    {
        Monitoring,
        Paused,
        Emulating,
        Analyzing,
        Remediating,
        UploadLimitReached,
        NoConnection,
        ShuttingDown
    }
}
