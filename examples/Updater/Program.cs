using System;
using System.IO;
using System.Threading;
using EPNetDAF;
using EPNetUtils.Helper.Log;
using Telemetry;
using UpdaterManager;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace UpdaterExample
{
    /// <summary>
    /// Does the threat-emulation service's part for the updater: records where the updater is
    /// installed (as the installer does), applies the default static and forensics policies and
    /// the policies the management server sent (the DAF folder beside the program), maps the
    /// monthly-update tag, then runs the updater task and the weekly heartbeat once each.
    /// Usage: UpdaterExample.exe PATH-OF-EPNetUpdater.exe
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: UpdaterExample.exe <path of EPNetUpdater.exe>");
                return 2;
            }
            Loghelper.CreateInstance(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterExample.log.xml"));
            Utilities.WriteSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdaterExecutePathRegValue, args[0]);

            SettingsProvider settings = SettingsProvider.Instance;
            settings.ApplyDefaultPolicy(applyTE: false);
            foreach (ePolicyType type in new[] { ePolicyType.EFR_POLICY, ePolicyType.CLIENT_SETTINGS })
            {
                string xml = DAFWrapper.Instance.DAFBridge.GetPolicy(type, ePAC.GUIDB);
                if (xml != null)
                    Console.WriteLine("{0} policy: {1}", type, settings.ApplyPolicy(new PolicyContainer(xml, ePAC.GUIDB, type)));
            }
            // The licence holder takes the policy's cloud key on its next tick (every second).
            Thread.Sleep(1500);

            MonthlyUpdateManager.Initialize();
            Console.WriteLine("Updater destination: {0}", settings.Updatability.Destination);

            var updater = (Updater)UpdaterTasks.CreateUpdaterTask();
            if (updater == null)
            {
                Console.WriteLine("ZA mode: no updater task");
            }
            else
            {
                updater.Run(null);
                Console.WriteLine("Updater task ran ({0}), every {1}", updater.PathToRun, updater.occursEach);
            }

            UpdaterTasks.CreateUpdaterPingTask().Run(null);
            Console.WriteLine("Weekly heartbeat posted to {0}", EPTelemetry.LogFile);
            return 0;
        }
    }
}
