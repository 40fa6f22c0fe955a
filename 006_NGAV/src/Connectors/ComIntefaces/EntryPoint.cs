/*
 * COM-visible entry point through which a native host controls the engine. Start, Stop and
 * ApplyPolicy forward directly to the shared Core.Engine.Instance.
 */
using System;
using System.Runtime.InteropServices;
using NGAV.Core;
using NGAV.Core.Reporting;

namespace NGAV.Connectors.ComIntefaces
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("528A27B2-DEED-42F9-99C5-EA8DF0974B44")]
    public class EntryPoint : IEntryPoint
    {
        public void Start()
        {
            Core.Engine.Instance.Start();
        }

        public void Stop()
        {
            Core.Engine.Instance.Stop();
        }

        public void ApplyPolicy(string policy, string policyViaExclusions)
        {
            Core.Engine.Instance.ApplyPolicy(policy, policyViaExclusions);
        }

        public void Init(IEFRCallback efrCallback)
        {
            // Init only stores the host callback for later forensics reporting; it does not start
            // the engine.
            ReporteringForensics.EFRCallback = efrCallback;
        }
    }
}
