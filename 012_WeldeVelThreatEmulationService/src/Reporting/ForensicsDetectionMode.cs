/*
 * Forensics detection modes; an unset field defaults to None, the zero value.
 */
namespace WeldeVel.ThreatEmulation.Service.Reporting
{
    public enum ForensicsDetectionMode
    {
        None,
        Block,
        Note,
        Silent
    }

}
