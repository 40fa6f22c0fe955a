/*
 * Tests for JsonsHelper's three readers. Each parses a sample JSON file from the test resources
 * into RemediationJson, OverviewJson or DcJson and checks field values. The expected values are
 * tied to those sample files, so editing a resource means updating the matching assertions.
 */
using DataCollection.Helper;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace DataCollection.Tests.Helper
{
    [TestClass]
    public class JsonHelperTest
    {
        [TestMethod]
        public void DeserializeForensicsRemediationTest()
        {
            //Arrange
            //Act
            var mfJson = JsonsHelper.DeserializeForensicsRemediation(@"Tests/Resources/mf_json.js");

            //Assert
            Assert.AreEqual(6, mfJson.remediationFiles.Count);
            // Only the first of the six entries is checked field by field, and its res and src are
            // expected to be empty strings.
            Assert.AreEqual(@"c:\windows\system32\windowspowershell\v1.0\powershell.exe", mfJson.remediationFiles[0].file_path);
            Assert.AreEqual(@"f7722b62b4014e0c50adfa9d60cafa1c", mfJson.remediationFiles[0].md5);
            Assert.AreEqual(@"Termination disabled in policy", mfJson.remediationFiles[0].remediation);
            Assert.AreEqual(@"Trusted", mfJson.remediationFiles[0].reputation);
            Assert.AreEqual(@"", mfJson.remediationFiles[0].res);
            Assert.AreEqual(@"", mfJson.remediationFiles[0].src);

        }

        [TestMethod]
        public void DeserializeForensicsOverviewTest()
        {
            //Arrange
            //Act
            var overviewJson = JsonsHelper.DeserializeForensicsOverview(@"Tests/Resources/malmeta_json.js");

            //Assert
            Assert.AreEqual(@"sample.example", overviewJson.domain_name);
            // All five OverviewJson fields are compared, so a key that fails to map would show up
            // here as a mismatch against the expected text.
            Assert.AreEqual(@"XXX", overviewJson.machine_name);
            Assert.AreEqual(@"c:\windows\secoh-qad.dll", overviewJson.trigger);
            Assert.AreEqual(@"Fabrikam Forensics API", overviewJson.trigger_app);
            Assert.AreEqual(@"qwerasdfzxcv", overviewJson.user_name);
        }

        /// <summary>
        /// DcJson has a single field, so this one assertion covers the whole parsed object.
        /// </summary>
        [TestMethod]
        public void DeserializeDataCollectionTest()
        {
            //Arrange
            //Act
            var dcJson = JsonsHelper.DeserializeDataCollection(@"Tests/Resources/dc.js");

            //Assert
            Assert.AreEqual(@"asdf", dcJson.protection_name);
        }
    }
}
