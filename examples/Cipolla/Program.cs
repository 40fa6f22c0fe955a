using System;
using System.Threading;
using BladeNavel;
using CipollaServiceLibrary;
using SBAStub;

namespace CipollaExample
{
    /// <summary>
    /// A front end and an EFR blade in one process, talking through a running broker; each prints
    /// what reaches it.
    /// </summary>
    class Program : ISBAStubCallback, IBladeNavelCallback
    {
        public void OnBladeConnected(int BladeID) { Console.WriteLine("front end: OnBladeConnected({0})", BladeID); }
        public void OnStatusReceived(string StatusXML) { Console.WriteLine("front end: OnStatusReceived {0}", StatusXML); }
        public int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData)
        {
            Console.WriteLine("front end: GetPolicy({0}), answers 0", PolicyID);
            policyData = "<policy id=\"" + PolicyID + "\"/>";
            policyMetaData = "<meta/>";
            return 0;
        }

        public void SetPolicy(int PolicyID, string policyData, string policyMetaData) { Console.WriteLine("blade: SetPolicy({0}) {1} {2}", PolicyID, policyData, policyMetaData); }
        public void OnAskingForInitialStatus() { Console.WriteLine("blade: OnAskingForInitialStatus"); }
        public void OnCommandReceived(string CommandXML) { Console.WriteLine("blade: OnCommandReceived {0}", CommandXML); }
        public void OnIncidentReported(string IncidentXML) { Console.WriteLine("blade: OnIncidentReported {0}", IncidentXML); }

        static void Step(string what)
        {
            Thread.Sleep(500);
            Console.WriteLine("-- " + what);
        }

        static void Main()
        {
            Program host = new Program();
            SBAStub.SBAStub frontEnd = new SBAStub.SBAStub();
            frontEnd.SetCallback(host);
            frontEnd.RegisterSBAStub("example");
            BladeNavel.BladeNavel blade = new BladeNavel.BladeNavel();
            blade.SetCallback(host);
            Step("blade registers as EFR");
            blade.RegisterBlade((int)CipollaDefs.BladeID.BLADE_EFR);
            Step("front end pushes a policy, a command and asks for status");
            frontEnd.SetPolicy(7, "<policy id=\"7\"/>", "<meta/>");
            frontEnd.SendCommand("<command name=\"scan\"/>");
            frontEnd.AskForInitialStatus();
            Step("blade sends status");
            blade.SendStatus("<status state=\"on\"/>");
            Step("blade asks for its policy");
            string data = null, meta = null;
            int rc = blade.GetPolicy(7, ref data, ref meta);
            Console.WriteLine("blade: GetPolicy(7) = {0} {1} {2}", rc, data, meta);
            Step("blade reports an incident");
            blade.ReportIncident("<incident id=\"1\"/>");
            Step("message types");
            Console.WriteLine("GetMessageType = {0}", blade.GetMessageType("<status state=\"on\"/>"));
            try
            {
                frontEnd.GetMessageType("<status");
            }
            catch (Exception exc)
            {
                Console.WriteLine("GetMessageType of malformed XML: {0}", exc.GetType().Name);
            }
            blade.UnregisterBlade();
            frontEnd.UnregisterSBAStub();
            Thread.Sleep(500);
        }
    }
}
