/*
 * Runs a queued second check on detections before they are reported. Callers hand DetectedTrees to
 * AddToValidation, and a RecordsBlockingQueue created in Initialize delivers each one to
 * HandleValidation. HandleValidation resolves confidence, enforcement type and action from Policy.
 * It then drops the detection if the type is Ignore, if reputation finds every process trusted, or
 * if machine learning does not confirm it, with each check running only when the detection asks
 * for it. Otherwise a ForensicsEvent is sent; any exception in the handler goes to telemetry and
 * nothing is sent.
 */
using System;
using NGAV.Const;
using NGAV.Core.Configuration;
using NGAV.Core.Exceptions;
using NGAV.Logging;
using NGAV.Core.Reporting.Information;
using NGAV.Core.Reporting;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Engine.DataAggregation.Records;
using NGAV.FeedManager;
using NGAV.Reputation;
using NGAV.Tool.DataResearch;

namespace NGAV.Core.Signatures.Validation
{
    /// <summary>
    /// Will provide simple solution, will validate rules that previously marked as validate by reputation by urgent request to reputation
    /// </summary>
    public class ValidationFP
    {
        /// <summary>
        /// Created eagerly. The private constructor does no work, so the queue exists only after
        /// Initialize.
        /// </summary>
        static readonly ValidationFP _instance = new ValidationFP();
        
        /// <summary>
        /// Instance of ValidationFP Enftorcement Engine
        /// </summary>
        public static ValidationFP Instance
        {
            get
            {
                return _instance;
            }
        }

        private static Type _source = typeof(ValidationFP);

        private RecordsBlockingQueue<DetectedTrees> _triggerQueue;

        private ValidationFP() 
        {

        }

        /// <summary>
        /// Must run before AddToValidation, because the queue field is null until here. The queue
        /// calls HandleValidation for each enqueued item.
        /// </summary>
        public void Initialize()
        {
            _triggerQueue = new RecordsBlockingQueue<DetectedTrees>(HandleValidation);
            _triggerQueue.Start();
            Logger.Instance.Log(LogLevel.Info, _source, "Validation FP initialized");
        }

        /// <summary>
        /// The null check lets this be called even if Initialize never ran.
        /// </summary>
        public void Deinitialize()
        {
            if (_triggerQueue != null)
            {
                _triggerQueue.Stop();
            }
            Logger.Instance.Log(LogLevel.Info, _source, "Validation FP deinitialized");
        }


        /// <summary>
        /// Only enqueues. The checks and any reporting happen in HandleValidation when the queue
        /// delivers the item, so the caller gets no result.
        /// </summary>
        public void AddToValidation(DetectedTrees detectedTrees)
        {
            _triggerQueue.Enqueue(detectedTrees);
        }

        /// <summary>
        /// Order matters. Configuration is resolved first because the Ignore check and the silent
        /// handling in both validators depend on the enforcement type. Reputation runs before
        /// machine learning, so a detection dropped by reputation never reaches the ML check.
        /// </summary>
        public void HandleValidation(DetectedTrees detectedTrees)
        {
            try
            {
                DetectionConfidence detectionConfidence = DetectionConfidence.Unknown;
                EnforcementAction enforcementAction = EnforcementAction.Unknown;
                EnforcementType enforcementType = EnforcementType.Unknown;

                // Throws DetectionConfigurationNotValidException when policy yields Unknown
                // confidence or Unknown type. The catch below reports it and no event is sent.
                this.SetDetectionConfiguration(detectedTrees,ref detectionConfidence, ref enforcementAction, ref enforcementType);

                // ignore when enforcement type is equal to ignore
                if (this.IgnoreDetectionByEnforcementType(detectedTrees, detectionConfidence, enforcementType))
                {
                    return;
                }

                // Validation by reputation
                if (detectedTrees.ValidateByReputation && AllProcTrusted(detectedTrees, enforcementType))
                {
                    return;
                }

                // Validation by Machine Learning
                if (detectedTrees.ValidateByMachineLearning && IgnoreDetecionByML(detectedTrees, enforcementType))
                {
                    return;
                }

                // Reached only when no check dropped the detection. The event carries the type and
                // action as possibly overridden by SetDetectionConfiguration.
                ReportingDetection.Send(new ForensicsEvent(detectedTrees, enforcementType,enforcementAction, detectionConfidence));
            }
            catch (Exception ex)
            {
                string msg = "Failed to handle validation";
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, msg);
            }
        }

        /// <summary>
        /// Returns true to drop the detection. With ML validation off in policy, a Silent detection
        /// is kept and any other is dropped. Otherwise only a Trigger verdict keeps it, so an
        /// unknown or below-threshold result drops it.
        /// </summary>
        private bool IgnoreDetecionByML(DetectedTrees detectedTrees, EnforcementType enforcementType)
        {
            if (!Policy.Instance.MachineLearningValidation)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Ignoring detection by ML for rule Name: {0}, due to rule requires validation, but ML is disabled by policy", detectedTrees.Metadata.name);
                if (enforcementType == EnforcementType.Silent)
                    return false;
                return true;
            }

