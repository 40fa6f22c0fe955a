/*
 * Soak test driving the data collection entry point through its public interface: the test method
 * calls Start, waits ten minutes and repeats. PushPolicy and Stop wrap the other interface calls,
 * but the test method does not call them.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.ServersTypes;
using DataCollection.Connectors;
using DataCollection.Parsers;
using DataCollection.Entities.DataCollectionTypes;
using System.Threading;
using System;
using DataCollection.ComInterface;
using DataCollection.Settings;

namespace DataCollectionTest
{
    [TestClass]
    public class ExternalOperationTest
    {
        /// <summary>
        /// One entry point instance serves every call in this test instance, so repeated Start
        /// calls act on the same object.
        /// </summary>
        private IDataCollectionEntryPoint iDataCollectionEntryPoint = new DataCollectionEntryPoint();
        [TestMethod]
        [Ignore("An endless soak loop (Start every 10 minutes); it never ends.")]
        public void StartAndStopAppTest()
        {
            while(true)
            {
                Start();
                Thread.Sleep(TimeSpan.FromMinutes(10));
            }
        }

        private void Start()
        {
            iDataCollectionEntryPoint.Start();
        }
        private void PushPolicy()
        {
            // IsDebug is set on the shared Policy before an empty string is pushed as the policy.
            Policy.Instance.IsDebug = true;
            iDataCollectionEntryPoint.PushPolicy(string.Empty);
        }

        private void Stop()
        {
            iDataCollectionEntryPoint.Stop();
        }
    }
}
