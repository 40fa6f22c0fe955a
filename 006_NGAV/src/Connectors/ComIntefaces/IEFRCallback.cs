/*
 * COM interface the host implements and hands over through EntryPoint.Init; TriggerIncident passes
 * every incident field, including level-like ones, as plain strings.
 */
using System.Runtime.InteropServices;

namespace NGAV.Connectors.ComIntefaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FB0D7649-CBE1-4209-B979-579014F84D6F")]
    public interface IEFRCallback
    {
        void TriggerIncident(string pidCreationTime, string mode, string componentType, string path, string IncidentID, string ProtectionType, string MalwareCategory,
            string MalwareAction, string MalwareFamilie, string DetectionConfidence, string DetectionSaverity, string description);

        void TriggerSalPostConfig();
    }
}
