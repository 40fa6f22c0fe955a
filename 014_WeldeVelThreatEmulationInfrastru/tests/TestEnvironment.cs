using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;

namespace InfrastructureTests
{
    using File = System.IO.File;

    /// <summary>
    /// The machine as the installer leaves it: %ProgramData% with the exclusion files, a registry
    /// of the run's own, and the default policies applied.
    /// </summary>
    [TestClass]
    public class TestEnvironment
    {
        public static string Root;

        [AssemblyInitialize]
        public static void Init(TestContext context)
        {
            Root = Path.Combine(Path.GetTempPath(), "te-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ProgramData", Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string data = Path.Combine(Root, "WeldeVel", "Endpoint Security", "TE", "Data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "ComplexExclusions.json"), "[]");
            File.WriteAllText(Path.Combine(data, "ProcessExclusions.json"), "[]");
            SettingsProvider.Instance.ApplyDefaultPolicy();
        }

        [AssemblyCleanup]
        public static void Cleanup()
        {
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// A TE policy (the default one) whose browser-extension data carries the given flags.
        /// </summary>
        public static string TePolicyXml(string flags, string cloudAddress = "")
        {
            return SettingsProvider.Instance.GetHardcodedPolicyXml("TEPolicy.xml")
                .Replace("<BrowserExtensionsAdditionalData></BrowserExtensionsAdditionalData>", "<BrowserExtensionsAdditionalData>" + flags + "</BrowserExtensionsAdditionalData>")
                .Replace("</useDefaultEnvironments>", "</useDefaultEnvironments><cloudServerAddress>" + cloudAddress + "</cloudServerAddress>");
        }
    }
}
