/*
 * Starts the process in one of three ways: as a Windows service when "-s" is given, as a
 * foreground user-mode run otherwise, or as a one-off extension removal that exits with a status
 * code. Main first forces the invariant culture and scans the arguments. It then enforces a single
 * instance and either hands control to ServiceBase.Run or starts the engine on a thread and waits
 * for it. In service mode the lifecycle overrides forward to the Engine singleton.
 */
using System;
using WeldeVel.ThreatEmulation.ExtensionsConnector;
using WeldeVel.ThreatEmulation.Service.Engine;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using System.ServiceProcess;
using System.Management;
using WeldeVel.ThreatEmulation.Service.Misc;
using System.Threading;
using EPNetUtils.Helper;
using System.Globalization;


namespace WeldeVel.ThreatEmulation.Service
{
    class EntryPoint : ServiceBase
    {
        public enum ExecutionContextEnum
        {
            Service = 0,
            User = 1
        }

        public EntryPoint()
        {
            // Stopping is allowed only where AllowProcessStopService is TRUE (custom command 157).
            // mono-service has no custom commands, only SIGTERM, which it passes on as a stop
            // when CanStop is set; so under Mono the same rule sets CanStop.
            this.CanStop = Type.GetType("Mono.Runtime") != null &&
                (String)Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey, "AllowProcessStopService") == "TRUE";
            this.CanShutdown = true;
        }

        /// <summary>
        /// Static so other code can ask how the process was started; it is set only in Main.
        /// </summary>
        private static ExecutionContextEnum _executionContext;

        public static ExecutionContextEnum ExecutionContext
        {
            get { return EntryPoint._executionContext; }
            private set { EntryPoint._executionContext = value; }
        }

        public static void Main(string[] args)
        {
            // The default-thread settings cover threads created later, such as the engine thread,
            // and the next two lines cover the main thread, so formatting and parsing do not
            // depend on the machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // User mode is the default when "-s" is absent.
            ExecutionContext = ExecutionContextEnum.User;


            // Arguments are scanned in order: "--extension_removal" ends Main at once, even after
            // "-s", and later arguments are not examined; unknown arguments are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                var item = args[i];

                switch (item)
                {
                    case "-s":
                        ExecutionContext = ExecutionContextEnum.Service;
                        break;
                    case "--extension_removal":
                        ExtensionRemoval(args, i);
                        return;
                }
            }

            // Reached only when no removal was requested, so the removal path can run while
            // another instance is up.
            Utilities.EnforceSignleInstance(System.Diagnostics.Process.GetCurrentProcess().ProcessName);

            if (ExecutionContext == ExecutionContextEnum.Service)
            {
                // Run blocks until the service control manager stops the service.
                Run(new EntryPoint());
            }
            else
            {
                // The foreground thread is joined, so in user mode Main lasts as long as
                // InitializeAndStart runs.
                Thread myThread = new Thread(ServiceKickStarter);
                myThread.IsBackground = false;
                myThread.Start();
                myThread.Join();
            }
        }

        private static void ExtensionRemoval(string[] args, int i)
        {
            try
            {
                // The install directory is read from the registry and passed to
                // AssemblyResolverHelper before the connector is called.
                AssemblyResolverHelper.AddDirectory((String)Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey + "TPCommon\\", "InstallDir"));

                // Exit code 0 means the deployment was deleted; 1 covers a false result and any
                // exception, and only the exception path skips the one-second pause.
                if (ExtensionsConnector.ExtensionsConnector.DeleteExtensionDeployment())
                {
                    Thread.Sleep(1000);
                    Environment.Exit(0);
                }
                else
                {
                    Thread.Sleep(1000);
                    Environment.Exit(1);
                }
            }
            catch
            {
                Environment.Exit(1);
            }
        }

        private static void ServiceKickStarter()
        {
            Engine.Engine.Instance.InitializeAndStart();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once while the engine starts on its own foreground thread, which
            // is not joined.
            Thread myThread = new Thread(ServiceKickStarter);
            myThread.IsBackground = false;
            myThread.Start();
        }

        protected override void OnShutdown()
        {
            // Shutdown and stop both call ShutDown with the same argument.
            Engine.Engine.Instance.ShutDown(true);
        }

        protected override void OnStop()
        {
            Engine.Engine.Instance.ShutDown(true);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Engine.Engine.Instance.OnSessionChanged(changeDescription);
        }

        protected override void OnCustomCommand(int command)
        {
            // The registry value is read when the command arrives, so a change takes effect
            // without a restart; any other command number, or any value other than exactly "TRUE",
            // is ignored.
            if (command == 157 &&
                (String)Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey, "AllowProcessStopService") == "TRUE")
            {
                this.Stop();
            }
        }
    }
}
