// Stand-in for EPNetDAF.DAFWrapper, the entry to the endpoint agent's framework (DAF).
using System;
using System.Configuration;
using System.IO;
using Microsoft.Win32;

namespace EPNetDAF
{
    public enum DAFType
    {
        CPDAF,
        SBADAF
    }

    public sealed class DAFWrapper
    {
        public static readonly DAFWrapper Instance = new DAFWrapper();

        private DAFWrapper()
        {
            DAFBridge = new DAFBridge(PolicyFolder);
        }

        /// <summary>
        /// The folder that stands for the management server: appSettings "EPNetDAF.PolicyFolder",
        /// by default the folder "DAF" beside the program.
        /// </summary>
        public static string PolicyFolder
        {
            get
            {
                return ConfigurationManager.AppSettings["EPNetDAF.PolicyFolder"]
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAF");
            }
        }

        public DAFBridge DAFBridge { get; private set; }

        public void Configure(DAFType type)
        {
        }

        /// <summary>
        /// True when the agent is installed without a management server, as the installer marks it
        /// in the registry.
        /// </summary>
        public static bool IsSBAStandalone()
        {
            return "Standalone".Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel\EFR", "EFRInstallMode", null) as string);
        }

        /// <summary>
        /// The agent's self-protection configuration, vsconfig.xml in the policy folder.
        /// </summary>
        public static string GetSelfProtectionFileName()
        {
            return Path.Combine(PolicyFolder, "vsconfig.xml");
        }
    }
}
