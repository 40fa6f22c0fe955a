/*
 * Runs the steps that follow a detection in a fixed order: statistics, then forensics, then the
 * user interface notice and remediation. The rule's protection type and the event's enforcement
 * type decide how far it goes.
 */
using NGAV.Const;
using NGAV.Core.Reporting.Information;
using NGAV.Logging;
using System;

namespace NGAV.Core.Reporting
{
    public class ReportingDetection
    {
        private static Type _source = typeof(ReportingDetection);

        public static void Send(ForensicsEvent forensicsEvent)
        {
            try
            {
                // Statistics go out for every detection, including telemetry-only rules that stop
                // right after. ReportingStatistics.Send catches its own errors, so a failure there
                // does not block the later steps.
                ReportingStatistics.Send(forensicsEvent);

                // check if we should update the forensics overwatch
                if (forensicsEvent.Metadata.ProtectionType == ProtectionTypeEx.TelemetryReport)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "Skipping reporting to EFR due to ProtectionType: {0} for rule Name: {1}",
                        forensicsEvent.Metadata.ProtectionType.ToString(),
                        forensicsEvent.Metadata.name);
                    return;
                }

                ReporteringForensics.TriggerForensicsAnalysis(forensicsEvent);

                // Silent enforcement still reaches forensics above but skips the notice and
                // remediation.
                if (forensicsEvent.EnforcementType == EnforcementType.Silent)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "Skipping remediation for rule Name: {0}, due to silent mode", forensicsEvent.Metadata.name);
                    return;
                }

                // Notify UI of event in order to show the msg window
                Connectors.UserInterface.UserInterfaceBridge.Instance.UiBridge.NotifyMaliciousFile(forensicsEvent);

                // Runs only after the UI notice returns; if NotifyMaliciousFile throws,
                // remediation is skipped and the error is reported below.
                Enforcement.Remediation.Instance.Enforce(forensicsEvent);
            }
            catch (Exception e)
            {
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, String.Format("Failed Reporting a Detection for rule : {0}", forensicsEvent.Metadata.name));
            }
        }

    }
}
