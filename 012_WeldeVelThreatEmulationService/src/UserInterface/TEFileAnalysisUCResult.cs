/*
 * Pairs a request id with its outcome, a button press or Hidden; an unset Result equals
 * OKButtonPressed, the zero value.
 */
using System;

namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public class TEFileAnalysisUCResult
    {
        public String RequestId { get; set; }
        public TEFIleAnalysisState Result { get; set; }
    }
    
    public enum TEFIleAnalysisState
    {
        OKButtonPressed,
        ReleaseButtonPressed,
        Hidden
    }
}
