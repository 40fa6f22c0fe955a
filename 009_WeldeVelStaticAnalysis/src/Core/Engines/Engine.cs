/*
 * Runs one static-analysis scan of a file within a time budget: features and context are extracted
 * first, then the model is asked for a verdict, and both stages share one timer. The engine takes
 * its timeout from the PolicyHandler's PolicyChangedEvent, which it subscribes to in Start, where
 * the model is also started; Stop stops the model. Calculate returns a filled SAResponse with
 * preset error values, and marks it TimeOut when either stage overruns.
 */
using System;
using System.Threading.Tasks;
using System.IO.Compression;
using WeldeVel.StaticAnalysis.Core.Configuration;
using WeldeVel.StaticAnalysis.Core.Model;
using WeldeVel.StaticAnalysis.Core.ContextExtraction;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.StaticAnalysis.Core.Telemetry;
using WeldeVel.StaticAnalysis.Helper;

namespace WeldeVel.StaticAnalysis.Core.Engines
{
    public class Engine
    {
        private readonly System.Type _source = typeof(Engine);



        #region services
        private IContextExtractor _extractor;
        private IModel _modelIntegrator;
        #endregion
        #region properties
        /// <summary>
        /// Holds the telemetry object.
        /// </summary>
        public TelemetryBase Telemetry { get; private set; }

        /// <summary>
        /// Milliseconds. It stays 0 until a policy change arrives, and Task.Wait(0) then succeeds
        /// only on a task that has already finished.
        /// </summary>
        private int _timeOut;

        public int TimeOut
        {
            get { return _timeOut; }
            set { _timeOut = value; }
        }
        #endregion
        public Engine(IModel model, TelemetryBase telemtry, IContextExtractor extractor)
            : base()
        {
            _extractor = extractor;
            _modelIntegrator = model;
            this.Telemetry = telemtry;
        }

        /// <summary>
        /// Only policy changes raised after this call reach the engine, and each call adds another
        /// subscription. Returns the model's own Start result.
        /// </summary>
        public bool Start(PolicyHandler policy)
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Start Engine is called");
        
            policy.PolicyChangedEvent += OnPolicyChangedEvent;
            return _modelIntegrator.Start();
        
        }

