/*
 * Live upload test that sends one resource zip to the ZA server and then to the SBA server,
 * expecting both uploads to succeed. Policy.Instance.Init comes first so the internal policy,
 * which holds the upload URLs, is loaded before either server is built.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.ServersTypes;
using DataCollection.Connectors;
using DataCollection.Parsers;
using DataCollection.Entities.DataCollectionTypes;
using DataCollection.Settings;
using DataCollection.Entities.ServersTypes;
namespace DataCollectionTest
{
    [TestClass]
    public class ServerTypesTest
    {
        private const string _fileToUpload = @"Tests/Resources/testFile.zip";
        [TestMethod]
        public void UploadTest()
        {
            Policy.Instance.Init();
            EvnoNiaServer evnoNiaServer = new EvnoNiaServer();
            Assert.IsTrue(evnoNiaServer.WebUploadFile(_fileToUpload));

            SBAServer sBAServer = new SBAServer();
            // The SBA upload runs only if the ZA assert passed, since a failed assert ends the
            // test.
            Assert.IsTrue(sBAServer.WebUploadFile(_fileToUpload));
        }
    }
}
