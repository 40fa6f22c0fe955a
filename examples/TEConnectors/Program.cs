using System;
using System.IO;
using EPNetDAF;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.ExtensionsConnector;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.IEngine;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.TEAntexConnector;

namespace TEConnectorsExample
{
    using File = System.IO.File;

    /// <summary>
    /// Does the threat-emulation engine's part for the two connectors: applies the default
    /// policies and the TE policy the management server sent (the DAF folder beside the program),
    /// puts the given anti-exploit policy in place as the local AntexPolicy.xml, initializes the
    /// anti-exploit connector and pushes the policy, then starts the browser-extension gateway with
    /// an engine that prints what reaches it, and prints the gateway's port and token as the
    /// extension finds them in its policy. Runs until Enter.
    /// Usage: TEConnectorsExample.exe ANTEX-POLICY.xml
    /// </summary>
    public static class Program
    {
        private class PrintingEngine : IEngine
        {
            public void NotifyTeEvent(MaliciousFromExtensionFileInfo mfefi, bool isDebugMode = false)
            {
                Console.WriteLine("TE event: {0} ({1}) from {2}, {3}", mfefi.Name, mfefi.Sha1, mfefi.Browser, mfefi.ImageStatus);
            }

            public void NotifyTexEvent(ExtractedFromExtensionFileInfo efi)
            {
                Console.WriteLine("Extraction event: {0} -> {1} ({2})", efi.Name, efi.OutputFileName, efi.Method);
            }

            public void NotifyZeroPhishingEvent(global::File.ExtractedFromExtensionPhishingInfo efi)
            {
                Console.WriteLine("ZeroPhishing event: {0} {1} ({2})", efi.Url, efi.PhishingType, efi.Browser);
            }

            public void NotifyInfoLogEvent(string reason, string desctiption)
            {
                Console.WriteLine("Info log: {0}: {1}", reason, desctiption);
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TEConnectorsExample.exe <anti-exploit policy file>");
                return 2;
            }
            // The installer's part: the TE policy's data files.
            string data = Environment.ExpandEnvironmentVariables("%ProgramData%/WeldeVel/Endpoint Security/TE/Data");
            Directory.CreateDirectory(data);
            foreach (string exclusions in new[] { "ComplexExclusions.json", "ProcessExclusions.json" })
                if (!File.Exists(Path.Combine(data, exclusions)))
                    File.WriteAllText(Path.Combine(data, exclusions), "[]");

            SettingsProvider settings = SettingsProvider.Instance;
            settings.ApplyDefaultPolicy();
            string te = DAFWrapper.Instance.DAFBridge.GetPolicy(ePolicyType.TE_POLICY, ePAC.GUIDB);
            if (te != null)
                Console.WriteLine("TE policy: {0}", settings.ApplyPolicy(new PolicyContainer(te, ePAC.GUIDB, ePolicyType.TE_POLICY)));

            Directory.CreateDirectory(Utilities.AntexFolder);
            File.Copy(args[0], Path.Combine(Utilities.AntexFolder, "AntexPolicy.xml"), true);
            TEAntexConnector antex = TEAntexConnector.Instance;
            antex.AntexTrigger += (sender, e) => Console.WriteLine("Anti-exploit incident: {0} in {1} (pid {2}), {3}: {4}",
                e.Detection, e.ProcessPath, e.ProcessId, e.Response, e.Details);
            antex.Initialize();
            antex.PushPolicy();
            string engineDir = Path.GetDirectoryName(typeof(TEAntexConnector).Assembly.Location);
            Console.WriteLine("Anti-exploit policy {0} pushed; the engine keeps it in {1}; incidents: lines \"<attack type> <pid> <details>\" in {2}",
                Path.Combine(Utilities.AntexFolder, "AntexPolicy.xml"), Path.Combine(engineDir, "antex_policy.xml"), Path.Combine(engineDir, "antex_triggers"));

            if (!ExtensionsConnector.Instance.StartExtensionsConnector(new PrintingEngine()))
            {
                Console.Error.WriteLine("The extensions connector did not start");
                return 1;
            }
            string extension = settings.TePolicy.BrowserExtension.ChromeExtensionId;
            using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome\3rdparty\extensions\" + extension + @"\policy"))
                Console.WriteLine("Extensions connector: port {0}, token {1}", policy.GetValue("port"), policy.GetValue("authorization"));

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            ExtensionsConnector.Instance.StopExtensionsConnector();
            antex.Deinitialize();
            return 0;
        }
    }
}
