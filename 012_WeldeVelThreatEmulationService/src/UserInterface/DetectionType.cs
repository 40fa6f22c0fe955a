/*
 * Detection verdicts; Unknown is first, so it is the default value.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum DetectionType
    {
        Unknown,
        Benign,
        Suspicious,
        Malicious,
        Exploit
    }
}
