/*
 * Event data for a detection notice, with public fields that mirror AntexIncidentInfo in
 * ExternalFunctions but carry detection and response as enums instead of raw integers.
 */
using WeldeVel.ThreatEmulation.Infrastructure.Globals;
using System;

namespace WeldeVel.ThreatEmulation.TEAntexConnector
{
    public class DetectionNotificationEventArgs : EventArgs
    {
        public Enumerations.AntexAttackType Detection;
        public uint ProcessId;
        public UInt64 ProcessCreationTime;
        public UInt64 Code;
        public string DumpPath;
        public string ProcessPath;
        public AntexResponseType Response;
        public string Details;
    }
}
