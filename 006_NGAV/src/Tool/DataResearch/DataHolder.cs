/*
 * Collects research data about the detection engine into one process-wide instance. It records
 * which rules and indicators loaded or failed to load, which rules fired for which process ids,
 * which indicators matched or were evaluated, and the engine version. Init reads two registry
 * flags, and each recording method does nothing unless the automation flag is on and no earlier
 * recording has failed. The first failure stores its message and sets an error flag that stops all
 * later recording; from then on ToJson returns that message instead of the data. ResetAndCallGC
 * swaps in a fresh instance that keeps only the loading Info.
 */
using NGAV.Core.Signatures.Parser;
using NGAV.Core.Reporting;
using NGAV.Engine.DataAggregation.Records;
using NGAV.Logging;
using EPNetUtils.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using NGAV.Tool.DataResearch.Entities;
using NGAV.Const;

namespace NGAV.Tool.DataResearch
{
    // The data holder in research mode
    public class DataHolder : IDataHolder
    {
        /// <summary>
        /// Created eagerly with the type, so Instance is not null before ResetAndCallGC runs;
        /// ResetAndCallGC replaces this field, so any caller still holding the older reference
        /// keeps writing to the old object.
        /// </summary>
        private static DataHolder _instance = new DataHolder();
        /// <summary>
        /// Passed to the logger as the source of error entries written by Init.
        /// </summary>
        private static Type _source = typeof(DataHolder);

        private bool _isInit;
        private bool _isAutomationReg;
        private bool _isResearchReg;
        private bool _isEnabled;
        /// <summary>
        /// Set by the first failed recording and never cleared on this object; only the new
        /// instance built by ResetAndCallGC starts without it.
        /// </summary>
        private bool _hasError;

        /// <summary>
        /// Message of the failure that set _hasError; ToJson returns it in place of the serialized
        /// data.
        /// </summary>
        private string _errorMsg;

        // The holded data 
        private Info _info;
        private Matches _matches;

        /// <summary>
        /// Private, so instances come only from the static field and ResetAndCallGC; both
        /// containers start empty so the recording methods can add at once.
        /// </summary>
        private DataHolder()
        {
            _info = new Info();
            _matches = new Matches();
            _errorMsg = string.Empty; 
        }

        #region Properties

        public Info Info
        {
            get { return _info; }
            set { _info = value; }
        }

        public Matches Matches
        {
            get { return _matches; }
            set { _matches = value; }
        }

        public bool IsResearchReg
        {
            get { return _isResearchReg; }
            set { _isResearchReg = value; }
        }

        public bool IsAutomationReg
        {
            get { return _isAutomationReg; }
            set { _isAutomationReg = value; }
        }

        public static DataHolder Instance
        {
            get { return _instance; }
        }

