/*
 * Hands a finished ForensicsEvent to forensics collection. It logs the event's fields, then passes
 * the root pid keys, paths, incident id, rule name and description, malware details, confidence
 * and severity to TriggerIncident on the static EFRCallback. Any exception, including one from an
 * unset callback, is caught and sent to ReporteringTelemetry rather than thrown to the caller.
 */
using Newtonsoft.Json;
using NGAV.Connectors.ComIntefaces;
using EPNetUtils.Helper;
using NGAV.Logging;
using NGAV.Const;
using System;

namespace NGAV.Core.Reporting
{
    public class ReporteringForensics
    {
        private static Type _source = typeof(ReporteringForensics);

        /// <summary>
        /// Static and shared by all calls; it must be assigned before TriggerForensicsAnalysis
        /// runs, otherwise each call fails with a NullReferenceException that is caught and
        /// reported.
        /// </summary>
        public static IEFRCallback EFRCallback { get; set; }

        public static void TriggerForensicsAnalysis(ForensicsEvent forensicsEvent)
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, _source, @"  NGAV Triggering EFR: 
                    RootsPidCreationTime: {0}
                    RootsPaths: {1}
                    EnforcementType: {2}
                    EnforcementAction: {3}
                    ComponentType: {4},
                    SignatureName: {5},
                    MalwareCategorie: {6},
                    MalwareFamilies {7},
                    DetectionConfidence: {8},
                    DetectionSaverity: {9},
                    IncidentId: {10}",
                    forensicsEvent.RootsPidCreationTime,
                    forensicsEvent.RootsPaths,
                    forensicsEvent.EnforcementType.ToString(),
                    forensicsEvent.EnforcementAction.ToString(),
                    EnumHelper.GetEnumDescription(forensicsEvent.ComponentType),
                    forensicsEvent.Metadata.name,
                    forensicsEvent.MalwareCategory,
                    forensicsEvent.MalwareFamily,
                    forensicsEvent.DetectionConfidence.ToString(),
                    forensicsEvent.DetectionSaverity.ToString(),
                    forensicsEvent.incidentId);

                // The enforcement type goes out lowercased and the component type as its enum
                // description, while confidence and severity use their plain enum names.
                EFRCallback.TriggerIncident(forensicsEvent.RootsPidCreationTime, forensicsEvent.EnforcementType.ToString().ToLower(),
                    EnumHelper.GetEnumDescription(forensicsEvent.ComponentType), forensicsEvent.RootsPaths, forensicsEvent.incidentId,
                    forensicsEvent.Metadata.name, forensicsEvent.MalwareCategory, forensicsEvent.MalwareAction, forensicsEvent.MalwareFamily,
                    forensicsEvent.DetectionConfidence.ToString(), forensicsEvent.DetectionSaverity.ToString(), forensicsEvent.Metadata.description
                    );

            }
            catch (Exception e)
            {
                // Metadata is formatted through its ToString, so what appears in the comment
                // depends on RuleMetadata.
                string comment = string.Format("Failed to report a detection to forensics for Rule info: {0}",
                forensicsEvent.Metadata);
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, comment);
            }
        }
    }
}
