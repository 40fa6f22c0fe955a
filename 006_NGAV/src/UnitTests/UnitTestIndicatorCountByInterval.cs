/*
 * Checks that Count keeps a separate tally for each PidCreationTime key and that a tally restarts
 * once the configured interval has passed. The test uses real sleeps, so it runs for about eight
 * seconds and depends on wall-clock timing: two-second sleeps against a three-second interval
 * leave roughly one second of margin.
 */
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using System;
using System.Collections.Generic;
using NGAV.Core.Reporting;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestIndicatorCountByInterval
    {
        [TestMethod]
        public void EvaluateCounterResetByInterval()
        {
            ReporteringTelemetry.IsEnabled = false;
            List<RecordPs> PsRecords = new List<RecordPs>();
            Count counter = new Count();
            counter.interval = 3; // seconds
            // The two records differ in pid, and the test expects Count to keep their tallies
            // apart.
            PsRecords.Add(EfrPsRecord(100, 12312440, 0, @"c:\appdata\winword.exe", "", "dssadasdasdas", "", "false", 101, 0, 17));
            PsRecords.Add(EfrPsRecord(112, 12312440, 0, @"c:\appdata\vssadmin.exe", "deleteshadows", "", "", "false", 100, 12312440, 17));
            //set info
            counter.SetInfo(PsRecords[0], "info");
            counter.SetInfo(PsRecords[0], "info");
            Assert.AreEqual(2, counter.GetCount(PsRecords[0].PidCreationTime));
            
            //skip interval
            Thread.Sleep(TimeSpan.FromSeconds(2));
            // Record 1 is first counted about 2 s into the test, so its interval starts here
            // rather than at 0 s.
            counter.SetInfo(PsRecords[1], "info");
            counter.SetInfo(PsRecords[1], "info");
            Thread.Sleep(TimeSpan.FromSeconds(2));
            counter.SetInfo(PsRecords[1], "info");

            // The third call on record 1 comes at about 4 s, only about 2 s after its first, so
            // nothing has reset and the tally is 3.
            Assert.AreEqual(3, counter.GetCount(PsRecords[1].PidCreationTime));
            counter.SetInfo(PsRecords[0], "info");
            // Record 0 was last counted at about 0 s and it is now about 4 s, past the 3 s
            // interval, so this call restarts its tally at 1 instead of raising it to 3.
            Assert.AreEqual(1, counter.GetCount(PsRecords[0].PidCreationTime));

            counter.SetInfo(PsRecords[0], "info");
            counter.SetInfo(PsRecords[0], "info");
            Assert.AreEqual(3, counter.GetCount(PsRecords[0].PidCreationTime));

            // A 4 s sleep takes both keys past the 3 s interval, so the next call on each restarts
            // it at 1.
            Thread.Sleep(TimeSpan.FromSeconds(4));

            counter.SetInfo(PsRecords[0], "info");
            counter.SetInfo(PsRecords[1], "info");
            Assert.AreEqual(1, counter.GetCount(PsRecords[0].PidCreationTime));
            Assert.AreEqual(1, counter.GetCount(PsRecords[1].PidCreationTime));
        }

        public RecordPs EfrPsRecord(
           int pid, long creationTime, long opTime, string path, string args, string  md5, string signer,
            string invalidSigner, int pPid, long pCreationTime, int operation)
        {
            return new RecordPs(pid, creationTime, opTime, path, args, md5, signer,
                invalidSigner, pPid, pCreationTime, operation);
        }
    }
}
