/*
 * Gives each detection source a display label through StringAttribute; labels differ from member
 * names, e.g. BrowserExtension reads "HTTP Emulation".
 */
using EPNetUtils.Attribute;

namespace WeldeVel.ThreatEmulation.Service.Reporting
{
    public enum DetectionSource
    {
        [StringAttribute("File System Emulation")]
        ThreatEmulation,

        [StringAttribute("HTTP Emulation")]
        BrowserExtension,

        [StringAttribute("Generic")]
        AntiExploit,
        [StringAttribute("File Analysis Algorithms")]
        StaticAnalysis
    }
}
