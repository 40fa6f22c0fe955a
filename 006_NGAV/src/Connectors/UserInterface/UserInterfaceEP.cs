/*
 * Links detection events to the endpoint UI through a ZdxUiNegotiator that each instance creates.
 * Initialize negotiates under the name "EFR" and reports success only for
 * NegotiationResult.Success. NotifyMaliciousFile copies selected ForensicsEvent fields into a
 * UserCheckBehavioralGuard and sends it with the "ShowEFRUserCheck" call. Both methods log the
 * result, and NotifyMaliciousFile turns any exception into a false return.
 */
using System;
using NGAV.Const;
using NGAV.Core.Reporting;
using EPNetUtils.EndpointUI;
using NGAV.Logging;

namespace NGAV.Connectors.UserInterface
{
    // Helper class for passing detection information to the user check
    public class UserCheckBehavioralGuard
    {
        public string IncidentPath { get; set; }
        public string InfectionType { get; set; }
        public EnforcementType EnforcementType { get; set; }
        public ComponentType ComponentType { get; set; }
        public EnforcementAction EnforcementAction { get; set; }
    }

    // User interface that communicates with the endpoint UI
    public class UserInterfaceEP : IUserInterface
    {
        public UserInterfaceEP()
        {
            _zdxNegotiator = new ZdxUiNegotiator();
        }

        // Initialize the UI negotiation with the ZDx negotiator
        public bool Initialize()
        {
            // Exceptions from InitializeNegotiation are not caught here; they reach the caller,
            // where UserInterfaceBridge.Configure catches and logs them.
            ZdxUiNegotiator.NegotiationResult res = _zdxNegotiator.InitializeNegotiation("EFR");

            Logger.Instance.Log(LogLevel.Info, _source, "Initialize ZDx negotiation: {0}", res);

            return (res == ZdxUiNegotiator.NegotiationResult.Success);
        }

        // Notify EP UI component on malicious incident, by calling the right Zdx function
        public bool NotifyMaliciousFile(ForensicsEvent forensicsEvent)
        {
            try
            {
                // Only five fields are copied: UIpath becomes IncidentPath and MalwareCategory
                // becomes InfectionType.
                var incidentObj = new UserCheckBehavioralGuard()
                {
                    IncidentPath = forensicsEvent.UIpath,
                    EnforcementType = forensicsEvent.EnforcementType,
                    EnforcementAction = forensicsEvent.EnforcementAction,
                    ComponentType = forensicsEvent.ComponentType,
                    InfectionType = forensicsEvent.MalwareCategory,
                };

                // The third argument is passed as false. Only OperationResult.SyncSuccess counts
                // as delivered, and every other result gives false.
                ZdxUiNegotiator.OperationResult res = _zdxNegotiator.PerformZdxCall("ShowEFRUserCheck", incidentObj, false);

                Logger.Instance.Log(LogLevel.Error, _source, "ZDx call: {0}", res);

                return (res == ZdxUiNegotiator.OperationResult.SyncSuccess);
            }
            catch (Exception exc)
            {
                // The full exception text is logged before false is returned.
                Logger.Instance.Log(LogLevel.Error, _source, exc.ToString());

                return false;
            }
        }

        // Members
        private static Type _source = typeof(UserInterfaceEP);
        /// <summary>
        /// Created once in the constructor and used by both methods.
        /// </summary>
        private ZdxUiNegotiator _zdxNegotiator;
    }
}
