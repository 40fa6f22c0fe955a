/*
 * Builds file and registry records from raw numeric operation masks, then checks the mask text
 * each record exposes and how HelperOpMask compares and validates that text. The test expects mask
 * 256 to read as "rename|create". It expects 512 on a file record and 1 on a registry record to
 * read as "delete", and mask 0 on a registry record to give text that IsValidOpMask rejects.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;
using NGAV.Helpers;
using System.Collections.Generic;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestHelperOpMask
    {
        [TestMethod]
        public void EvaluateHelperOpMaskFunctionallity()
        {
            // IsEnabled is set through the type name, so it is static and stays off for every
            // later test in the same process.
            ReporteringTelemetry.IsEnabled = false;
            RecordPs PsRecord = new RecordPs(3213, 412214, 42141, @"powershell.exe",
                "d'das'das'+d``asd", "", "", "false", 3213, 4214, 4124);

            List<RecordFile> FileRecords = new List<RecordFile>();
            List<RecordReg> RegRecords = new List<RecordReg>();

            FileRecords.Add(EfrFileRecord(100, 12312440, 1505814259, 256, "c:\\startup\\myDoc.doc", "c:\\startup\\myDoc.doc.encrypted1", ""));
            FileRecords.Add(EfrFileRecord(100, 12312440, 1505814259, 256, "c:\\startup\\myDoc.docx", "c:\\startup\\myDoc.docx.encrypted1", ""));
            FileRecords.Add(EfrFileRecord(100, 12312440, 1505814259, 512, "c:\\startup\\myDoc.mp3", "", ""));

            RegRecords.Add(EfrRegRecord(100, 12312440, 1505814259, 1, 1, "123", "4", "52", ""));
            RegRecords.Add(EfrRegRecord(100, 12312440, 1505814259, 0, 1, "123", "4", "52", ""));

            // Both records were built with mask 256, so this checks that IsMatched accepts two
            // identical mask texts.
            Assert.IsTrue(HelperOpMask.IsMatched(FileRecords[0].OpMask, FileRecords[1].OpMask));
            Assert.AreEqual("rename|create", FileRecords[0].OpMask);
            Assert.AreEqual("delete", FileRecords[2].OpMask);
            Assert.AreEqual("delete", RegRecords[0].OpMask);
            Assert.IsFalse(HelperOpMask.IsValidOpMask(RegRecords[1].OpMask));
            Assert.IsTrue(HelperOpMask.IsValidOpMask(FileRecords[0].OpMask));
        }

        /// <summary>
        /// Passes its arguments through unchanged and in the same order to the RecordFile
        /// constructor.
        /// </summary>
        public RecordFile EfrFileRecord(
          int pid, long creationTime, long opTime, long opMask, string path, string newPath, string FileType)
        {
            return new RecordFile(pid, creationTime, opTime, opMask, path, newPath, FileType);
        }

        /// <summary>
        /// Same pass-through for RecordReg; keyRoot and the three string values follow the mask in
        /// constructor order.
        /// </summary>
        public RecordReg EfrRegRecord(
           int pid, long creationTime, long opTime, long opMask, int keyRoot, string key,string value, string oldData, string newData)
        {
            return new RecordReg(pid, creationTime, opTime, opMask, keyRoot, key, value, oldData, newData);
        }
    }
}
