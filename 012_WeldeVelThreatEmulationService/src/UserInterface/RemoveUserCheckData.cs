/*
 * Request id and extra arguments as strings, both null until set.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public class RemoveUserCheckData
    {
        public string RequestId { get; set; }
        public string AdditionalArgs { get; set; }
    }
}
