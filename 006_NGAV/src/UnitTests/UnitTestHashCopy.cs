/*
 * Checks the hash-copy signature end to end. It resets shared state, starts the engine, applies
 * the policies and turns on machine-learning validation. It then queues seven process records and
 * expects one match per loaded hash-copy rule after a ten-second wait.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Engine.DataAggregation.Tree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NGAV.Const;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestHashCopy
    {

        [TestMethod]
        public void CheckHashCopySuspiciousEvent()
        {
            // Starts at 1 for the hash-copy rule and becomes 2 when the second hash-copy rule is
            // also loaded.
            int expectedMatchCount = 1;
            TreeExecution.Instance.Clean(0);
            ReporteringTelemetry.IsEnabled = false;
            Signatures.Instance.RuleMatchCount = 0;
            /////init core////
            IEntryPoint epNg = new EntryPoint();
            var callBack = new EngineCalllbackForUnitTests();

            epNg.Init(callBack);
            // Starts Core.Engine directly, not through epNg.Start.
            Core.Engine.Instance.Start();
            var testDataPolicy = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicy));
            var testDataPolicyFromServer = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicyFromServer));
            Core.Engine.Instance.ApplyPolicy(testDataPolicyFromServer, testDataPolicy);
            // Turned on after the policy is applied, so it holds for the records queued below.
            Core.Configuration.Policy.Instance.MachineLearningValidation = true;
            // Without the hash-copy rule the test returns early and passes without asserting.
            if (!Signatures.Instance.Rules.ContainsKey(Constants.HashCopyRuleName))
            {
                return;
            }
            if (Signatures.Instance.Rules.ContainsKey(Constants.HashCopyWithoutTempExclusionRuleName))
            {
                expectedMatchCount++;
            }

            /////////////////
            var winPsRec = EfrPsRecord(1, 1, 0, "C:\\Windows\\System32\\winps.exe", "", "556",
                "Microsoft Corporation", "false", 0, 0, 17);

            // The parent fields (1, 1) point to winPsRec's pid and creation time. implicitProc and
            // HashCopyLocalProc use (1, 2), which points to this record.
            var ccPsRec = EfrPsRecord(1, 2, 0, "C:\\cc.exe", "", "25",
                "Image not signed", "false", 1, 1, 17);


            var implicitProc = EfrPsRecord(111, 111, 0, "C:\\Users\\hash.exe", "", "1",
                "Image not signed", "false", 1, 2, 17);
            var HashCopyLocalProc = EfrPsRecord(2, 1, 0, @"C:\Users\admin\hashaa.exe", "HashCopy", "1",
                "", "false", 1, 2, 17);
            // These three records name parent (5, 5), which matches none of the queued records.
            var HashCopySystemProc = EfrPsRecord(2, 2, 0, "C:\\Windows\\System32", "HashCopy", "1",
                "Microsoft Corporation", "false", 5, 5, 17);
            var HashCopySystemProc2 = EfrPsRecord(2, 3, 0, "C:\\Windows\\System32", "HashCopy", "5",
              "", "false", 5, 5, 17);
            var HashCopyTempProc = EfrPsRecord(2, 5, 0, @"C:\Users\hashaaa.exe", "HashCopy", "1",
               "", "false", 5, 5, 17);
            var records = new List<RecordPs> {
                winPsRec,
                ccPsRec,
                implicitProc,
                HashCopyLocalProc,
                HashCopySystemProc,
                HashCopySystemProc2,
                HashCopyTempProc};
            // Queued in list order; the engine thread consumes them asynchronously.
            records.ForEach(recPs => Core.Engine.Instance.RecordsQueue.Enqueue(recPs));
            Thread.Sleep(TimeSpan.FromSeconds(10));
            // Counts must match exactly, so an extra match fails the test as much as a missing
            // one.
            Assert.AreEqual(expectedMatchCount, Signatures.Instance.RuleMatchCount);

        }
        public RecordPs EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5, string signer, string invalidSigner, int pPid, long pCreationTime, int operation)
        {
            return new RecordPs(pid, creationTime, opTime, path, args, md5, signer, invalidSigner, pPid, pCreationTime, operation);
        }




    }
}