            if(detectedTrees.MLResult.Verdict != MLVerdict.Trigger)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Ignoring detection by ML validation for rule Name: {0}, due to score is below trashold or unknown {1}", detectedTrees.Metadata.name, detectedTrees.MLResult);
                return true;
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Confirmed detection by ML validation for rule Name: {0}, due to result: {1}", detectedTrees.Metadata.name, detectedTrees.MLResult);
            return false;
        }

        /// <summary>
        /// Returns true only for EnforcementType.Ignore. SetDetectionConfiguration also produces
        /// Ignore when a silent detection has reached its count limit.
        /// </summary>
        private bool IgnoreDetectionByEnforcementType(DetectedTrees detectedTrees, DetectionConfidence detectionConfidence, EnforcementType enforcementType)
        {
            if (enforcementType == EnforcementType.Ignore)
            {
                Logger.Instance.Log(LogLevel.Warn, _source, "Ignoring detection, due to EnforcementType: {0} DetectionConfidence: {1} SignatureName: {2}",
                enforcementType.ToString(),
                detectionConfidence.ToString(),
                detectedTrees.Metadata.name);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true to drop the detection. When DataHolder is enabled, reputation is skipped
        /// and the detection is kept. Otherwise every node of every tree gets an urgent reputation
        /// request, and the first non-Trusted answer ends the search. With no roots or no nodes the
        /// loops do nothing and the detection is dropped.
        /// </summary>
        private bool AllProcTrusted(DetectedTrees detectedTrees, EnforcementType enforcementType)
        {
            if(DataHolder.Instance.IsEnabled)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Confirmed detection by FP validation - Automation, for rule Name: {0}", detectedTrees.Metadata.name);
                return false;
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Starting validation for rule Name: {0}", detectedTrees.Metadata.name);
            foreach (DetectedTree tree in detectedTrees.Roots)
            {
                foreach (ProcessExecutionTreeBase procExecNode in tree.FlattenTreeNodes)
                {
                    ReputationDecision decion = ReputationConnector.Instance.DoUrgentRequest(procExecNode);
                    // These answers give no verdict, so they drop the detection unless it is
                    // Silent, in which case it is kept. Example: Trusted, Trusted, Error drops a
                    // Prevent detection at the third node but keeps a Silent one.
                    if (decion == ReputationDecision.NoExistYet || decion == ReputationDecision.NotValid || decion == ReputationDecision.Error)
                    {
                        Logger.Instance.Log(LogLevel.Warn, _source, "Ignoring detection, FP validation error by urgent request for reputation: {0} Path: {1} MD5: {2}",
                            decion.ToString(),
                            procExecNode.Path,
                            procExecNode.MD5);

                        if (enforcementType == EnforcementType.Silent)
                            return false;

                        return true;
                    }

                    // Any other decision that is not Trusted confirms the detection at once; later
                    // nodes are not queried.
                    if (decion != ReputationDecision.Trusted)
                    {
                        Logger.Instance.Log(LogLevel.Info, _source, "Confirmed detection by FP validation for rule Name: {0}, due to some procs are untrusted", detectedTrees.Metadata.name);
                        return false;
                    }
                }
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Ignoring detection by FP validation for rule Name: {0}, due to all procs are trusted", detectedTrees.Metadata.name);
            return true;
        }

        /// <summary>
        /// Fills the three values in sequence: confidence from the rule metadata, enforcement type
        /// from that confidence, then the action, which is Terminate only for Prevent and Ignore
        /// otherwise.
        /// </summary>
        private void SetDetectionConfiguration(DetectedTrees detectedTrees,ref DetectionConfidence detectionConfidence,ref EnforcementAction enforcementAction, ref EnforcementType enforcementType)
        {
            detectionConfidence = Policy.Instance.GetDetectionConfidenceByProtectionType(detectedTrees.Metadata);
            if (detectionConfidence == DetectionConfidence.Unknown)
            {
                throw new DetectionConfigurationNotValidException(string.Format("Cannot get confidence by ProtectionType: {0}", detectedTrees.Metadata.ProtectionType));
            }

            enforcementType = Policy.Instance.GetEnforcementType(detectionConfidence);
            if (enforcementType == EnforcementType.Unknown)
            {
                throw new DetectionConfigurationNotValidException(string.Format("Cannot get enforcement type by DetectionConfidence: {0}", detectionConfidence.ToString()));
            }

            enforcementAction = EnforcementAction.Ignore;

            if (enforcementType == EnforcementType.Prevent)
            {
                enforcementAction = EnforcementAction.Terminate;
            }

            // if sinature is marked by Silent flag, change the behavior to Silent without policy on it
            if (detectedTrees.Metadata.silent && !Policy.Instance.ExperimentalSignatures)
            {
                // The override applies only while ExperimentalSignatures is off in policy; with it
                // on, the policy-derived type stands.
                enforcementType = EnforcementType.Silent;
                enforcementAction = EnforcementAction.Ignore;
            }

            // if enforcemnet is silent, but we reach the limit, change the behavior to ignore
            if (enforcementType == EnforcementType.Silent && detectedTrees.DetectionCountReachLimit())
            {
                // Example: a silent detection whose DetectionCountReachLimit is true becomes
                // Ignore here, and HandleValidation then drops it without any reputation or ML
                // calls.
                enforcementType = EnforcementType.Ignore;
            }
        }
    }
}
