/*
 * Runs the full engine end to end. It resets shared counters, initializes and starts the engine
 * through EntryPoint with a no-op callback, and applies the two policy files. It then queues
 * hand-built registry, process and file records and waits for the engine thread to match them.
 * Afterwards it expects exactly numberOfCheckedSignatures rule matches.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation.Tree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NGAV.Const;



namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestEvaluateSignatures
    {
        /// <summary>
        /// Public so that another test can read how many rule matches this run expects.
        /// </summary>
        public int numberOfCheckedSignatures { get; private set;}

        [TestMethod]
        public void SignaturesParserCheck()
        {
            // The expected number of rule matches for the records queued below.
            numberOfCheckedSignatures = 1;
            /////////////////
            ReporteringTelemetry.IsEnabled = false;
            // Clears the shared tree and match counter left by earlier tests, so the final count
            // covers only this run.
            TreeExecution.Instance.Clean(0);
            Signatures.Instance.RuleMatchCount = 0;
            /////init core////
            
            IEntryPoint epNg = new EntryPoint();
            var callBack = new EngineCalllbackForUnitTests();

            // Init must come before Start, and both come before ApplyPolicy loads the policies
            // into the running engine.
            epNg.Init(callBack);
            epNg.Start();
            var testDataPolicy = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicy));
            var testDataPolicyFromServer = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicyFromServer));
            // The server policy text is passed first and the local policy second.
            Core.Engine.Instance.ApplyPolicy(testDataPolicyFromServer, testDataPolicy);

            /////////////////

            var psRecords = new List<RecordPs>();
            var fileRecords = new List<RecordFile>();
            var regRecords = new List<RecordReg>();
            var netRecords = new List<RecordNetwork>();
            // All three records carry pid 444 and creation time 444, so they share one process
            // identity.
            regRecords.Add(EfrRegRecord(444, 444, 0, 1024, 1,
                "software\\vb and vba program settings\\l!nk\\1",
                "0", "", "4cb11e07"));

            psRecords.Add(EfrPsRecord(444, 444, 0, "",
                "", "4356789986897", "Image not signed",
                "false", 0, 0, 17));

            fileRecords.Add(EfrFileRecord(444, 444, 0, 2, @"c:\users\admin\appdata\roaming\com6.{c}\off.c",
                "", ""));

            // Queued in order: registry, process, network (an empty list), then file.
            regRecords.ForEach(recReg => Core.Engine.Instance.RecordsQueue.Enqueue(recReg));
            psRecords.ForEach(recPs => Core.Engine.Instance.RecordsQueue.Enqueue(recPs));
            netRecords.ForEach(recNet => Core.Engine.Instance.RecordsQueue.Enqueue(recNet));
            fileRecords.ForEach(recFile => Core.Engine.Instance.RecordsQueue.Enqueue(recFile));
            // Matching happens on the engine's own thread, so the assert depends on the queue
            // being processed within these ten seconds.
            Thread.Sleep(TimeSpan.FromSeconds(10));
            Assert.AreEqual(numberOfCheckedSignatures, Signatures.Instance.RuleMatchCount);
        }
        /// <summary>
        /// Passes its arguments through unchanged, in the same order, to the RecordPs constructor.
        /// The other helpers below do the same for their record types.
        /// </summary>
        public RecordPs EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5, string signer, string invalidSigner, int pPid, long pCreationTime, int operation)
        {
            return new RecordPs(pid, creationTime, opTime, path, args, md5, signer, invalidSigner, pPid, pCreationTime, operation);
        }

        public RecordReg EfrRegRecord(int pid, long creationTime, long opTime, long opMask, int keyRoot, string key, string value, string oldData, string newData)
        {
            return new RecordReg(pid, creationTime, opTime, opMask, keyRoot, key, value, oldData, newData);
        }

        public RecordFile EfrFileRecord(int pid, long creationTime, long opTime, long opMask, string path, string newPath, string FileType)
        {
            return new RecordFile(pid, creationTime, opTime, opMask, path, newPath, FileType);
        }

        public RecordNetwork EfrNetRecord(int pid, long creationTime, long opTime, int action, string url, uint responseStatusCode, string referer, string userAgent, string srcIP, uint srcPort, string destIP, uint destPort, string isListen)
        {
            return new RecordNetwork(pid, creationTime, opTime, action, url, responseStatusCode, referer, userAgent, srcIP, srcPort, destIP, destPort, isListen);
        }

    }

}
