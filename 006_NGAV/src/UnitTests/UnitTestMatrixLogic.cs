/*
 * Holds a matrix test method with an empty body, plus a private setup routine that prepares the
 * engine the same way the other engine tests do.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Engine.DataAggregation.Tree;
using System.IO;
using NGAV.Const;



namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestMatrixLogic
    {

        [TestMethod]
        public void CheckMatrixBuild()
        {

        }




        /// <summary>
        /// Disables telemetry and clears the tree and match counter. Then it initializes and starts
        /// the engine with the no-op callback and applies the two policy files.
        /// </summary>
        private void InitTest()
        {
            ReporteringTelemetry.IsEnabled = false;
            TreeExecution.Instance.Clean(0);
            Signatures.Instance.RuleMatchCount = 0;
            IEntryPoint epNg = new EntryPoint();
            var callBack = new EngineCalllbackForUnitTests();

            // Init is called before Start, and the policy is applied only after the engine has
            // started.
            epNg.Init(callBack);
            epNg.Start();
            var testDataPolicy = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicy));
            var testDataPolicyFromServer = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicyFromServer));
            Core.Engine.Instance.ApplyPolicy(testDataPolicyFromServer, testDataPolicy);

        }
    }
}
