using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CmnTelem;
using DradeTiaTests;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json;

namespace CmnTelemTests
{
    public enum SubType { Startup }

    /// <summary>
    /// The smallest telemetry of a product: a fixed context and one data-lake sink.
    /// </summary>
    public class ProductTelemetry : CTelemetry<SubType>
    {
        public ProductTelemetry(DatalakeSink<SubType> sink) { m_Sinks = new ITelemetrySink<SubType>[] { sink }; }
        protected override string UserName { get { return "user"; } }
        protected override string DeviceId { get { return "device-1"; } }
        protected override string SKU { get { return "sku"; } }
        protected override string OS { get { return "Linux"; } }
        protected override string Architecture { get { return "x64"; } }
        protected override string OEM { get { return "oem"; } }
        protected override string VersionStr { get { return "1.2.3"; } }
    }

    [TestClass]
    public class CmnTelemTests
    {
        [TestMethod]
        public void Submit_ReachesDltelWithTheRequestFields()
        {
            Assert.IsNotNull(TestSettings.Instance);
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dltel");
            string log = Path.Combine(dir, "dltel.log");
            File.Delete(log);
            string oldDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                var sink = new DatalakeSink<SubType>();
                var done = new ManualResetEvent(false);
                bool success = false;
                sink.TelemetryConfirmationHandlerEvent += (s, a) => { success = a.success; done.Set(); };

                var request = new TelemetryRequest { unique_client = "device-1", str_field1 = "say \"hi\" there", int_field1 = 7 };
                new ProductTelemetry(sink).Submit(SubType.Startup,
                    new Dictionary<Key, string> { { Key.DatalakeRequest, JsonConvert.SerializeObject(request) } });

                Assert.IsTrue(done.WaitOne(20000));
                Assert.IsTrue(success);
                string[] args = File.ReadAllLines(log)[0].Split('\t');
                CollectionAssert.Contains(args, "unique_client=device-1");
                CollectionAssert.Contains(args, "str_field1=say \"hi\" there");
                CollectionAssert.Contains(args, "int_field1=7");
                CollectionAssert.DoesNotContain(args, "ck=CK-EvnoNia");
            }
            finally
            {
                Environment.CurrentDirectory = oldDir;
            }
        }

        [TestMethod]
        public void Submit_WithoutDatalakeRequest_Throws()
        {
            Assert.IsNotNull(TestSettings.Instance);
            var sink = new DatalakeSink<SubType>();
            Assert.ThrowsException<ArgumentException>(() =>
                sink.Submit(SubType.Startup, new Dictionary<Key, string> { { Key.Success, "true" } }));
        }
    }
}
