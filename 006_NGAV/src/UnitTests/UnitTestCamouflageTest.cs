/*
 * Checks the camouflage detection in SuspiciousEvents against the counts in its dictionary. First
 * it compiles the signatures and initializes SuspiciousEvents. Each key prefixed by a single "x"
 * must be flagged. A key prefixed by count + 1 "x" characters must not be flagged, and the bare
 * key must not be flagged either.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using System.Linq;
using System.Text;
using NGAV.Core.SuspiciousEvent;
using NGAV.Core.DataAggregation.Records;
using System.IO;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Core.Signatures;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestCamouflageTest
    {
        [TestMethod]
        public void CamouflageCheckTest()
        {
            // Telemetry is turned off so the test sends nothing out.
            ReporteringTelemetry.IsEnabled = false;
            try
            {
                ParserManager.Instance.Compile();
            }
            catch (InvalidDataException e )
            {
                // A compile failure ends the test here with the parser's message.
                Assert.Fail(e.Message);

            }
            
            SuspiciousEvents.Instance.Initialize();
            var ins = SuspiciousEvents.Instance;
            var dic = ins.GetDic;
            var str = new StringBuilder();
            foreach (var key in dic.Keys)
            {
                str.Append("x");
                str.Append(key);
                Assert.IsTrue(ins.ProcessNameCamouflage(str.ToString()));
                str.Clear();
            }
            // The loop runs for i = 0 through count, so it appends count + 1 characters. For a key
            // with count 2, "xxx" + key must not be flagged.
            foreach (var key in dic.Keys)
            {
                int count = dic[key];
                for (int i = 0; i <= count; i++)
                {
                    str.Append("x");
                }
                str.Append(key);
                Assert.IsFalse(ins.ProcessNameCamouflage(str.ToString()));
                Assert.IsFalse(ins.ProcessNameCamouflage(key));
                str.Clear();
            }
        }
    }



}
