/*
 * Runs the periodic collect once through the PostCollection singleton; the test passes unless that
 * call throws.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.Entities;
using DataCollection.Settings;
namespace DataCollectionTest.Tests
{
    [TestClass]
    public class PostCollectionTest
    {
        [TestMethod]
        public void ParserTest()
        {
            PostCollection.Instance.RunPeriodicCollect();
            Assert.IsTrue(true);

        }
    }
}
