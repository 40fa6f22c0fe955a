/*
 * Gives the engine an IEFRCallback whose incident and post-config callbacks do nothing, so tests
 * can start the engine without anything reacting to detections.
 */
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Logging;

namespace NGAV.UnitTests
{
    public class EngineCalllbackForUnitTests : IEFRCallback
    {

        public void TriggerIncident(string pidCreationTime, string mode, string componentType, string path, string IncidentID, string ProtectionType, string MalwareCategory, string MalwareAction, string MalwareFamilie, string DetectionConfidence, string DetectionSaverity, string description)
        {

        }

        public void TriggerSalPostConfig()
        {
        }
    }
}
