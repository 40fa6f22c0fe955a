/*
 * Callbacks an engine receives for file detections, extracted files, phishing events and info log
 * entries; NotifyTeEvent's debug flag defaults to false.
 */
using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.ThreatEmulation.Infrastructure.IEngine
{
    public interface IEngine
    {
        void NotifyTeEvent(MaliciousFromExtensionFileInfo mfefi, bool isDebugMode = false);
        void NotifyTexEvent(ExtractedFromExtensionFileInfo efi);
        void NotifyZeroPhishingEvent(global::File.ExtractedFromExtensionPhishingInfo efi);
        void NotifyInfoLogEvent(string reason, string desctiption); 
    }
}
