using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction
{
    /// <summary>
    /// Builds the file context JSON used for prediction. The error code is returned through a ref
    /// parameter instead of an exception.
    /// </summary>
    public interface IContextExtractor
    {
        // Return a json data for the blender with the file information
        void GetContext(FileInfo file, ref string outputjson, ref int errorCode);
        // When policy has changed make the proper updates
        void OnPolicyChanged(SAPolicy policy);
    }
}
