/*
 * Process-wide singleton that owns the active UI implementation. Configure creates a
 * UserInterfaceEP, stores it in UiBridge and initializes it, logging any exception instead of
 * throwing.
 */
using System;

namespace NGAV.Connectors.UserInterface
{
    public class UserInterfaceBridge
    {
        public IUserInterface UiBridge { get; private set; }

        public static UserInterfaceBridge Instance
        {
            get
            {
                return _instance;
            }
        }

        public void Configure()
        {
            try
            {
                UiBridge = new UserInterfaceEP();
                // The bool result is not checked, so UiBridge stays set even if negotiation fails;
                // before Configure runs, UiBridge is null.
                UiBridge.Initialize();
            }
            catch (Exception e)
            {
                Logging.Logger.Instance.Log(Logging.LogLevel.Error, _source, e.ToString());
            }
        }

        // Members
        private static Type _source = typeof(UserInterfaceBridge);
        private static readonly UserInterfaceBridge _instance = new UserInterfaceBridge();
    }
}
