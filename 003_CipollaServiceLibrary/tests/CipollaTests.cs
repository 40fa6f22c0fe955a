using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using BladeNavel;
using CipollaServiceLibrary;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SBAStub;

namespace CipollaServiceLibraryTests
{
    /// <summary>
    /// Front ends (SBAStub) and blades (BladeNavel) talking through the broker, hosted here by the
    /// host program's own code.
    /// </summary>
    [TestClass]
    public class CipollaTests
    {
        private static ServiceHost[] _hosts;

        [ClassInitialize]
        public static void Start(TestContext context)
        {
            _hosts = SBACipollaSrvHost.Program.Open();
        }

        [ClassCleanup]
        public static void Stop()
        {
            foreach (ServiceHost host in _hosts)
            {
                host.Abort();
            }
        }

        /// <summary>
        /// Records what reaches a front end or a blade; GetPolicy answers with Rc and Data.
        /// </summary>
        private class Peer : ISBAStubCallback, IBladeNavelCallback
        {
            public readonly BlockingCollection<string> Got = new BlockingCollection<string>();
            public int Rc;
            public string Data;

            public void OnBladeConnected(int BladeID) { Got.Add("connected " + BladeID); }
            public void OnStatusReceived(string StatusXML) { Got.Add("status " + StatusXML); }
            public int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData)
            {
                policyData = Data;
                policyMetaData = "meta " + PolicyID;
                return Rc;
            }
            public void SetPolicy(int PolicyID, string policyData, string policyMetaData) { Got.Add("policy " + PolicyID + " " + policyData + " " + policyMetaData); }
            public void OnAskingForInitialStatus() { Got.Add("ask status"); }
            public void OnCommandReceived(string CommandXML) { Got.Add("command " + CommandXML); }
            public void OnIncidentReported(string IncidentXML) { Got.Add("incident " + IncidentXML); }

            public void Expect(string what)
            {
                string got;
                Assert.IsTrue(Got.TryTake(out got, 10000), "nothing came, expected " + what);
                Assert.AreEqual(what, got);
            }

            public void ExpectNothing()
            {
                string got;
                Assert.IsFalse(Got.TryTake(out got, 1000), "unexpected " + got);
            }
        }

        private static SBAStub.SBAStub FrontEnd(Peer peer)
        {
            SBAStub.SBAStub stub = new SBAStub.SBAStub();
            stub.SetCallback(peer);
            stub.RegisterSBAStub("test");
            // Registration is one-way and nothing answers it, so give the broker time to store it.
            Thread.Sleep(500);
            return stub;
        }

        private static BladeNavel.BladeNavel Blade(Peer peer, int id)
        {
            BladeNavel.BladeNavel blade = new BladeNavel.BladeNavel();
            blade.SetCallback(peer);
            blade.RegisterBlade(id);
            return blade;
        }

        [TestMethod]
        public void RegisteredBladeIsAnnouncedAndAGoneBladeIsDropped()
        {
            Peer fe = new Peer(), gone = new Peer(), stays = new Peer();
            SBAStub.SBAStub stub = FrontEnd(fe);
            BladeNavel.BladeNavel goneBlade = Blade(gone, 21);
            fe.Expect("connected 21");
            int registered = DataStorage.Blades.Length;
            goneBlade.UnregisterBlade();
            BladeNavel.BladeNavel blade = Blade(stays, 22);
            fe.Expect("connected 22");

            stub.SendCommand("<a/>");
            stays.Expect("command <a/>");
            gone.ExpectNothing();
            stub.SendCommand("<b/>");
            stays.Expect("command <b/>");
            Assert.IsTrue(DataStorage.Blades.Length <= registered, "the gone blade is still registered");
            blade.UnregisterBlade();
            stub.UnregisterSBAStub();
        }

        [TestMethod]
        public void PolicyAndCommandReachEveryBlade()
        {
            Peer fe = new Peer(), one = new Peer(), two = new Peer();
            SBAStub.SBAStub stub = FrontEnd(fe);
            BladeNavel.BladeNavel first = Blade(one, 31);
            fe.Expect("connected 31");
            BladeNavel.BladeNavel second = Blade(two, 32);
            fe.Expect("connected 32");

            stub.SetPolicy(7, "<policy/>", "<meta/>");
            stub.SendCommand("<scan/>");
            foreach (Peer blade in new[] { one, two })
            {
                blade.Expect("policy 7 <policy/> <meta/>");
                blade.Expect("command <scan/>");
            }
            first.UnregisterBlade();
            second.UnregisterBlade();
            stub.UnregisterSBAStub();
        }

        [TestMethod]
        public void BladeGetsTheFrontEndsPolicyAnswer()
        {
            Peer fe = new Peer { Rc = 5, Data = "<policy id=\"9\"/>" }, peer = new Peer();
            SBAStub.SBAStub stub = FrontEnd(fe);
            BladeNavel.BladeNavel blade = Blade(peer, 41);
            fe.Expect("connected 41");

            string data = "old", meta = null;
            Assert.AreEqual(5, blade.GetPolicy(9, ref data, ref meta));
            Assert.AreEqual("<policy id=\"9\"/>", data);
            Assert.AreEqual("meta 9", meta);
            blade.UnregisterBlade();
            stub.UnregisterSBAStub();
        }

        [TestMethod]
        public void StatusReachesEveryFrontEndAndStatusRequestReachesBlades()
        {
            Peer fe1 = new Peer(), fe2 = new Peer(), peer = new Peer();
            SBAStub.SBAStub stub1 = FrontEnd(fe1), stub2 = FrontEnd(fe2);
            BladeNavel.BladeNavel blade = Blade(peer, 51);
            fe1.Expect("connected 51");
            fe2.Expect("connected 51");

            stub1.AskForInitialStatus();
            peer.Expect("ask status");
            blade.SendStatus("<status/>");
            fe1.Expect("status <status/>");
            fe2.Expect("status <status/>");
            blade.UnregisterBlade();
            stub1.UnregisterSBAStub();
            stub2.UnregisterSBAStub();
        }

        [TestMethod]
        public void IncidentReachesOnlyTheEfrBlade()
        {
            Peer fe = new Peer(), other = new Peer(), efr = new Peer();
            SBAStub.SBAStub stub = FrontEnd(fe);
            BladeNavel.BladeNavel otherBlade = Blade(other, 61);
            fe.Expect("connected 61");
            BladeNavel.BladeNavel efrBlade = Blade(efr, (int)CipollaDefs.BladeID.BLADE_EFR);
            fe.Expect("connected " + (int)CipollaDefs.BladeID.BLADE_EFR);

            otherBlade.ReportIncident("<incident/>");
            efr.Expect("incident <incident/>");
            other.ExpectNothing();
            otherBlade.UnregisterBlade();
            efrBlade.UnregisterBlade();
            stub.UnregisterSBAStub();
        }

        [TestMethod]
        public void MessageTypeIsTheRootElementAndMalformedXmlThrows()
        {
            Assert.AreEqual("status", new BladeNavel.BladeNavel().GetMessageType("<?xml version=\"1.0\"?><status><x/></status>"));
            Assert.AreEqual("policy", new SBAStub.SBAStub().GetMessageType("<policy/>"));
            Assert.ThrowsException<XmlException>(() => new SBAStub.SBAStub().GetMessageType("<policy"));
        }
    }
}
