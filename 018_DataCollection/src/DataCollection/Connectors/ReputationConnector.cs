/*
 * Provides a process-wide client for the reputation service. The single instance is built once, at
 * type initialization. It reads the service's install directory from the registry, registers that
 * directory with AssemblyResolverHelper, and then creates the FRService client in Fr. When the
 * registry value is missing or empty, it logs an error and Fr stays null, so every user of Fr has
 * to handle null.
 */
using DataCollection.Const;
using DataCollection.Helper;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using FR.Entities;
using FRService.Library;
using System;
using System.Security.Cryptography.X509Certificates;

namespace DataCollection.Connectors
{
    public class ReputationConnector
    {
        public IFRService Fr { get; set; }

        // Set before _instance, whose constructor logs with it.
        private static Type _source = typeof(ReputationConnector);
        private static readonly ReputationConnector _instance = new ReputationConnector();

        public static ReputationConnector Instance
        {
            get
            {
                return _instance;
            }
        }

        private ReputationConnector()
        {
            // The key is EPRegKey with \Reputation\ appended, and the value read is InstallDir.
            string dir       = RegistrysHelper.ReadSoftwareRegistryKeyValue(Constants.EPRegKey + @"\Reputation\", "InstallDir");
           
            if (String.IsNullOrEmpty(dir))
            {
                CallbackLogManager.Instance.Error(_source, "Reputation assemble not found");
                return;
            }
            dir += @"\";

            AssemblyResolverHelper.AddDirectory(dir);
            Fr = new FRService.Library.FRService();
        }
    }
}
