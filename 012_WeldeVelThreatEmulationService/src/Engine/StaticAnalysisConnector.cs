/*
 * Wraps one static analysis engine behind a process-wide singleton that starts, stops and
 * reconfigures it as the static analysis policy in SettingsProvider changes. The constructor hooks
 * OnApplyPolicy to the policy change event. A policy that turns monitoring on creates and starts
 * the engine, one that turns it off stops and discards it, and any other change goes to the
 * running engine. Calculate passes each file through isEligible, which checks policy, a successful
 * start and the engine's own test, before asking the engine for a verdict, and returns null
 * otherwise. Verdicts can then be mapped to an image status or a confidence level, and non-benign
 * results posted as telemetry.
 */
using System;
using WeldeVel.StaticAnalysis;
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;

using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using FR.Entities.DTOs;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public class StaticAnalysisConnector
    {
        /// <summary>
        /// Created eagerly on first use of the type, so the private constructor, and with it the
        /// policy subscription, runs only once.
        /// </summary>
        private static readonly StaticAnalysisConnector _instance = new StaticAnalysisConnector();

        /// <summary>
        ///     Gets the instance.
        /// </summary>
        /// <value>
        ///     The instance.
        /// </value>
        public static StaticAnalysisConnector Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Passed as the source of every log entry written by this class.
        /// </summary>
        private System.Type _source = typeof (StaticAnalysisConnector);
        /// <summary>
        /// Null until Start creates an engine under a policy that is not off, and null again after
        /// Stop.
        /// </summary>
        private StaticAnalysis.StaticAnalysis _sa = null;
        /// <summary>
        /// Holds the result of the engine's last Start. Stop does not reset it, so isEligible also
        /// checks _sa for null.
        /// </summary>
        private bool succeddToInit = false;

        private StaticAnalysisConnector()
        {
            // Policy changes arrive at OnApplyPolicy for the life of the singleton, and this class
            // never removes the handler.
            SettingsProvider.Instance.SAPolicyChangedEvent += OnApplyPolicy;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "SA Stop is called");
            // Calling Stop when no engine exists only logs and clears the field.
            if (_sa != null)
            {
                _sa.Stop();
            }
            _sa = null;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "SA Start is called");
            // A second Start while an engine exists does nothing, and with monitoring off nothing
            // is created. The policy is read from SettingsProvider, not passed in.
            if (_sa == null && SettingsProvider.Instance.SAPolicy.Monitoring != SAModeEnum.SAModeOff)
            {
                _sa = new StaticAnalysis.StaticAnalysis();
                succeddToInit = _sa.Start();
                // If the engine's Start fails, _sa stays set but no policy is applied, and
                // Calculate skips every file until Stop clears the engine.
                if (succeddToInit)
                    _sa.ApplyPolicy(SettingsProvider.Instance.SAPolicy);
            }
        }

        /// <summary>
        /// Called when [apply policy].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="policy">The policy.</param>
        public void OnApplyPolicy(object sender, SAPolicy policy)
        {
            // A null policy changes nothing.
            if(policy == null) return;
            // There are three cases. With no engine and monitoring on, an engine is started. With
            // monitoring off, any engine is stopped. Otherwise an engine must already exist,
            // because the first case covered the null one, so only the new policy is applied. For
            // example, switching from off to another mode with no engine calls Start, which reads
            // SettingsProvider's policy rather than this argument.
            if (_sa == null && policy.Monitoring != SAModeEnum.SAModeOff)
                Start();
            else if (policy.Monitoring == SAModeEnum.SAModeOff)
                Stop();
            else
                _sa.ApplyPolicy(policy);
        }

        /// <summary>
        /// Sends the telemetry.
        /// </summary>
        /// <param name="res">The res.</param>
        /// <param name="fileInfo">The file information.</param>
        public void SendTelemetry(SAResponse res, FileInfo fileInfo, FileReputationInfoDTO reputationInfo = null)
        {
            // Benign verdicts are not reported.
            if (res == null || res.VerdictData.verdict == VerdictConfidence.Benign)
                return;
            // Only responses that are non-null and not benign reach the engine, together with any
            // reputation data the caller supplies.
            _sa.PostTelemetry(res, fileInfo, reputationInfo);
        }
        /// <summary>
        /// Calculates the specified file information.
        /// </summary>
        /// <param name="fileInfo">The file information.</param>
        /// <returns></returns>
        public SAResponse Calculate(FileInfo fileInfo)
        {            
            // A null return means the file was skipped because of policy, a failed engine start or
            // the engine's eligibility test, so callers must check for it.
            if (!isEligible(fileInfo))
                return null;
            var verdictData = _sa.Calculate(fileInfo);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug,
                "SA Calculation verdict for file {0} is {1} ", fileInfo.Path, verdictData.VerdictData.verdict.ToString());            
            return verdictData;            
        }

        /// <summary>
        /// SAs the verdict confidence to image status enum.
        /// </summary>
        /// <param name="verdict">The verdict.</param>
        /// <returns></returns>
        public ImageInfo.ImageStatusEnum SAVerdictConfidenceToImageStatusEnum(WeldeVel.StaticAnalysis.Const.VerdictConfidence verdict)
        {
            // ExactMatch is always malicious. Low, Medium and High give Suspicious when
            // ShouldDetectByPolicy returns true for that level, and Malicious otherwise.
            // Everything else, Benign included, is Clean.
            switch (verdict)
            {
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.ExactMatch:
                    return ImageInfo.ImageStatusEnum.ImageStatusMalicious;
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Low:
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Medium:
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.High:
                    // The raw verdict is first converted to the policy's confidence enum. The
                    // global SAPolicy is read on every call, so a policy change takes effect at
                    // the next lookup.
                    if (SettingsProvider.Instance.SAPolicy.ShouldDetectByPolicy(VerdictConfidenceToSAConfidenceEnum(verdict)))
                        return ImageInfo.ImageStatusEnum.ImageStatusSuspicious;
                    else
                        return ImageInfo.ImageStatusEnum.ImageStatusMalicious;
                default:
                    return ImageInfo.ImageStatusEnum.ImageStatusClean;
            }
        }

        /// <summary>
        /// Only Low, Medium and High are passed in from SAVerdictConfidenceToImageStatusEnum, so
        /// its Unset default is not reached from there.
        /// </summary>
        private SAConfidenceEnum VerdictConfidenceToSAConfidenceEnum(WeldeVel.StaticAnalysis.Const.VerdictConfidence verdict)
        {
            switch (verdict)
            {
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Low:
                    return SAConfidenceEnum.Low;
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Medium:
                    return SAConfidenceEnum.Medium;
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.High:
                    return SAConfidenceEnum.High;
                default:
                    return SAConfidenceEnum.Unset;
            }            
        }

        /// <summary>
        /// Determines whether the specified file information is eligible.
        /// </summary>
        /// <param name="fileInfo">The file information.</param>
        /// <returns>
        ///   <c>true</c> if the specified file information is eligible; otherwise, <c>false</c>.
        /// </returns>
        private bool isEligible(FileInfo fileInfo)
        {
            // Checks run in order: policy first, then engine state, then the engine's own
            // eligibility test. The first failure is logged with its reason.
            if (SettingsProvider.Instance.SAPolicy.Monitoring == SAModeEnum.SAModeOff)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "SA is off by policy");
                return false;
            }
            // Covers both a stopped engine and one whose Start returned false.
            if (_sa == null || !succeddToInit)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug,
                    "SA Calculation is skipped because SA failed to initialize");
                return false;
            }
            // Any result other than Eligible rejects the file, and the result's name is logged as
            // the reason.
            var eligible = _sa.EligibleForEngine(fileInfo);
            if (eligible != EligibleErrorType.Eligible)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug,
                    "SA Calculation - {0} is not eligible , reason =  {1}",fileInfo.Path, eligible.ToString());
                return false;
            }            
            return true;
        }

        /// <summary>
        /// Unlike the image status mapping, this one ignores policy and gives a fixed confidence
        /// level for each verdict.
        /// </summary>
        public VerdictConfidenceEnum SAVerdictConfidenceToTEVerdictConfidenceEnum(WeldeVel.StaticAnalysis.Const.VerdictConfidence verdict)
        {
            switch (verdict)
            {
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Low:
                    return VerdictConfidenceEnum.LowConfidence;
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.Medium:
                    return VerdictConfidenceEnum.MediumConfidence;
                case WeldeVel.StaticAnalysis.Const.VerdictConfidence.High:
                    return VerdictConfidenceEnum.HighConfidence;
                // Any verdict other than Low, Medium or High, including Benign and ExactMatch, maps
                // to LowConfidence.
                default:
                    return VerdictConfidenceEnum.LowConfidence;
            }
        }

    }


}
