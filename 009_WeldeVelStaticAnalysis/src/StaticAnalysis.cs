/*
 * Wraps an Engine with a running flag, a PolicyHandler and the cached model version, and turns
 * engine failures into return values. Start hands the PolicyHandler to the engine and caches the
 * model version, and Stop clears the flag and stops the engine. EligibleForEngine answers
 * UnInitialized until Start succeeds and then defers to the policy handler. Calculate forwards the
 * file to the engine and attaches a performance measure. PostTelemetry picks a telemetry record
 * from the response's verdict and error codes and tags it with the cached version. Start, Stop,
 * Calculate, EligibleForEngine and ApplyPolicy report caught exceptions through the engine's
 * telemetry and do not rethrow them.
 */
using System;
using FR.Entities.DTOs;
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.StaticAnalysis.Core.Configuration;
using WeldeVel.StaticAnalysis.Core.Engines;
using WeldeVel.StaticAnalysis.Core.Telemetry;
using WeldeVel.StaticAnalysis.Core.Telemetry.DataTypes;
using WeldeVel.StaticAnalysis.Core.Model;
using WeldeVel.StaticAnalysis.Core.ContextExtraction;
using WeldeVel.StaticAnalysis.Helper;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.StaticAnalysis
{
    public class StaticAnalysis
    {
        private Engine _engine;
        private System.Type _source = typeof(StaticAnalysis);
        private bool _isRunning;
        public PolicyHandler PolicyHandler { get; private set; }
        private string _modelVersion;

        /// <summary>
        /// Builds the engine from concrete model, telemetry and context-extraction parts, while the
        /// other constructor accepts a ready-made engine.
        /// </summary>
        public StaticAnalysis() : this(new Engine(
            new ModelIntegrator(),
            new TelemetryProcedure(),
            new ContextExtractor()
        )) { }

        public StaticAnalysis(Engine engine)
        {
            _engine = engine;
            // The handler exists before Start, so ApplyPolicy works on a stopped instance, and
            // Start passes this same handler to the engine.
            PolicyHandler = new PolicyHandler();
            _isRunning = false;
        }

        public bool Start()
        {
            try
            {
                // A repeated Start returns true without restarting the engine or re-reading the
                // model version.
                if (_isRunning)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Start is already called");
                    return true;
                }

                CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Start Engine is called");
                // The flag takes the engine's own result, so a failed start leaves it false and a
                // later Start tries again.
                _isRunning = _engine.Start(PolicyHandler);
                // Cached for PostTelemetry, and read even when the engine reports a failed start.
                _modelVersion = _engine.GetModelVersion();

                return _isRunning;
            }
            catch (Exception ex)
            {
                // No file is involved here, so the report gets an empty path and hash and a size
                // of zero.
                _engine.Telemetry.ReportException(TelemetryTypes.Exceptions, ex, "", "", 0);
                return false;
            }
        }

        public void Stop()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Stop Engine is called");
            try
            {
                if (_isRunning)
                {
                    // The flag is cleared before the engine stops, so if Stop throws, the instance
                    // still counts as stopped and the next Start restarts the engine.
                    _isRunning = false;
                    _engine.Stop();
                }
            }
            catch (Exception ex)
            {
                _engine.Telemetry.ReportException(TelemetryTypes.Exceptions, ex, "", "", 0);
            }
        }

        public SAResponse Calculate(FileInfo record)
        {
            var response = new SAResponse();
            // This default only survives if the engine call throws, and then the catch overwrites
            // it with RunTimeException.
            response.VerdictData.verdict = VerdictConfidence.Error;

            try
            {
                // Created before the engine call so the measurement covers it. The measure is
                // attached only when the call succeeds.
                PerformanceHelper perf = new PerformanceHelper();
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG,
                    "Calculate is called for file {0}", record.Path);
                response = _engine.Calculate(record);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG,
                    "Calculation verdict for file {0} is {1} within {2} ms", record.Path, response.VerdictData.verdict.ToString(), response.TotalScanTimeMS);

                perf.CheckPerformance();
                response.PerformaceMeasure = perf;
            }
            catch (Exception e)
            {
                // Unlike the other handlers, this report carries the file's path, SHA-1 and size,
                // with the size narrowed to int.
                _engine.Telemetry.ReportException(TelemetryTypes.Exceptions, e, record.Path, record.Sha1, (int)record.Size);
                response.VerdictData.verdict = VerdictConfidence.RunTimeException;
            }

            return response;
        }

        public EligibleErrorType EligibleForEngine(FileInfo record)
        {
            try
            {
                // Policy rules are not consulted until the engine has started successfully.
                if (!_isRunning)
                    return EligibleErrorType.UnInitialized;

                return PolicyHandler.EligibleForEngine(record);
            }
            catch (Exception ex)
            {
                _engine.Telemetry.ReportException(TelemetryTypes.Exceptions, ex, "", "", 0);
                return EligibleErrorType.PolicyError;
            }
        }

        public void ApplyPolicy(SAPolicy policy)
        {
            try
            {
                PolicyHandler.ApplyPolicy(policy);
            }
            catch (Exception ex)
            {
                _engine.Telemetry.ReportException(TelemetryTypes.Exceptions, ex, "", "", 0);
            }
        }

        public void PostTelemetry(SAResponse res, FileInfo record, FileReputationInfoDTO reputationInfo = null)
        {
            // When there is no static policy, the records get an empty secret.
            string cloudSecret = "";
            if (SettingsProvider.Instance.StaticPolicy != null)
                cloudSecret = SettingsProvider.Instance.StaticPolicy.CloudSecret;

            global::Telemetry.TelemetryData data = null;

            // Checks run in this order, so a prediction error wins over a feature error. For
            // example, an Error verdict with a successful predict code and a failed feature code
            // yields TelemetryFeatureErrorData. Any verdict other than Error, including
            // RunTimeException, yields scan data.
            if (res.VerdictData.verdict != VerdictConfidence.Error)
                data = new TelemetryScanData(_modelVersion, res, record, reputationInfo, cloudSecret);
            else if (res.VerdictData.ErrorCode != Constants.MODEL_ERROR_CODE_SUCCESS)
                data = new TelemetryPredictErrorData(_modelVersion, res, record, reputationInfo, cloudSecret);
            else if (res.FeatureData.ErrorCode != Constants.MODEL_ERROR_CODE_SUCCESS)
                data = new TelemetryFeatureErrorData(_modelVersion, res, record, reputationInfo, cloudSecret);

            // Data stays null when the verdict is Error but both error codes report success, and
            // then nothing is posted.
            if (data != null)
                _engine.Telemetry.PostTelemetry(data);
        }
    }
}