        public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; } }



        #endregion

        /// <summary>
        /// Runs once per instance: _isInit is set before the registry read, so a second call
        /// returns at once even when the first read threw. Telemetry is switched off and IsEnabled
        /// turned on whatever the registry holds.
        /// </summary>
        public void Init()
        {
            if (_isInit)
                return;
            ReporteringTelemetry.IsEnabled = false;
            _isEnabled = true;
            _isInit = true;
            try
            {
                // A missing automation value leaves both flags false; the research value is read
                // only when the automation value equals the enabling constant.
                var obj = RegistryHelper.GetValueByPath(
                    RegistryHelper.OpenKey_Software_x86(false),
                    Constants.AutomationRegPath,
                    Constants.AutomationRegName);

                if (obj == null)
                    return; // Returns to default value false

                // Registry values are compared by their ToString text, so any value whose text
                // differs from Constants.AutomationRegEnabeling counts as off.
                if (obj.ToString() == Constants.AutomationRegEnabeling)
                {
                    _isAutomationReg = true;

                    object researchObj = RegistryHelper.GetValueByPath(
                      RegistryHelper.OpenKey_Software_x86(false),
                      Constants.AutomationRegPath,
                      Constants.AutomationResearchRegName);

                    if (researchObj == null)
                        return;

                    if (researchObj.ToString() == Constants.AutomationRegEnabeling)
                    {
                        _isResearchReg = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read turns both flags off, even one already set, so no data gets
                // recorded; the exception is only logged.
                _isAutomationReg = false;
                _isResearchReg = false;
                Logger.Instance.Log(LogLevel.Error, _source, ex.ToString());
            }
        }

        // Reset the data holder and call the GC
        public void ResetAndCallGC()
        {
            // Info is read from the static instance, not from this object, then handed to a newly
            // built and initialized replacement; matches and the error state start over and the
            // registry flags are read again.
            var info = _instance.Info;
            _instance = new DataHolder();
            _instance.Init();
            _instance.Info = info;
            // Forces a blocking collection, then waits for pending finalizers before returning.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// Serializes this object's public properties (Info, Matches and the flags) as indented
        /// JSON. After an error the data is not serialized at all; the stored message, or a fixed
        /// text when it is empty, is returned, and a serialization failure also comes back as text
        /// rather than as an exception.
        /// </summary>
        public string ToJson()
        {
            try
            {
                if (!_hasError)
                {
                    var res = JsonConvert.SerializeObject(this, Formatting.Indented);
                    if (string.IsNullOrEmpty(res))
                    {
                        // An empty result is turned into an exception so it reaches the catch
                        // below and comes back as error text.
                        throw new Exception("Serializing the json returned empty string");
                    }
                    return res;
                }
                else
                {
                    if (!string.IsNullOrEmpty(_errorMsg))
                    {
                        return _errorMsg;
                    }

                    return "Error accoured but no error msg was written";
                }
            }
            catch (Exception ex)
            {
                return string.Format("Error serializing json : {0}", ex.ToString());
            }

        }

        // Called after a rule is detected
        public void AddMatchedRule(int pid, string ruleName)
        {
            // The same guard opens each recording method: nothing is kept unless the automation
            // flag was found on, and nothing after the first failure.
            if (!_isAutomationReg || _hasError)
                return;

            try
            {
                // Any exception while building the entry, including the rule lookup done in the
                // DetectedRule constructor, is caught below and halts all further recording.
                _matches.AddMatchedRule(ruleName, pid.ToString());
            }
            catch (Exception ex)
            {
                _errorMsg = string.Format("Error adding Matched Rule {0} : {1}", ruleName, ex.ToString());
                _hasError = true;
            }
        }

        // Called after an indicator query is hitted
        public void AddMatchedIndicator(RecordBase rec)
        {
            if (!_isAutomationReg || _hasError)
                return;

            try
            {
                _matches.AddMatchedIndicators(rec);
            }
            catch (Exception ex)
            {
                _errorMsg = string.Format("Error adding Matched indicators : {0}", ex.ToString());
                _hasError = true;
            }
        }

        // Called for every indicator that was evaluated 
        public void AddEvaluatedIndicator(int pid, string indicator)
        {
            if (!_isAutomationReg || _hasError)
                return;

            try
            {
                _matches.AddEvaluatedIndicator(indicator, pid.ToString());
            }
            catch (Exception ex)
            {
                _errorMsg = string.Format("Error adding Evaluated indicator for {0} : {1}", pid, ex.ToString());
                _hasError = true;
            }
        }

        // Called after the loading of the rules 
        public void AddLoadedRules(Dictionary<string, RuleMetadata> rulesMetadata)
        {
            if (!_isAutomationReg || _hasError)
                return;
            try
            { 
                // Only the name inside each metadata value is stored; the dictionary keys are not
                // used.
                foreach (var rule in rulesMetadata.Values)
                {
                    _info.AddLoadedRule(rule.name);
                }
            }
            catch (Exception ex)
            {
                _errorMsg = string.Format("Error adding Loaded rules : {0}", ex.ToString());
                _hasError = true;
            }
        }

        // Called after an indicator is succesfully loaded
        public void AddLoadedIndicator(string indicator)
        {
            if (!_isAutomationReg || _hasError)
                return;
            try
            {
                _info.AddLoadedindicator(indicator);
            }
            catch (Exception ex)
            {
                _errorMsg = string.Format("Error adding Loaded indicator : {0}", ex.ToString());
                _hasError = true;
            }
        }

        // Called after a rule is not loaded
        public void NotLoadedRule(string ruleName, string ex)
        {
            if (!_isAutomationReg || _hasError)
                return;
            try
            {
                // Info keeps not-loaded entries in a dictionary, so reporting the same rule name
                // twice throws there and puts the holder into its error state.
                _info.AddNotLoadedRule(ruleName, ex);
            }
            catch (Exception ex2)
            {
                _errorMsg = string.Format("Error adding not loaded rule {0} : {1}", ruleName, ex2.ToString());
                _hasError = true;
            }
        }

        // Called after an indicator is not loaded
        public void NotLoadedIndicator(string indicator, string ex)
        {
            if (!_isAutomationReg || _hasError)
                return;
            try
            {
                _info.AddNotLoadedIndicator(indicator, ex);
            }
            catch (Exception ex2)
            {
                _errorMsg = string.Format("Error adding not loaded indicator {0} : {1}", indicator, ex2.ToString());
                _hasError = true;
            }
        }

        // Called after a file is not loaded 
        public void NotLoadedFile(string file, string ex)
        {
            if (!_isAutomationReg || _hasError)
                return;
            try
            {
                _info.AddNotLoadedFile(file, ex);
            }
            catch (Exception ex2)
            {
                _errorMsg = string.Format("Error adding not loaded file {0} : {1}", file, ex2.ToString());
                _hasError = true;
            }
        }

        // Called after Engine is initlized, to write engine version
        public void EngineVersion(string ver)
        {
            if (!_isAutomationReg || _hasError)
                return;
            // No try block here; a later call replaces the version set by an earlier one.
            _info.Engine_ver = ver;
        }

    }
}
