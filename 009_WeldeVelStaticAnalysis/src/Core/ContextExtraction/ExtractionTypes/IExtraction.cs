using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes
{
    /// <summary>
    /// A single kind of extraction, producing its JSON fragment and the type name used to key it.
    /// </summary>
    internal interface IExtraction
    {
        // Parse a json for the extraction type
        string GetExtractionJson(FileInfo file);
        // Extraction type used for the json response object
        string GetTypeName();
    }
}
