/*
 * Holds one MSTest test that hands off to a shared rule-evaluation check, plus helpers that build
 * process, file, network and registry records by passing their arguments unchanged to the record
 * constructors.
 */
using System.Security.Principal;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Core.DataAggregation.Records;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Helpers;
using NGAV.Const;
using NGAV.Logging;


namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestEvaluateRule
    {
        [TestMethod]
        public void EvaluateRuleTest()
        {
            // The test passes or fails by whatever IntegrationWithNUnitTests.SignaturesRuleTest
            // asserts or throws.
            IntegrationWithNUnitTests.Instance.SignaturesRuleTest();
        }

        /// <summary>
        /// Returns false for every record and process.
        /// </summary>
        bool MatchPsIndicator(NGAV.Engine.DataAggregation.Records.RecordBase rec, ProcessExecutionTree processInfo)
        {
            return false;
        }

        /// <summary>
        /// Argument order matches the RecordPs constructor exactly: parent pid and parent creation
        /// time follow invalidSigner, and the operation comes last.
        /// </summary>
        public RecordPs EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5, string signer, string invalidSigner, int pPid,
                                   long pCreationTime, int operation)
        {
            return new RecordPs(pid, creationTime, opTime, path, args, md5, signer, invalidSigner, pPid, pCreationTime, operation);
        }

        public RecordFile EfrFileRecord(int pid, long creationTime, long opTime, long opMask, string path, string newPath, string FileType)
        {
            return new RecordFile(pid, creationTime, opTime, opMask, path, newPath, FileType);
        }

        public RecordNetwork EfrNetRecord(int pid, long creationTime, long opTime, int action, string url, uint responseStatusCode, string referer, string userAgent,
                                         string srcIP, uint srcPort, string destIP, uint destPort, string isListen)
        {
            return new RecordNetwork(pid, creationTime, opTime, action, url, responseStatusCode, referer, userAgent, srcIP, srcPort, destIP, destPort, isListen);
        }

        public RecordReg EfrRegRecord(int pid, long creationTime, long opTime, long opMask, int keyRoot, string key,
           string value, string oldData, string newData)
        {
            return new RecordReg(pid, creationTime, opTime, opMask, keyRoot, key, value, oldData, newData);
        }

    }
}
