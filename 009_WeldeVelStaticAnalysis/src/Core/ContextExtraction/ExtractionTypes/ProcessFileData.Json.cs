using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes
{
    internal partial class ProcessFileData
    {
        /// <summary>
        /// Name and path of the process that created the file; both null when it is not known.
        /// </summary>
        public string GetExtractionJson(FileInfo file)
        {
            var process = file.CreatingProcess;
            var data = new ProcessDataJson()
            {
                ProcessName = process == null ? null : System.IO.Path.GetFileName(process.ProcessPath),
                ProcessPath = process == null ? null : process.ProcessPath
            };
            string extractionJson = "";
            JsonHelper.TrySerialize(data, ref extractionJson, true);
            return extractionJson;
        }
    }
}
