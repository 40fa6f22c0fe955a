using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using System;
using System.Linq;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Signatures;
using NGAV.Const;
using System.IO;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestGenerateJsonAfterMatching
    {
        [TestMethod]
        public void ValidateCreationOfMatchingInfoJson()
        {
            
            int JsonDirCreatedBeforeSignaturesCheck = 0;
            int JsonDirCreatedAfterSignaturesCheck = 0;
            ReporteringTelemetry.IsEnabled = false;
            // Counts SignatureInfojson files under the forensics folder before and after a
            // signature run. The difference is expected to equal the number of matched rules.
            var di = new DirectoryInfo(Constants.ForensicsEventDirectory);
            var testObj = new UnitTestEvaluateSignatures();

            // First - get the count of json dirs that exist in the system
            FileInfo[] files = di.GetFiles(Constants.SignatureInfojson, SearchOption.AllDirectories).OrderBy(time => time.CreationTime).ToArray();
            if (files != null)
            {
                JsonDirCreatedBeforeSignaturesCheck = files.Length;
            }

            // Second - perform the signatures check
            try
            {
                // A failure inside the signature check is only printed here. The count assertion
                // below then decides the result.
                testObj.SignaturesParserCheck();
            }
            catch(Exception e)
            { Console.WriteLine(e.Message); }

            // Third - get the count of json dirs created after the signature check
            files = di.GetFiles(Constants.SignatureInfojson, SearchOption.AllDirectories).OrderBy(time => time.CreationTime).ToArray();
            if (files != null)
            {
                JsonDirCreatedAfterSignaturesCheck = files.Length;
            }

            // Verify that the number of created dirs equal to the number of rules that were matched
            Assert.AreEqual(JsonDirCreatedBeforeSignaturesCheck, JsonDirCreatedAfterSignaturesCheck - testObj.numberOfCheckedSignatures);


            // Delete the new created dirs
            for(int i=1;i<=testObj.numberOfCheckedSignatures;i++)
            {
                try
                {
                    Directory.Delete(files[files.Length - i].Directory.Parent.FullName, true);
                }
                catch (Exception) { }

            }

        }
    }
}
