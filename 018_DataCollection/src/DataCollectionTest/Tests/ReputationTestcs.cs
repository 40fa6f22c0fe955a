/*
 * Checks the reputation connector against the system command shell. The file at a fixed path must
 * have a trusted certificate, and a lookup by a fixed MD5 string must classify as Trusted; either
 * failure ends the test through Assert.IsTrue(false).
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.ServersTypes;
using DataCollection.Connectors;
using DataCollection.Parsers;
using DataCollection.Entities.DataCollectionTypes;
using System;
namespace DataCollectionTest.Tests
{
    [TestClass]
    public class ReputationTestcs
    {
        string cmdPath = @"C:\Windows\System32\cmd.exe";
        /// <summary>
        /// The reputation lookup uses this literal alone and never hashes the file at cmdPath, so
        /// the two checks below are independent.
        /// </summary>
        string cmdMD5 = "5746BD7E255DD6A8AFA06F7C42C1BA41";

        [TestMethod]
        public void HasTrustedCertificateTest()
        {
            // Check if the file has trusted certificate (checks the path and then the MD5)
            if (!ReputationConnector.Instance.Fr.HasTrustedCertificate(cmdPath))
            {
                Assert.IsTrue(false);
            }

            if(ReputationConnector.Instance.Fr.GetFileReputation(cmdMD5).Classification != ReputationProvider.Entities.TC.Enum.FileClassification.Trusted)
            {
                Assert.IsTrue(false);
            }
            Assert.IsTrue(true);

        }
    }
}
