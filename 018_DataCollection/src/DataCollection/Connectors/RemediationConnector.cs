/*
 * Gives one shared RemediationConnector, created when the class initializes, that reads quarantine
 * records for an incident through a RemediationProxy. The private constructor looks up the
 * Remediation install directory in the registry and, when one is found, passes it to
 * AssemblyResolverHelper.AddDirectory. Initialize must run before GetQuarantinedFiles; until then
 * the proxy is null and an empty list comes back. Deinitialize calls the static teardown only when
 * Initialize has created a proxy.
 */
using DataCollection.Helper;
using DataCollection.Const;
using System;
using RemediationProxyLib;
using EPNetUtils.Helper.Log;
using RemediationServiceContractLib;
using System.Collections.Generic;
using System.Linq;
using EPNetUtils.Helper;

namespace DataCollection.Connectors
{
    public class RemediationConnector
    {
        // Set before _instance, whose constructor logs with it.
        private static Type _source = typeof(RemediationConnector);
        private static readonly RemediationConnector _instance = new RemediationConnector();
        private RemediationProxy _proxy;

        public static RemediationConnector Instance
        {
            get { return _instance; }
        }


        private RemediationConnector()
        {
            var instalDir = RegistrysHelper.ReadSoftwareRegistryKeyValue(
                Constants.EPRegKey + "\\Remediation",
                "InstallDir");
            // With no install directory, construction still finishes and the directory is simply
            // not added.
            if (string.IsNullOrEmpty(instalDir))
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Remediation assemble not found");
                return;
            }

            AssemblyResolverHelper.AddDirectory(instalDir + @"\");
        }

        public void Initialize()
        {
            RemediationProxy.Initialize(ClientIdentifier.EventProcessor);
            this._proxy = new RemediationProxy();
        }

        public void Deinitialize()
        {
            // The static Deinitialize is skipped when Initialize never ran; _proxy is left set
            // afterward.
            if (!Equals(null, _proxy))
            {
                RemediationProxy.Deinitialize();
            }
        }

        /// <summary>
        /// Returns one Quarantine per id the proxy lists for the incident, in that order; on an
        /// exception it logs and returns whatever records it has gathered so far, so the caller
        /// gets a partial or empty list instead of the exception.
        /// </summary>
        public List<Quarantine> GetQuarantinedFiles(string incidenteId)
        {
            var ret = new List<Quarantine>();
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Requesting remediation list for incidente id: {0}", incidenteId);

                if (Equals(null, _proxy))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Remediation proxy null cannot get files");
                    return ret;
                }

                long[] quarantineListByIncidentId;
                this._proxy.GetQuarantineListByIncidentId(incidenteId, out quarantineListByIncidentId);

                CallbackLogManager.Instance.InfoFormat(_source, "Remediation list size: {0}", quarantineListByIncidentId.Count());
                foreach (var quarantineId in quarantineListByIncidentId)
                {
                    var quarantine = new Quarantine();
                    // Each record needs its own proxy call, which fills a fresh Quarantine passed
                    // by ref.
                    this._proxy.GetQuarantineById(quarantineId, ref quarantine);
                    ret.Add(quarantine);
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during get quarantined files from remediation, exception: {0}", e);
            }

            return ret;
        }
    }
}
