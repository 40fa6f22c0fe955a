/*
 * Turns detection results into outbound reports: forensics incident requests to the DAF bridge,
 * log-server events, report uploads, telemetry and UI refreshes. Forensics triggering is
 * asynchronous: the public TriggerForensicsAnalysis packs its arguments into a TriggerParams and
 * queues the object-typed overload, which checks policy and then runs
 * TriggerForensicsAnalysisAnyway with retries. The Send* methods run on the caller's thread. Each
 * of them picks a log type and fills it from the file or phishing info, calls SendDataToLogServer,
 * and in some cases also posts telemetry or uploads a report payload. The only shared state is the
 * static callback and log source, and policy is read through SettingsProvider at call time.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Service.Engine;
using WeldeVel.ThreatEmulation.Service.Database;
using WeldeVel.ThreatEmulation.Service;
using WeldeVel.ThreatEmulation.Service.DAF;
using WeldeVel.ThreatEmulation.Service.UserInterface;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetDAF;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper;
using TelemetryTypes = WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;

namespace WeldeVel.ThreatEmulation.Service.Reporting
{
internal static class EventReporter
{
    #region Private Members

    // Static Members
    private static System.Type _source = typeof(EventReporter);
    /// <summary>
    /// Cached delegate bound to the private object overload, so each queued trigger reuses one
    /// WaitCallback instead of allocating a new one per call.
    /// </summary>
    private static readonly WaitCallback _triggerWc = new WaitCallback(TriggerForensicsAnalysis);

    /// <summary>
    /// Carries the three trigger arguments through the single object state that a WaitCallback
    /// accepts. The private overload rejects any other state type.
    /// </summary>
    private class TriggerParams
    {
        public MaliciousFileInfo Mfi { get; set; }
        public ForensicsDetectionMode DetecionMode { get; set; }
        public DetectionSource DetectionSource { get; set; }
    }
    #endregion

    #region Public Static Methods

    /// <summary>
    /// Returns as soon as the work item is queued, so the caller never waits on DAF retries or
    /// sleeps. The policy switch is read later on the worker thread, not here.
    /// </summary>
    public static void TriggerForensicsAnalysis(MaliciousFileInfo mfi, DetectionSource detectionSourse = DetectionSource.ThreatEmulation, ForensicsDetectionMode detecionMode = ForensicsDetectionMode.None)
    {
        ThreadingUtilities.QueueNonThrowingWorkItem(_triggerWc, new TriggerParams() { Mfi = mfi, DetectionSource = detectionSourse, DetecionMode = detecionMode });
    }

    #endregion

    #region Private Static Methods

    /// <summary>
    /// Worker-thread body. The policy flag is checked at run time, so turning
    /// StartForensicsAnalysis off after queuing still suppresses the trigger.
    /// </summary>
    private static void TriggerForensicsAnalysis(object state)
    {
        if (state == null || !(state is TriggerParams)) {
            throw new ArgumentException("Argument ref is null or wrong type");
        }

        if (SettingsProvider.Instance.StaticPolicy.StartForensicsAnalysis == false)
            return;

        // Any exception from building or sending the incident is logged and reported as a
        // stability exception instead of propagating out of the work item.
        try {
            TriggerForensicsAnalysisAnyway(state as TriggerParams);
        } catch (Exception e) {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, e);
            DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.StabilityExceptionPid);
        }
    }

    /// <summary>
    /// Builds the incident fields and an XML customData document from the trigger params, then
    /// calls DAFBridge.ReportIncident up to TryTriggerAnalysisCount times until it returns true.
    /// </summary>
    private static void TriggerForensicsAnalysisAnyway(TriggerParams tp)
    {
        var isFromExtension = (tp.DetectionSource == DetectionSource.BrowserExtension);
        var isFromAntex = (tp.DetectionSource == DetectionSource.AntiExploit);

        // The subtype casts are only attempted for the matching source. Later branches read mfei
        // and antexfi only under the same isFromExtension and isFromAntex conditions.
        MaliciousFromExtensionFileInfo mfei = null;
        if (tp.DetectionSource == DetectionSource.BrowserExtension) {
            mfei = tp.Mfi as MaliciousFromExtensionFileInfo;
        }

        MaliciousFromAntexFileInfo antexfi = null;
        if (isFromAntex) {
            antexfi = tp.Mfi as MaliciousFromAntexFileInfo;
        }

        // From DAF
        // incidentID
        var incidentID = tp.Mfi.IncidentId.ToString();

        //incidentType
        var incidentType = ForensicsincidentType.Download;

        // File calculation
        // maliciousFilePath
        string maliciousFilePath = null;
        // Indicator data depends on the source: the download URL for extension events, and the
        // file path otherwise. For anti-exploit events PidCreationTime replaces the path when it
        // is non-empty, and indicatorType below then becomes "APid" instead of "File".
        if (isFromExtension) {
            maliciousFilePath = mfei.FileUrl;
        } else if (isFromAntex) {
            maliciousFilePath = string.IsNullOrEmpty(antexfi.PidCreationTime) ? tp.Mfi.Path : antexfi.PidCreationTime;
        } else {
            maliciousFilePath = tp.Mfi.Path;
        }

        //indictatorType
        string indicatorType = null;
        if (isFromExtension) {
            indicatorType = "Url";
        } else if (isFromAntex) {
            indicatorType = (string.IsNullOrEmpty(antexfi.PidCreationTime)) ? "File" : "APid";
        } else {
            indicatorType = "File";
        }

        // action (prevent/detect)
        var action = (isFromExtension) ? "Prevent" : "Detect";

        // protectionName
        var protectionName = tp.Mfi.GetProtectionName;

        // TimeStamp + HitCount (Set by DAF)
        var timeStamp = (isFromExtension) ? Convert.ToInt64(mfei.EventTime.ToUnixTime()) : Convert.ToInt64(DateTimeExtensions.ToUnixTime(DateTime.Now));
        // Extension events carry their own EventTime and a hit count of 1. All other sources stamp
        // the current local time as Unix time and pass 0.
        var hitCount = (isFromExtension) ? 1 : 0;

        // Additional static field as xml customData
        string triggeredBy;
        // Only the default (ThreatEmulation) branch fills maleactValue. Anti-exploit events take
        // MalwareAction from AttackTypeDesc in the Format call instead, and the remaining sources
        // send an empty MalwareAction.
        string maleactValue = string.Empty;
        switch (tp.DetectionSource) {
            case DetectionSource.AntiExploit:
                triggeredBy = "Antex";
                break;
            case DetectionSource.BrowserExtension:
                triggeredBy = "Extension";
                break;
            case DetectionSource.StaticAnalysis:
                triggeredBy = "StaticAnalysis";
                break;
            default:
                triggeredBy = "ThreatEmulation";
                maleactValue = tp.Mfi.MalwareAction;
                break;
        }

        // The numbered placeholders are filled by the string.Format call below and need not appear
        // in order. {5} is the indicator type and {1} is the indicator data. Adding an element
        // here means adding an argument at the same index below, or string.Format throws
        // FormatException. Text values from outside are XML-escaped before insertion.
        string customData = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n" +
            "\t\t\t\t\t\t\t\t\t<EFREvent>\n" +
            "\t\t\t\t\t\t\t\t\t\t<IncidentID>{0}</IncidentID>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t<IndicatorsList>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t\t<Indicator>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t\t\t<IndicatorType>IndicatorType::{5}</IndicatorType>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t\t\t<IndicatorData>{1}</IndicatorData>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t\t</Indicator>\n" +
            "\t\t\t\t\t\t\t\t\t\t\t</IndicatorsList>\n" +
            "\t\t\t\t\t\t\t\t\t\t<IncidentConfidence>Confidence::{2}</IncidentConfidence>\n" +
            "\t\t\t\t\t\t\t\t\t\t<Severity>{10}</Severity>\n" +
            "\t\t\t\t\t\t\t\t\t\t<TriggeredBy>TriggerType::{6}</TriggeredBy>\n" +
            "\t\t\t\t\t\t\t\t\t\t<IncidentTime>{3}</IncidentTime>\n" +
            "\t\t\t\t\t\t\t\t\t\t<Action>{4}</Action>\n" +
            "\t\t\t\t\t\t\t\t\t\t<ProtectionName>{7}</ProtectionName>\n" +
            "\t\t\t\t\t\t\t\t\t\t<ProtectionType>{8}</ProtectionType>\n" +
            "                                        <MalwareAction>{9}</MalwareAction>\n" +
            "\t\t\t\t\t\t\t\t\t\t<DetectionMode>{11}</DetectionMode>\n" +
            "\t\t\t\t\t\t\t\t\t\t<MD5>{12}</MD5>\n" +
            "\t\t\t\t\t\t\t\t\t</EFREvent>";

          // Path, protection name and malware action pass through SecurityElement.Escape, so
          // characters such as '<' and '&' become entities. Other values are inserted as they are.
          // The XML Action element follows EnforcementActionRequested, which can differ from the
          // 'action' variable passed to ReportIncident. Severity is forced to High for
          // anti-exploit, and DetectionMode is left empty when the mode is None.
          string forensicsFinalMessage;
          forensicsFinalMessage = string.Format(customData,
                                                incidentID,
                                                System.Security.SecurityElement.Escape(maliciousFilePath),
                                                tp.Mfi.VerdictConfidence,
                                                timeStamp,
                                               (tp.Mfi.EnforcementActionRequested == FileInfo.EnforcementActionEnum.Prevent) ? "Prevent" : "Detect",
                                                indicatorType,
                                                triggeredBy,
                                                System.Security.SecurityElement.Escape((string.IsNullOrEmpty(protectionName)) ? string.Empty : protectionName),
                                                 EnumHelper.GetEnumStringAttribute(tp.DetectionSource),
                                              (tp.DetectionSource == DetectionSource.AntiExploit) ?
                                              System.Security.SecurityElement.Escape((tp.Mfi as MaliciousFromAntexFileInfo).AttackTypeDesc) : System.Security.SecurityElement.Escape(maleactValue),
                                              (tp.DetectionSource == DetectionSource.AntiExploit) ?
                                              EnumHelper.GetEnumStringAttribute(LogConvertorSeverity.High) :
                                              EnumHelper.GetEnumStringAttribute(tp.Mfi.Severity),
                                              ((int)tp.DetecionMode != (int)ForensicsDetectionMode.None) ? (tp.DetecionMode).ToString() : "",
                                              tp.Mfi.Md5);


        // Retry loop with a growing back-off. retryCount accumulates 1000 ms times
        // TriggerWaitIncreaseBy per failure. For example, with TriggerWaitIncreaseBy = 2 the
        // failures sleep 2000, 4000 and then 6000 ms. ReportIncident gets "N/A" for an empty
        // protection name, while the XML carries an empty string.
        var retVal = false; var retryCount = 0;
        for (int i = 0; i < SettingsProvider.Instance.StaticPolicy.TryTriggerAnalysisCount.Value; i++) {
            retVal = DAFWrapper.Instance.DAFBridge.ReportIncident(incidentID, incidentType, maliciousFilePath, action, string.IsNullOrEmpty(protectionName) ? "N/A" : protectionName, timeStamp, hitCount, forensicsFinalMessage);
            // Logs every attempt with its success or failure. The format indices are ordered so
            // that {7} is the result and appears first in the message.
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Call Forensics analysis parameters: DAF Output: {7}, incidentID:{0}, IncidentType:{1}, Malicious path:{2}, Action:{3}, ProtectionName:{4}, TimeStamp:{5}, HitCount:{6}", incidentID, incidentType, maliciousFilePath, action, protectionName, timeStamp, hitCount, retVal?"Success":"Fail");
            if (retVal == true) {
                return;
            } else {
                Thread.Sleep(retryCount += (1000 * SettingsProvider.Instance.StaticPolicy.TriggerWaitIncreaseBy.Value));
                continue;
            }
        }
    }

    /// <summary>
    /// Builds a ThreatExtractionLog for a file reconstructed by the browser extension, sends it to
    /// the log server, then posts extension inspection telemetry with the SHA1 and naive extension.
    /// </summary>
    public static void SendExtractionLog(ExtractedFromExtensionFileInfo efi)
    {
        var description = string.Format("{0} from ({1})", efi.GetProtectionName, efi.Name);


        // risk stays 0 if parsing fails. Enum.TryParse accepts numeric strings even for undefined
        // values, so any risk above 4 (for example 7) is clamped to Critical, and 0 to 4 map
        // straight to the enum value with that number.
        LogConvertorSeverity risk = 0;
        if(Enum.TryParse<LogConvertorSeverity>(efi.risk.ToString(), out risk)) {
            if (efi.risk>4)
              risk = LogConvertorSeverity.Critical;
        }

        var threatExtractionLog = new ThreatExtractionLog(risk, description);
        threatExtractionLog.ConfidenceLevel = VerdictConfidenceEnum.HighConfidence.ToString();
        threatExtractionLog.Action = EnumHelper.GetEnumStringAttribute(LogConvertorAction.Reconstruct);
        threatExtractionLog.ProtectionName = efi.GetProtectionName;
        threatExtractionLog.ProtectionType = efi.protection_type;
        threatExtractionLog.MalwareAction = efi.scrub_activity;
        threatExtractionLog.FileName = efi.Name;
        threatExtractionLog.FileMD5 = efi.Md5;
        threatExtractionLog.FileSha1 = efi.Sha1;
        threatExtractionLog.FileSize = efi.Size.ToString();
        threatExtractionLog.FileType = efi.GetFileType;
        threatExtractionLog.Resource = efi.FileUrl;
        threatExtractionLog.Browser = efi.Browser;
        threatExtractionLog.UserAgent = efi.UserAgent;

        // Greedy capture from "SandBlast" up to the last '(' in the user agent. For example,
        // "Mozilla SandBlast Ext (Chrome)" gives "SandBlast Ext ". When there is no match the full
        // user agent is kept. Regex.Match throws on a null UserAgent.
        var match = Regex.Match(efi.UserAgent, @"(SandBlast\s*.*)\(", RegexOptions.IgnoreCase);
        if (match.Success)
            threatExtractionLog.UserAgent = match.Groups[1].Value;

        threatExtractionLog.SendDataToLogServer();

        string dbgStr = string.Format("SHA1:{0} NAIVE:{1}", efi.Sha1, efi.NaiveExt);
        DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.TelemetryInformationFileInspectionVerdictExtension, efi.CK, "", dbgStr, efi.FileUrl,
            efi.UserAgent, efi.Browser, efi.OutputFileName, 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
    }

    /// <summary>
    /// Chooses the log builder by PhishingType. A type other than ZeroPhishing or PasswordReuse
    /// leaves the log null, so only the telemetry below is posted.
    /// </summary>
    public static void SendZeroPhishingLog(File.ExtractedFromExtensionPhishingInfo efi)
    {
        TPLogBase threatPreventionLog = null;

        //fill fields which are common to all phishing event types
        switch (efi.PhishingType)
        {
            case File.ZeroPhishingEventType.ZeroPhishing:
                threatPreventionLog = FillZeroPhishingLog(efi);
                break;

            case File.ZeroPhishingEventType.PasswordReuse:
                threatPreventionLog = FillPasswordReuseLog(efi);
                break;
        }

        //write log for ZeroPhishing event
        if (threatPreventionLog != null)
        {
            threatPreventionLog.SendDataToLogServer();
        }
        // The telemetry slot filled by 'domain' actually receives the OS version string. The URL
        // slot prefers Full_URL and falls back to Url when Full_URL is null.
        var domain = ComputerInfoHelper.ToString(ComputerInfoHelper.GetOSVersion());
        DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.TelemetryInformationPhishingVerdict, efi.CK, "", domain, efi.Full_URL ?? efi.Url,
            efi.UserAgent, efi.Browser, efi.Verdict, 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
    }

    /// <summary>
    /// A verdict equal to "clean" (any case) produces the low-severity verified log. An empty, null
    /// or any other verdict produces the high-severity blocked log.
    /// </summary>
    private static TPLogBase FillZeroPhishingLog(File.ExtractedFromExtensionPhishingInfo efi)
    {
        if (!string.IsNullOrEmpty(efi.Verdict))
        {
            if (efi.Verdict.ToLower().Equals("clean", StringComparison.CurrentCultureIgnoreCase))
                return FillCleanZeroPhishingLog(efi);
            else
                return FillMalZeroPhishingLog(efi);
        }
        else
            return FillMalZeroPhishingLog(efi);

    }

    /// <summary>
    /// Log for a site verified as clean. It sets no ProtectionName or MalwareAction, unlike the
    /// malicious variant.
    /// </summary>
    private static TPLogBase FillCleanZeroPhishingLog(File.ExtractedFromExtensionPhishingInfo efi)
    {
        //severity is low since there is no threat
        var description = string.Format("Site ({0}) was verified by Zero Phishing.", efi.Url);

        var zpLog = new ZeroPhishingLog(LogConvertorSeverity.Low, description);

        //confidence level of the verdict
        VerdictConfidenceEnum verdictConfidence = VerdictConfidenceEnum.HighConfidence;
        zpLog.ConfidenceLevel = verdictConfidence.ToString();

        LogConvertorAction action = LogConvertorAction.Detect;
        // Action defaults to Detect and becomes Prevent only when efi.Action equals "Prevent"
        // ignoring case. The same rule is repeated in the other two phishing builders.
        if (!string.IsNullOrEmpty(efi.Action) && efi.Action.Equals("Prevent", StringComparison.CurrentCultureIgnoreCase))
            action = LogConvertorAction.Prevent;

        zpLog.Action = EnumHelper.GetEnumStringAttribute(action);
        zpLog.ProtectionType = EnumHelper.GetEnumStringAttribute(efi.PhishingType);
        zpLog.Resource = efi.Url;
        zpLog.Browser = efi.Browser;
        zpLog.UserAgent = efi.UserAgent;
        zpLog.TrustedDomain = efi.Alleged_Domain;
        zpLog.AdditionalInfo = efi.Verdict;

        // Same user-agent trimming as SendExtractionLog. It must stay in step with the other
        // copies.
        var match = Regex.Match(efi.UserAgent, @"(SandBlast\s*.*)\(", RegexOptions.IgnoreCase);
        if (match.Success)
            zpLog.UserAgent = match.Groups[1].Value;

        return zpLog;
    }

    /// <summary>
    /// Log for a site judged deceptive. Confidence depends on the verdict text: empty gives Low,
    /// "possible false positive" (any case) gives Medium, and anything else gives High.
    /// </summary>
    private static TPLogBase FillMalZeroPhishingLog(File.ExtractedFromExtensionPhishingInfo efi)
    {
        //severity is high since there is a malicious
        var description = string.Format("Deceptive site ({0}) was blocked", efi.Url);

        var zpLog = new ZeroPhishingLog(LogConvertorSeverity.High, description);

        VerdictConfidenceEnum verdictConfidence = VerdictConfidenceEnum.LowConfidence;
        if (!string.IsNullOrEmpty(efi.Verdict))
        {
            if (efi.Verdict.Equals("possible false positive", StringComparison.CurrentCultureIgnoreCase))
                verdictConfidence = VerdictConfidenceEnum.MediumConfidence;
            else
                verdictConfidence = VerdictConfidenceEnum.HighConfidence;
        }

        LogConvertorAction action = LogConvertorAction.Detect;
        if (!string.IsNullOrEmpty(efi.Action) && efi.Action.Equals("Prevent", StringComparison.CurrentCultureIgnoreCase))
            action = LogConvertorAction.Prevent;

        zpLog.ConfidenceLevel = verdictConfidence.ToString();
        zpLog.Action = EnumHelper.GetEnumStringAttribute(action);
        zpLog.ProtectionName = efi.GetProtectionName;
        zpLog.ProtectionType = EnumHelper.GetEnumStringAttribute(efi.PhishingType);

        zpLog.MalwareAction = efi.violation_description;
        zpLog.Resource = efi.Url;
        zpLog.Browser = efi.Browser;
        zpLog.UserAgent = efi.UserAgent;
        zpLog.TrustedDomain = efi.Alleged_Domain;
        zpLog.AdditionalInfo = efi.Verdict;

        var match = Regex.Match(efi.UserAgent, @"(SandBlast\s*.*)\(", RegexOptions.IgnoreCase);
        if (match.Success)
            zpLog.UserAgent = match.Groups[1].Value;

        return zpLog;
    }

    /// <summary>
    /// Log for a corporate password entered on a non-corporate site. The description names
    /// Alleged_Domain, and confidence is always High.
    /// </summary>
    private static TPLogBase FillPasswordReuseLog(File.ExtractedFromExtensionPhishingInfo efi)
    {
        //Severity is Medium since this is not malware
        var description = string.Format("Corporate password ({0}) has been exposed to a non-corporate site", efi.Alleged_Domain);

        var prLog = new PasswordReuseLog(LogConvertorSeverity.Medium, description);

        //default for valid password reuse is to detect
        LogConvertorAction action = LogConvertorAction.Detect;
        if (!string.IsNullOrEmpty(efi.Action) && efi.Action.Equals("Prevent", StringComparison.CurrentCultureIgnoreCase))
            action = LogConvertorAction.Prevent;


        prLog.ConfidenceLevel = VerdictConfidenceEnum.HighConfidence.ToString();
        prLog.Action = EnumHelper.GetEnumStringAttribute(action);
        prLog.ProtectionName = efi.GetProtectionName;
        prLog.ProtectionType = EnumHelper.GetEnumStringAttribute(efi.PhishingType);

        prLog.MalwareAction = efi.violation_description;
        prLog.Resource = efi.Url;
        prLog.Browser = efi.Browser;
        prLog.UserAgent = efi.UserAgent;
        prLog.TrustedDomain = efi.Alleged_Domain;

        var match = Regex.Match(efi.UserAgent, @"(SandBlast\s*.*)\(", RegexOptions.IgnoreCase);
        if (match.Success)
            prLog.UserAgent = match.Groups[1].Value;

        return prLog;
    }

    /// <summary>
    /// Builds a source-specific event log, fills the common file fields, sends it, then uploads the
    /// summary or PDF report as a double base64 blob keyed by the TEReportGUID that this method
    /// generates. The switch covers AntiExploit, ThreatEmulation, BrowserExtension and
    /// StaticAnalysis.
    /// </summary>
    public static void SendMaliciousLog(MaliciousFileInfo mfi, DetectionSource detectionSource)
    {
        TESvc.DAF.TPFilesLogBase threatPreventionLog = null;
        string description = null;
        string protectionType = EnumHelper.GetEnumStringAttribute(detectionSource);
        switch (detectionSource) {
            case DetectionSource.AntiExploit:
                description = string.Format("An exploit attack was {0} in {1}",
                    mfi.EnforcementActionRequested == FileInfo.EnforcementActionEnum.Prevent ? "prevented" : "detected",
                    mfi.Name);

                // Anti-exploit events are always High severity, and their MalwareAction comes from
                // AttackTypeDesc on the anti-exploit subtype.
                threatPreventionLog = new AntexEventLog(LogConvertorSeverity.High, description);
                threatPreventionLog.ProtectionName = mfi.GetProtectionName;
                threatPreventionLog.MalwareAction = (mfi as MaliciousFromAntexFileInfo).AttackTypeDesc;
                (threatPreventionLog as AntexEventLog).IncidentGUID = mfi.IncidentId.ToString();

                break;
            case DetectionSource.ThreatEmulation:
                description = string.Format("Detected {0} file ({1})", mfi.ImageStatus.ToString().ToLower(), mfi.Name);

                // The TEEventLog cases raise a Low file severity to Medium. Any other severity is
                // kept.
                threatPreventionLog = new TEEventLog(mfi.Severity == LogConvertorSeverity.Low ? LogConvertorSeverity.Medium : mfi.Severity, description);
                threatPreventionLog.ProtectionName = mfi.GetProtectionName;
                threatPreventionLog.MalwareAction = mfi.MalwareAction;
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Debug, "Got AttackType from file: path '{0}', action '{1}'", mfi.Path, mfi.MalwareAction);
                (threatPreventionLog as TEEventLog).Browser = string.Empty;
                (threatPreventionLog as TEEventLog).Resource = mfi.Path;

                break;
            case DetectionSource.BrowserExtension:
                description = string.Format("Downloaded {0} file ({1})", mfi.ImageStatus.ToString().ToLower(), mfi.Name);

                threatPreventionLog = new TEEventLog(mfi.Severity == LogConvertorSeverity.Low ? LogConvertorSeverity.Medium : mfi.Severity, description);
                threatPreventionLog.ProtectionName = mfi.GetProtectionName;
                threatPreventionLog.MalwareAction = string.Empty;
                (threatPreventionLog as TEEventLog).Browser = (mfi as MaliciousFromExtensionFileInfo).Browser;
                (threatPreventionLog as TEEventLog).Resource = (mfi as MaliciousFromExtensionFileInfo).FileUrl;

                break;
            case DetectionSource.StaticAnalysis:
                description = string.Format("Endpoint File Analysis Algorithms prevented {0} file ({1})", mfi.ImageStatus.ToString().ToLower(), mfi.Name);

                threatPreventionLog = new TEEventLog(mfi.Severity == LogConvertorSeverity.Low ? LogConvertorSeverity.Medium : mfi.Severity, description);
                threatPreventionLog.ProtectionName = mfi.GetProtectionName;
                threatPreventionLog.MalwareAction = mfi.MalwareAction;
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Debug, "StaticAnalysis - Got AttackType from file: path '{0}', action '{1}'", mfi.Path, mfi.MalwareAction);
                (threatPreventionLog as TEEventLog).Browser = string.Empty;
                (threatPreventionLog as TEEventLog).Resource = mfi.Path;

                break;
        }

        // Fields that only TEEventLog carries. A fresh TEReportGUID is generated on each call and
        // is reused below as the id of the uploaded report payload. LogID is fixed at 4000.
        if (threatPreventionLog is TEEventLog) {
            (threatPreventionLog as TEEventLog).IncidentGUID = mfi.IncidentId.ToString();
            (threatPreventionLog as TEEventLog).TEReportGUID = Guid.NewGuid().ToString();

            (threatPreventionLog as TEEventLog).DetectedOn = mfi.DetectedOn;
            (threatPreventionLog as TEEventLog).AnalyzedOn = GetInspectionSite(mfi.InspectedOn);
            (threatPreventionLog as TEEventLog).Verdict = mfi.ImageStatus.ToString();
            (threatPreventionLog as TEEventLog).LogID = 4000u;
        }

        threatPreventionLog.ProtectionType = protectionType;

        threatPreventionLog.ConfidenceLevel = mfi.VerdictConfidence.ToString(); 
        threatPreventionLog.Action = mfi.EnforcementActionRequested == FileInfo.EnforcementActionEnum.Prevent ? EnumHelper.GetEnumStringAttribute(LogConvertorAction.Prevent) : EnumHelper.GetEnumStringAttribute(LogConvertorAction.Detect);
        threatPreventionLog.FileName = mfi.Name;
        threatPreventionLog.FileMD5 = mfi.Md5;
        threatPreventionLog.FileSha1 = mfi.Sha1;
        threatPreventionLog.FileSize = mfi.Size.ToString();
        threatPreventionLog.FileType = mfi.GetFileType;

        // The log is sent before the report lookup, so a missing report file never stops the event
        // itself from being logged.
        threatPreventionLog.SendDataToLogServer();

        // Fetching the report
        string reportPath = mfi.SummaryReportPath;
        // Report selection: use SummaryReportPath if it names an existing file, otherwise fall
        // back to PdfReportPath. Return without uploading when neither file exists.
        if (string.IsNullOrEmpty(mfi.SummaryReportPath) || !System.IO.File.Exists(mfi.SummaryReportPath))
        {
            if (SettingsProvider.Instance.UseNewReports)
            {
                var str = @"There is no new report to upload, trying old one";
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, str);
            }

            reportPath = mfi.PdfReportPath;
            if ((string.IsNullOrEmpty(mfi.PdfReportPath) || !System.IO.File.Exists(mfi.PdfReportPath)) && (mfi.SummaryReportPath == null || !System.IO.File.Exists(mfi.SummaryReportPath))) {
                var str = @"There is no pdf report to upload";
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, str);
                return;
            }
        }

        try {
            // The report bytes are base64-encoded, turned into UTF-8 bytes and base64-encoded
            // again. For example, a 3-byte file becomes 4 characters, then 8 characters in the
            // blob.
            var byteData = System.IO.File.ReadAllBytes(reportPath);
            var utfData = Encoding.UTF8.GetBytes(Convert.ToBase64String(byteData));
            var blob = Convert.ToBase64String(utfData);

            var payloadData = "<incident><id>" + (threatPreventionLog as TEEventLog).TEReportGUID + "</id><blob>" + blob + "</blob></incident>";

            // The payload upload result is only logged and not retried. Read and send exceptions
            // are logged and reported as stability telemetry.
            var isSentToDAF = DAFWrapper.Instance.DAFBridge.SendBladePayload(PayloadType.Xml, payloadData);
                
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info,
                "Send report to server: {0}", isSentToDAF ? "Success" : "Fail");
        }
        catch (Exception exception) {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, exception);

            DataAggregator.Instance.ReportException(exception, TelemetryTypes.TelemetryStability.StabilityExceptionPid);
        }
    }

    /// <summary>
    /// Sends a low-severity benign log plus agent verdict telemetry, but only for files from the
    /// browser extension and only when the SendExtensionBenignLog policy allows it.
    /// </summary>
    public static void SendBenignLog(FileInfo fi, DetectionSource detectionSource)
    {
        var mfi = fi as MaliciousFromExtensionFileInfo;
        if (detectionSource != DetectionSource.BrowserExtension)
            return;

        // When the policy suppresses the log, nothing is sent, including the telemetry at the end
        // of the method.
        if (SettingsProvider.Instance.StaticPolicy.SendExtensionBenignLog == false) {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Suppressing benign log for file: {0} that came from Extension according to policy", mfi.Name);
            return;
        }

        // Send Detect log to DAF
        var description = string.Format("Downloaded file ({0}) is benign", mfi.Name);

        var threatPreventionLog = new TEEventLog(LogConvertorSeverity.Low, description);
        threatPreventionLog.IncidentGUID = string.Empty;
        threatPreventionLog.ConfidenceLevel = VerdictConfidenceEnum.HighConfidence.ToString();
        threatPreventionLog.Action = EnumHelper.GetEnumStringAttribute(LogConvertorAction.Detect);
        threatPreventionLog.FileName = mfi.Name;
        threatPreventionLog.FileMD5 = mfi.Md5;
        threatPreventionLog.FileSha1 = mfi.Sha1;
        threatPreventionLog.FileSize = mfi.Size.ToString();
        threatPreventionLog.MalwareAction = string.Empty;

        threatPreventionLog.DetectedOn = string.Empty;
        threatPreventionLog.AnalyzedOn = GetInspectionSite(mfi.InspectedOn);
        threatPreventionLog.Verdict = mfi.ImageStatus.ToString();
        threatPreventionLog.ProtectionName = mfi.GetProtectionName;
        threatPreventionLog.ProtectionType = EnumHelper.GetEnumStringAttribute(detectionSource);
        threatPreventionLog.FileType = mfi.GetFileType;

        // LogID 4000 matches the value used for malicious TEEventLog entries in SendMaliciousLog.
        threatPreventionLog.LogID = 4000u;
        switch (detectionSource) {
            case DetectionSource.BrowserExtension:
                threatPreventionLog.Browser = mfi.Browser;
                threatPreventionLog.Resource = mfi.FileUrl;
                break;
            case DetectionSource.ThreatEmulation:
            case DetectionSource.AntiExploit:
                threatPreventionLog.Browser = string.Empty;
                threatPreventionLog.Resource = mfi.Path;
                break;
        }

        threatPreventionLog.SendDataToLogServer();

        var isFromExt = (detectionSource == DetectionSource.BrowserExtension);
        // Debug string for telemetry. REPGEN holds the extension report generation result and is
        // empty for other sources.
        var dbgStr = string.Format("SHA1:{0} MD5:{1} STRONG:{2} NAIVE:{3} SRC:{4} REPGEN:{5}", fi.Sha1, fi.Md5, fi.StrongExt, fi.NaiveExt, fi.VerdictSource, isFromExt ? mfi.ReportGenerationResult.ToString() : string.Empty);
        DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.TelemetryInformationFileInspectionVerdictAgent, isFromExt ? mfi.CK : string.Empty, "", dbgStr, isFromExt ? mfi.FileUrl : fi.Path,
            isFromExt ? mfi.UserAgent : string.Empty, isFromExt ? mfi.Browser : string.Empty, fi.ImageStatus.ToString(), 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
    }

    /// <summary>
    /// Maps where a file was inspected to display text: null gives the local cache label, a Public
    /// site gives the cloud label, and any other site type gives the appliance label.
    /// </summary>
    private static string GetInspectionSite(WeldeVel.ThreatEmulation.Infrastructure.Cloud.LoadManager.InspectionSite inspectionSite)
    {
        if (inspectionSite == null)
            return "SandBlast Agent Local Cache";

        return inspectionSite.InspectionSiteType == WeldeVel.ThreatEmulation.Infrastructure.Cloud.LoadManager.InspectionSiteTypeEnum.Public ? "WeldeVel Threat Emulation Cloud" : "WeldeVel Appliance";

    }

    /// <summary>
    /// Wraps a reason and description in an InfoEventLog and sends it straight to the log server.
    /// </summary>
    public static void sendInfoEventLog(string reason, string desctiption)
    {
        EventLogBase threatPreventionLog = null;
        threatPreventionLog = new InfoEventLog(reason, desctiption);

        if (threatPreventionLog != null)
        {
            threatPreventionLog.SendDataToLogServer();
        }
    }
    /// <summary>
    /// Shows the user-check dialog only when an enforcing action (not NotApplicable, Detect or
    /// AllowWithPolicyMngOverride) was requested and enforcement succeeded. The UI data is
    /// refreshed with the current infections in every case.
    /// </summary>
    public static void MaliciousFileNotifyUi(MaliciousFileInfo mfi, DetectionSource detectionSource)
    {
        if (mfi.EnforcementActionRequested != FileInfo.EnforcementActionEnum.NotApplicable &&
            mfi.EnforcementActionRequested != FileInfo.EnforcementActionEnum.Detect &&
            mfi.EnforcementActionRequested != FileInfo.EnforcementActionEnum.AllowWithPolicyMngOverride &&
            mfi.IsEnforcementSuccessful)
        {
            UiWrapper.Instance.ShowFileProcessedUserCheck(mfi, detectionSource);
        }
        UiWrapper.Instance.FillUiData(null, null, Database.Database.Instance.GetInfections());
    }
    #endregion
}
}
