/*
 * Starts the engine through EntryPoint, applies the local and server policy files, and then checks
 * the process-exclusion decisions of the loaded policy.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Core.Reporting;
using System;
using System.IO;
using System.Threading;
using NGAV.Const;



namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestPolicyExclution
    {
        [TestMethod]
        public void TestPolicyExclution()
        {
            ReporteringTelemetry.IsEnabled = false;
            var testDataPolicy = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicy));
            var testDataPolicyFromServer = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicyFromServer));

            IEntryPoint epNg = new EntryPoint();
            var callBack = new EngineCalllbackForUnitTests();

            epNg.Init(callBack);
            epNg.Start();
            // Applies the policies through the entry point, not through Core.Engine directly as
            // the other engine tests do.
            epNg.ApplyPolicy(testDataPolicyFromServer, testDataPolicy);

            // A third argument of "trend micro" with empty first and second arguments must count
            // as excluded under the test policies.
            Assert.IsTrue(Core.Configuration.Policy.Instance.IsProcExcluded(string.Empty, string.Empty, "Trend Micro".ToLower()));
            // A first argument of "systemFalse" with empty others must not count as excluded.
            Assert.IsFalse(Core.Configuration.Policy.Instance.IsProcExcluded("systemFalse", "", ""));
            Thread.Sleep(TimeSpan.FromSeconds(1));
            
        }
    }
}
