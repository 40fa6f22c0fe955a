using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.StaticAnalysis.Helper;

namespace WeldeVel.StaticAnalysis.Const
{
    /// <summary>
    /// This class hols constants that are relevante to the StaticAlaysis internaly only.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Returned when StaticAlaysis verdict evaluation complete succesfully.
        /// </summary>
        public static int MODEL_ERROR_CODE_SUCCESS = 0;
        /// <summary>
        /// Returned when StaticAlaysis verdict evaluation have failed and should be ignored.
        /// </summary>
        public static int MODEL_ERROR_CODE_FAILED = 999;

        /// <summary>
        /// Name under which this engine's detections are reported. It is a mutable static field, so
        /// any assignment changes it for every caller.
        /// </summary>
        public static string ProtectionName = "Gen.ML.SA";
               
    
        
    }
}
