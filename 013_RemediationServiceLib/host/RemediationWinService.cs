using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib;

namespace RemediationServiceHost
{
    /// <summary>
    /// The remediation service's Windows service: prepares the data folder and the database,
    /// serves RemediationService to its clients and resumes the requests left unfinished.
    /// </summary>
    public class RemediationWinService : ServiceBase
    {
        private static ServiceHost _host;

        /// <summary>
        /// Exclusions of the server's policies are applied as they come; the provider starts
        /// fetching them once someone listens.
        /// </summary>
        static RemediationWinService()
        {
            SettingsPolicyProvider.Instance.PolicyReceived += (sender, e) => ExclusionListHelper.Instance.UpdateExclusionList(
                XMLHelper.XMLSerialize(SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy, false, false), false);
        }

        public RemediationWinService()
        {
            ServiceName = "RemediationService";
        }

        static void Main()
        {
            Loghelper.CreateInstance(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemediationServiceHost.log.xml"));
            Run(new RemediationWinService());
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            Stop();
        }

        public static void Start()
        {
            // Archives are built in the working folder before they go to the quarantine folder.
            Directory.CreateDirectory(PathProvider.WorkingFolder);
            RemediationDB.Initialize(PathProvider.DataFolder, Path.Combine(PathProvider.DataFolder, "Backup"), PathProvider.CorruptedBackupFolder);
            RemediationDB.ConfigureDB();

            _host = new ServiceHost(typeof(RemediationService));
            _host.AddServiceEndpoint(typeof(IRemediationService), RemediationServiceEndpoint.CreateBinding(), RemediationServiceEndpoint.Address);
            var unfinished = RemediationDB.GetUnfinishedRequests();
            _host.Open();
            new Thread(() => RemediationService.ResumeUnfinishedRequests(unfinished)) { IsBackground = true }.Start();
        }

        public static void Stop()
        {
            _host.Close();
        }
    }
}