        public void Stop()
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Stop Engine is called");
    
  
            _modelIntegrator.Stop();
        }

        public SAResponse Calculate(FileInfo file)
        {
            SAResponse res = new SAResponse();
            // These failure values stay in the result when a stage times out or feature extraction
            // fails, so callers see verdict Error, opaque "{}" and -1 times.
            res.VerdictData.ExecutionTime = -1;
            res.VerdictData.verdict = VerdictConfidence.Error;
            res.VerdictData.Opauqe = "{}";
            res.FeatureData.ExecutionTime = -1;
            bool isTimeOut = false;
            WatchHelper timer = new WatchHelper(TimeOut);
            timer.Start();

            // Extraction runs on its own task so the wait can be bounded; no cancellation is
            // passed, so after a timeout the task keeps running in the background.
            var featureExtractionTask = System.Threading.Tasks.Task<FeatureExtractionResponse>.Factory.StartNew(() => extractFetures(file));

            // Wait returns false when extraction has not finished within TimeOut; an exception
            // thrown inside extractFetures is rethrown here as an AggregateException.
            if (!featureExtractionTask.Wait(TimeOut))
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "feature extraction reached time out of {0} Mili Seconds", TimeOut);
                // After an extraction timeout no model call is made, and both the feature time
                // and, further down, the total time are reported as the full budget.
                res.FeatureData.ExecutionTime = TimeOut;
                isTimeOut = true;
            }
            else
            {
                res.FeatureData = featureExtractionTask.Result;
                res.FeatureData.ExecutionTime = timer.GetLastSavedTime();
                var remainingTimeForVerdict = timer.GetRemainingTime();
                // Whatever budget extraction left is given to the model: with TimeOut 5000 and
                // 4200 ms spent, the model wait gets 800 ms. A negative remainder counts as a
                // timeout and skips the model.
                if (remainingTimeForVerdict < 0)
                {
                    isTimeOut = true;
                    res.VerdictData.ExecutionTime = TimeOut;
                }
                else
                {
                    //if feature extraction is success move on to ML
                    if (res.FeatureData.ErrorCode == Constants.MODEL_ERROR_CODE_SUCCESS)
                    {
                        // The verdict task reads FeatureJson from res.FeatureData; if the wait
                        // times out, the task keeps running and res.VerdictData keeps its preset
                        // values except the time.
                        var modelTask = System.Threading.Tasks.Task<ModelVerdictResponse>.Factory.StartNew(() => _modelIntegrator.GetVerdict(res.FeatureData.FeatureJson));
                        if (!modelTask.Wait(remainingTimeForVerdict))
                        {
                            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Verdict reached time out of {0} ms", remainingTimeForVerdict);
                            isTimeOut = true;
                            res.VerdictData.ExecutionTime = TimeOut;
                        }
                        else
                        {
                            // The model's response replaces the preset object entirely, so its
                            // verdict and opaque text are used as returned and only the time is
                            // overwritten.
                            res.VerdictData = modelTask.Result;
                            res.VerdictData.ExecutionTime = timer.GetLastSavedTime();
                        }
                    }
                }
            }

            // Total time is read before the timer stops; on a timeout it is overwritten with the
            // budget, and the verdict becomes TimeOut whichever stage overran.
            res.TotalScanTimeMS = timer.GetTotalTime();
            timer.Stop();
            if (isTimeOut)
            {
                res.VerdictData.verdict = VerdictConfidence.TimeOut;
                res.TotalScanTimeMS = TimeOut;
            }

            return res;
        }
        /// <summary>
        /// Return versions of model and content (JSON)
        /// </summary>
        /// <returns></returns>
        public String GetModelVersion()
        {
            // Returns the JSON of the model's version record, which is "" if serialization fails.
            ModelVersion ver = _modelIntegrator.GetModelVersion();
            return ver.ToJson();
        }



        /// <summary>
        /// Extract features and context for given FileInfo. calls the extractor component to prepare feature (JSON) and context (JSON).
        /// </summary>
        /// <param name="file">record representing processed file.</param>
        /// <returns>response holding the error code, feature (JSON), context (JSON) and opaque (JSON).</returns>
        private FeatureExtractionResponse extractFetures(FileInfo file)
        {
      
            string extractFeatureJson = string.Empty;
            string contextJson = string.Empty;
            string opaqueJson = "{}";
            // Features are read from the backup copy when one has been made, otherwise from the
            // original path; context is always built from the FileInfo itself.
            bool isFromBackup = (file.IsBackupDone);
            string filePath = isFromBackup ? file.BackupPath : file.Path;
            int errorCode = Constants.MODEL_ERROR_CODE_SUCCESS;
            // The model fills the feature JSON, error code and opaque JSON through ref; opaque
            // starts as "{}" so it is still valid JSON if the model leaves it unchanged.
            _modelIntegrator.ExtractFeatures(filePath, ref extractFeatureJson, ref errorCode,ref opaqueJson);
            // Context is gathered only after extraction succeeds, and a context failure overwrites
            // errorCode, which makes Calculate skip the model.
            if (errorCode == Constants.MODEL_ERROR_CODE_SUCCESS)
                _extractor.GetContext(file, ref contextJson, ref errorCode);

            return new FeatureExtractionResponse(){ErrorCode = errorCode, FeatureJson = extractFeatureJson, ContextJson = contextJson,OpaqueJson = opaqueJson};
        }


        #region Telemtery
        /// <summary>
        /// Counts every call, and counts a file as malicious for High, Medium or Low verdicts;
        /// other verdicts, such as Error or TimeOut, only add to the call count.
        /// </summary>
        private void updateTelemetry(FileInfo recorde, VerdictConfidence verdict)
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "update telemtry");
            TelemetryStats.IncrementFilesCalls();
            if (verdict == VerdictConfidence.High || verdict == VerdictConfidence.Medium ||verdict == VerdictConfidence.Low)
            {
                TelemetryStats.IncrementMalCount();
            }
        }
        #endregion

        #region policy Changed
        private void OnPolicyChangedEvent(object sender, SAPolicy value)
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Engine got call to OnPolicyChangedEvent");
            // The policy timeout is in seconds; for example, 5 becomes 5000 ms for the task waits.
            // The extractor and telemetry are then told of the same change.
            TimeOut = value.TimeOut*1000;
            _extractor.OnPolicyChanged(value);
            this.Telemetry.OnPolicyChanged(value.TelemetryEnabled);

         }
        #endregion

    }


}
