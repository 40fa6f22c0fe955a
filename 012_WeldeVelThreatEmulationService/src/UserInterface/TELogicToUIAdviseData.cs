/*
 * Extends TEAdviseData with install and standalone flags, both false until set.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{

    public class TELogicToUIAdviseData : TEAdviseData
    {
        public bool IsInstalled { get; set; }

        public bool IsStandalone { get; set; }
    }
}
