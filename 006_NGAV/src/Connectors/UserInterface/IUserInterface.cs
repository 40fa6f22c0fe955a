/*
 * UI contract; UserInterfaceEP implements it and UserInterfaceBridge holds it.
 */
using NGAV.Core.Reporting;

namespace NGAV.Connectors.UserInterface
{
    public interface IUserInterface
    {
        bool Initialize();
        bool NotifyMaliciousFile(ForensicsEvent forensicsEvent);
    }
}
