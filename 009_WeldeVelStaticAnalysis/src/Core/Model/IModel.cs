using WeldeVel.StaticAnalysis.Const;

namespace WeldeVel.StaticAnalysis.Core.Model
{
    /// <summary>
    /// Wraps the feature extractor and the predictor: features are extracted first, and that JSON
    /// is then passed to GetVerdict.
    /// </summary>
    public interface IModel
    {
        // Calculate model verdict from the generated features
        ModelVerdictResponse GetVerdict(string featureExtractionJson);
        // Extract model features
        void ExtractFeatures(string filePath, ref string output, ref int errorCode, ref string opaueStr);
        // Start the model
        bool Start();
        // Stop the model
        void Stop();
        // Get model version
        ModelVersion GetModelVersion();
    }
}
