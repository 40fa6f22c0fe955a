/*
 * Checks that the remediation connector, initialized before each test, returns a non-null
 * quarantined-files result for a fixed event ID. The outcome depends on what the connector finds
 * for that ID on the machine running the test.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.Connectors;
using FType = RemediationProxyLib.Entities.TC.Consts.FileType;
using DataCollection.Parsers;
namespace DataCollectionTest.Tests
{
    [TestClass]
    public class RemediationTest
    {
        [TestInitialize]
        public void Init()
        {
            RemediationConnector.Instance.Initialize();
        }

        [TestMethod]
        public void GetQuarantinedFilesTest()
        {
            string eventId = "bc844c6b-9496-40c1-9897-4c0af803ee7f";
            if (RemediationConnector.Instance.GetQuarantinedFiles(eventId) == null)
            {
                Assert.IsTrue(false);
            }
            Assert.IsTrue(true);
        }             
    }
}
