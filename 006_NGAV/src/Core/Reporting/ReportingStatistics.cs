/*
 * Writes each detection's KibanaJson to disk and posts it as telemetry. Init reads the package
 * version from the registry into the static PkgVersion, which Send adds to every telemetry record.
 * For rules that are not telemetry-only, Send saves indented JSON under the incident's folder,
 * then posts the metadata and the joined detection tree lines.
 */
using Newtonsoft.Json;
using NGAV.Connectors.ComIntefaces;
using NGAV.Const;
using NGAV.Core.Reporting.Information;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Tool.AutomationEnvironment;
using System;
using System.IO;

namespace NGAV.Core.Reporting
{

    public class ReportingStatistics
    {
        private static Type _source = typeof(ReportingStatistics);

        public static string PkgVersion { get; set; }

        public static void Init()
        {
            // PkgVersion is reset first, so it is empty rather than null when the registry read
            // fails or returns nothing; until Init runs, Send passes null.
            PkgVersion = String.Empty;

            try
            {
                PkgVersion = HelperRegistry.ReadSoftwareRegistryKeyValue(Constants.PkgData, Constants.PkgDataUpdateVersion);

                if (String.IsNullOrEmpty(PkgVersion))
                {
                    PkgVersion = String.Empty;
                }
            }
            catch (Exception e)
            {
                string comment = "Failed to query registry for pkg version";
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, comment);
            }
        }

        public static void Send(ForensicsEvent forensicsEvent)
        {
            try
            {
                // Built before the protection type check, so an exception in KibanaJson, such as
                // one from empty tree descriptions, skips both the file and the telemetry.
                KibanaJson detectionForKibana = new KibanaJson(forensicsEvent);

                JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeHtml,
                    Formatting = Newtonsoft.Json.Formatting.Indented
                };

                if (forensicsEvent.Metadata.ProtectionType != ProtectionTypeEx.TelemetryReport)
                {
                    string detectionForKibanaString = JsonConvert.SerializeObject(detectionForKibana, jsonSettings);
                    // The path is a folder, ForensicsEventDirectory\<incidentId>\<Json>.
                    // CreateDirectory builds any missing levels and does nothing if the folder
                    // exists. The file named by Constants.SignatureInfojson is then written inside
                    // it, replacing any earlier copy.
                    string jsonPath = Path.Combine(Constants.ForensicsEventDirectory, forensicsEvent.incidentId, Constants.Json);
                    Directory.CreateDirectory(jsonPath);
                    File.WriteAllText(Path.Combine(jsonPath, Constants.SignatureInfojson), detectionForKibanaString);
                    AutomationEnvironmentActions.UpdateDetection(detectionForKibanaString);
                }

                // Lines are joined with "#Ps#, ", so ["a", "b"] becomes "a#Ps#, b".
                string detectionTree = String.Join("#Ps#, ", detectionForKibana.detectionTree);

                ReporteringTelemetry.PostTelemetry(TelemetryInformation.Detection, Constants.EnvironmentType, JsonConvert.SerializeObject(forensicsEvent.Metadata, jsonSettings), forensicsEvent.EnforcementType.ToString(),
                    forensicsEvent.incidentId, String.Empty, PkgVersion, detectionTree);
            }
            catch (Exception e)
            {
                string comment = String.Format("Faild to report a detection to kibana for Rule info:: {0}", forensicsEvent.Metadata);
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, comment);
            }
        }
    }
}
