/*
 * Connects the process to a native anti-exploit engine through one shared instance. That instance
 * registers two callbacks with the engine, builds an XML policy and pushes it, and starts or stops
 * enforcement. The policy comes from the server settings when TePolicy.AntiExploit is set;
 * otherwise it comes from a local XML file, and a file watcher calls PushPolicy again whenever
 * that file changes. PushPolicy runs under a static lock and uses Enable to decide whether to
 * apply the policy and start the engine on a background retry thread, or to stop the engine.
 * Incidents reported by the engine become telemetry or are raised as the AntexTrigger event.
 * Initialize must succeed before PushPolicy does any work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Globals;
using static WeldeVel.ThreatEmulation.Infrastructure.Globals.Enumerations;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper.Tasks;
using EPNetUtils.Helper;
using WeldeVel.ThreatEmulation.TEAntexConnector.VbscriptProtection;
using WeldeVel.ThreatEmulation.TEAntexConnector.AppScanner;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using Telemetry.Core.Tasks;

namespace WeldeVel.ThreatEmulation.TEAntexConnector
{
    using File = System.IO.File;
    using TelemetryTypes = WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;

    /// <summary>
    /// Singleton wrapper around the native engine; all state lives in this one instance, and
    /// callers reach it through Instance.
    /// </summary>
    public class TEAntexConnector
    {
        /// <summary>
        /// Passed as the source type with every log line this class writes.
        /// </summary>
        readonly System.Type _source = typeof(TEAntexConnector);
        /// <summary>
        /// Raised for real detections only; internal errors, unknown types and unhandled exceptions
        /// from the engine are routed to telemetry instead.
        /// </summary>
        public event EventHandler<DetectionNotificationEventArgs> AntexTrigger;
        /// <summary>
        /// The callback delegates are kept in fields so that the delegates handed to native code in
        /// AntexInitialize stay reachable and are not garbage-collected while the engine can still
        /// call them.
        /// </summary>
        private ExternalFunctions.AntexNotificationCallback antexCallback = null;
        private ExternalFunctions.AntexTelemtryCallback antexTelemetryCallback = null;
        /// <summary>
        /// Set by the background Run thread when AntexStart returns 0, and cleared by Stop.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// True only when AntexInitialize returned 0; PushPolicy and Start do nothing while it is
        /// false.
        /// </summary>
        private bool _isInitialized = false;
        private FileWatcher _fileWacher;
        private static readonly TEAntexConnector _instance = new TEAntexConnector();
        /// <summary>
        /// Location of the local policy file; the watcher filters on its file name and watches its
        /// directory.
        /// </summary>
        private string _policyPath = Path.Combine(Utilities.AntexFolder, "AntexPolicy.xml");
        private AntiExploitFromFile _antiExploitFromFile;
        /// <summary>
        /// Engine enable state taken from the TE additional data. It starts as true and keeps its
        /// last value when that data is missing or unparsable.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Static lock that serializes PushPolicy, whether it is called directly or from the file
        /// watcher thread.
        /// </summary>
        static readonly object _guard = new object();
        /// <summary>
        /// Read once in Initialize from the registry; it turns on the test folders and marker
        /// files.
        /// </summary>
        private bool _automationEnabled = false;
        private ScheduledTask _weeklyPing;
        /// <summary>
        /// Text of the last policy sent to the engine, used to skip resending an identical policy.
        /// </summary>
        private string _lastPolicy = string.Empty;
        private Thread _t;
        /// <summary>
        /// Set while a Run thread is inside its retry loop, so that a second Run that finds it set
        /// returns immediately.
        /// </summary>
        private bool _running = false;
        public VbscriptProtectionManager _vbscriptProtectionManager;
        public AppScannerManager _appScannerManager;       
        /// <summary>
        /// An explicit static constructor, even an empty one, makes the type initialize on first
        /// access instead of at a time the runtime chooses.
        /// </summary>
        static TEAntexConnector()
        {
        }

        public static TEAntexConnector Instance
        {
            get { return _instance; }
        }
        private TEAntexConnector()
        {

        }

        /// <summary>
        /// The weekly ping task is built first but scheduled only after the native engine
        /// initializes. A nonzero return from AntexInitialize returns early, which leaves the two
        /// managers null and the ping unscheduled.
        /// </summary>
        public void Initialize()
        {
            try
            {
                AddWeeklyTelemeteryTask();
                // The watcher is created only when no server policy exists, so edits to the local
                // file re-push the policy.
                if (IsPolicyFromLocalFile())
                {
                    _fileWacher = new FileWatcher();
                    _fileWacher.Instance.Filter = Path.GetFileName(_policyPath);
                    _fileWacher.Instance.Path = Path.GetDirectoryName(_policyPath);
                    _fileWacher.Instance.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    _fileWacher.Instance.Changed += new FileSystemEventHandler(OnAntexPolicyChange);
                    _fileWacher.Start();
                }
                uint ret = 0;
                antexCallback = new ExternalFunctions.AntexNotificationCallback(this.AntexIncidentNotification);
                antexTelemetryCallback = new ExternalFunctions.AntexTelemtryCallback(this.AntexTelemetryNotification);
                ret = ExternalFunctions.AntexInitialize(antexCallback, antexTelemetryCallback);

                // A return code of 0 means success; any other value is logged in hex and ends
                // initialization.
                _isInitialized = (ret == 0);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AntexNotificationCallback return code:0x{0:X}", ret);
                if (!_isInitialized)
                    return;
                _vbscriptProtectionManager = new VbscriptProtectionManager();
                _appScannerManager = new AppScannerManager();

                Scheduler.instance.ScheduleTask(_weeklyPing);

                // The registry value is cast straight to int, so a stored DWORD of 1 turns
                // automation on and any other number leaves it off.
                object value = Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey, "AutomationEnabled");
                if( value != null)
                {
                    _automationEnabled = (((int)value) == 1);
                }
                if (_automationEnabled)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Automation Enabled environment");
                    // Each test folder is deleted with its contents and then recreated, so every
                    // run starts with empty folders.
                    DirectoryInfo testPaths = new DirectoryInfo("c:\\AntexTest\\triggers");
                    DirectoryHelper.ForceDeleteDirectory( testPaths, true);
                    testPaths.Create();

                    testPaths = new DirectoryInfo("c:\\AntexTest\\getLastPolicy");
                    DirectoryHelper.ForceDeleteDirectory(testPaths, true);
                    testPaths.Create();

                    testPaths = new DirectoryInfo("c:\\AntexTest\\dmp");
                    DirectoryHelper.ForceDeleteDirectory(testPaths, true);
                    testPaths.Create();
                }
                
            }
            catch (Exception exp)
            {
                // Any failure during setup is reported to telemetry and logged, and is never
                // rethrown.
                this.ReportAntexCoreResponse("Initialize", exp.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex crashed durin Initialize, exception:{0}", exp);
            }
        }

        /// <summary>
        /// Stops the file watcher first so that no policy push can start while the engine is being
        /// stopped.
        /// </summary>
        public void Deinitialize()
        {
            if (_fileWacher != null)
                _fileWacher.Stop();

            Stop();
        }

        /// <summary>
        /// The server policy takes precedence over the file policy. With neither loaded, the engine
        /// is treated as not silent.
        /// </summary>
        public bool IsSilent()
        {
            if (SettingsProvider.Instance.TePolicy.AntiExploit != null)
                return SettingsProvider.Instance.TePolicy.AntiExploit.Silent;
            else if (_antiExploitFromFile != null)
                return _antiExploitFromFile.Silent;
            return false;
        }

        /// <summary>
        /// Returns false when the engine was never initialized, when the local file fails to parse,
        /// or when an exception occurs. Returns true when enforcement is disabled, since the engine
        /// is stopped on purpose.
        /// </summary>
        public bool PushPolicy()
        {
            if (!_isInitialized)
                return false;
            try
            {
                lock (_guard)
                {
                    
                    // In file mode the file is parsed fresh on every push. In server mode any
                    // leftover local file is deleted, which also stops its watcher.
                    if (IsPolicyFromLocalFile())
                    {
                        if (!ParsePolicyFile())
                            return false;
                    }           
                    else
                    {
                        RemoveAntexFile();
                    }
                    

                    // Start only launches a background thread. The returned _isRunning is read
                    // straight away, so a first push can return false before AntexStart succeeds.
                    if (Enable())
                    {
                        SetPolicy();
                        Start();
                        return _isRunning;
                    }
                    else
                        Stop();
                    return true;
                }
                
            }
            catch (Exception ex)
            {
                ReportAntexCoreResponse("Push policy", ex.ToString());
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex crashed durin push policy, exception:{0}", ex);
                return false;
            }
            
        }

        /// <summary>
        /// Writes an empty marker file named after the file name of the app and the enforcement,
        /// for example a.exe_Block for a.exe and Block. If that name already exists, the suffix
        /// _Wrong_Policy_In_App is added to it.
        /// </summary>
        public void NotifyAutomation(string appName, string enforcment)
        {
            if (_automationEnabled)
            {
                DirectoryInfo TestPaths = new DirectoryInfo("c:\\AntexTest\\triggers");
                TestPaths.Create();
                string newFile = string.Format("c:\\AntexTest\\triggers\\{0}_{1}", Path.GetFileName(appName), enforcment);
                if (File.Exists(newFile))
                {
                    newFile += "_Wrong_Policy_In_App";
                }
                using (StreamWriter sw = new StreamWriter(newFile))
                {
                    sw.WriteLine(string.Empty);
                }
            }
        }

        /// <summary>
        /// Does nothing if the engine is already running or was never initialized; otherwise it
        /// starts Run on a background thread so the caller is not blocked by retries.
        /// </summary>
        private void Start()
        {
            if (_isRunning)
            {                
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex already started");
                return;
            }
            if (!_isInitialized)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Cannot start _isInitialized false");
                return;
            }
            _t = new Thread(Run);
            _t.IsBackground = true;
            _t.Start();
        }

        /// <summary>
        /// Calls AntexStart until it returns 0. RetryCounter starts at 1 and the loop runs while it
        /// is below 30, so at most 29 attempts are made with a 10-second sleep after each failure,
        /// about 290 seconds in total. A complete failure logs Retry 30.
        /// </summary>
        private void Run()
        {            
            try
            {
                if (_running)
                    return;
                _running = true;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Runnner to start antex");
                int RetryCounter = 1;
                uint retCode = 0;
                while (RetryCounter < 30)
                {
                    retCode = ExternalFunctions.AntexStart();
                    if (retCode == 0)
                    {
                        _isRunning = true;
                        break;
                    }
                    RetryCounter++;
                    System.Threading.Thread.Sleep(10000);
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Start return code: {0} will try again", retCode);
                }
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Start finish _isRunning: {0} Retry: {1} RetCode: {2}", _isRunning, RetryCounter, retCode);
            }
            catch (Exception exp)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex crashed durin runnner to start antex exception:{0}", exp);
            }
            finally
            {
                // Cleared in finally, so a later Start can retry even after an exception.
                _running = false;
            }            
        }

        /// <summary>
        /// Clears _isRunning before calling AntexStop. It also removes the weekly ping task from
        /// the scheduler.
        /// </summary>
        private void Stop()
        {
            if (!_isRunning)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex already stoped");
                return;
            }
            _isRunning = false;
            ExternalFunctions.AntexStop();
            Scheduler.instance.RemoveTask(_weeklyPing, false);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex stoped");
        }

        /// <summary>
        /// Checks in order: the EFR install mode from the registry, where zamm or zaar in any
        /// letter case disables; then an explicit false in Enable_te, where null does not disable;
        /// then the OS ignore list and enabled flag of the active policy source.
        /// </summary>
        private bool Enable()
        {
            object efrInstallMode =  Utilities.ReadSoftwareRegistryKeyValue(Utilities.EFRRegKey, "EFRInstallMode");
            bool value = false;
            string efrInstallModeStr;
            if (efrInstallMode != null)
            {
                // The registry value is assumed to be a string, since it is converted with as and
                // then lowercased.
                efrInstallModeStr = (efrInstallMode as string).ToLower();
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex {0} by efrInstallModeStr {1}", value ? "enabled" : "disabled", efrInstallModeStr);
                if (efrInstallModeStr == "zamm" || efrInstallModeStr == "zaar")
                    return false;
            }

            bool? enable = SettingsProvider.Instance.TePolicy.Enable_te;
            if( !enable.GetValueOrDefault() && enable.HasValue)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "TE disabled");
                return false;
            }
            
            if (!IsPolicyFromLocalFile())
            {
                if (IgnorOsFromServer())
                    return false;
                value = SettingsProvider.Instance.TePolicy.AntiExploit.Enabled;
                return value;
            }
            else
            {
                if(IgnorOsFromFile())
                    return false;

                bool enableFromTe;
                // If the TE data gives no usable answer, _isEnabled keeps its previous value,
                // which is true before the first successful read.
                if (!TryToGetEnableValueFromTe(out enableFromTe))
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Using previous enable state.");
                }
                else
                {
                    _isEnabled = enableFromTe;
                }
             
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "TE policy value: {0} Antex Enabled value: {1}", _isEnabled, _antiExploitFromFile.Enabled);
                // Both must be true: for example, an antex value of true with a file Enabled of
                // false gives disabled.
                value = _isEnabled && _antiExploitFromFile.Enabled;
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex {0}", value ? "enabled" : "disabled");
                return value;
            }
        }

        /// <summary>
        /// The return value tells whether a usable value was found, not the enable state itself.
        /// For example, false gives a return of true with value false, TRUE gives true and true,
        /// and yes gives false.
        /// </summary>
        private bool TryToGetEnableValueFromTe(out bool value)
        {
            value = false;
            string enableStr;
            if(!SettingsProvider.Instance.BrowserExtensionsAdditionalDataMap.TryGetValue("antex", out enableStr))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Failed to get enable state from TE policy");
                return false;
            }
            switch(enableStr.ToLower())
            {
                case "false":
                    return true;
                case "true":
                    value = true;
                    return true;
                default:
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Failed to convert enable state from TE policy to bool, string value is {0}",enableStr);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true when any listed OS entry matches the running OS on both major and minor
        /// version, compared as strings; on version 6.1, an entry with Major 6 and Minor 1 matches.
        /// A missing list or missing entries means nothing is ignored.
        /// </summary>
        private bool IgnorOsFromServer()
        {
            if (SettingsProvider.Instance.TePolicy.AntiExploit.IgnoreOperatingSystems == null)
                return false;

            if (SettingsProvider.Instance.TePolicy.AntiExploit.IgnoreOperatingSystems.OsVersion == null)
                return false;

            System.Version osversion = Environment.OSVersion.Version;

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Os version major: {0} , minor: {1}", osversion.Major.ToString(), osversion.Minor.ToString());

            foreach (WeldeVel.ThreatEmulation.Infrastructure.Configuration.OsVersion ignoreOsDetails in SettingsProvider.Instance.TePolicy.AntiExploit.IgnoreOperatingSystems.OsVersion)
            {
                if ((ignoreOsDetails.Major != osversion.Major.ToString()) ||
                    (ignoreOsDetails.Minor != osversion.Minor.ToString()))
                {
                    continue;
                }
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex will not start because of os ver");
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// Same major and minor matching as IgnorOsFromServer, but applied to the OS list of the
        /// parsed local policy file.
        /// </summary>
        private bool IgnorOsFromFile()
        {
            if (_antiExploitFromFile.IgnoreOperatingSystems == null)
                return false;

            if (_antiExploitFromFile.IgnoreOperatingSystems.OsVersion == null)
                return false;

            System.Version osversion = Environment.OSVersion.Version;

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Os version major: {0} , minor: {1}", osversion.Major.ToString(), osversion.Minor.ToString());

            foreach (OsVersion ignoreOsDetails in _antiExploitFromFile.IgnoreOperatingSystems.OsVersion)
            {
                if ((ignoreOsDetails.Major != osversion.Major.ToString()) ||
                    (ignoreOsDetails.Minor != osversion.Minor.ToString()))
                {
                    continue;
                }
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex will not start because of os ver");                
                return true;
            }
            return false;
        }
        /// <summary>
        /// On any read or XML failure, the policy text read so far, or an empty string, goes into
        /// telemetry and the push is abandoned.
        /// </summary>
        private bool ParsePolicyFile()
        {
            string policy = null;
            try
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Reading antex policy from file");
                policy = File.ReadAllText(_policyPath);
                _antiExploitFromFile = XMLHelper.XMLDeserializeObject<AntiExploitFromFile>(policy);
                return true;
            }
            catch (Exception exp)
            {
                if (policy == null)
                    policy = String.Empty;
                ReportAntexConnectorException(exp.ToString(), "Policy details: " + policy);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception: {0}, policy: {1}", exp, policy);
                return false;
            }
        }

        /// <summary>
        /// Stops and drops the watcher before deleting the file, so the deletion does not trigger a
        /// policy push; errors are only logged.
        /// </summary>
        private void RemoveAntexFile()
        {
            try
            {
                if (File.Exists(_policyPath))
                {
                    if (_fileWacher != null)
                    {
                        _fileWacher.Stop();
                        _fileWacher = null;
                    }
                    File.Delete(_policyPath);
                }

            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception:{0}", ex);
            }
            
        }

        /// <summary>
        /// Called from the native engine through the registered callback. It copies the incident
        /// fields into event args and casts the numeric detection and response codes to the managed
        /// enums.
        /// </summary>
        private void AntexIncidentNotification(ExternalFunctions.AntexIncidentInfo IncidentInfo)
        {
            DetectionNotificationEventArgs args = new DetectionNotificationEventArgs();
            args.Detection = (AntexAttackType) IncidentInfo.detection;
            args.ProcessId = IncidentInfo.processId;
            args.ProcessCreationTime = IncidentInfo.processCreationTime;
            args.Code = IncidentInfo.code;
            args.DumpPath = IncidentInfo.dumpPath;
            args.ProcessPath = IncidentInfo.processPath;
            args.Response = (AntexResponseType) IncidentInfo.response;
            args.Details = IncidentInfo.details;
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AntexIncidentInfo telemetry details: {0}", IncidentInfo.details);
            // An incident with no process path is reported as bad incident info and dropped
            // without raising any event.
            if (string.IsNullOrEmpty(args.ProcessPath))
            {
                ReportAntexCoreResponse(MethodBase.GetCurrentMethod().Name, "Wrong incident info",
                    "ProcessCreationTime: " + args.ProcessCreationTime.ToString() +
                    "Args.ProcessPath: " + args.ProcessPath);
                
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex notification path is empty");
                return;
            }

           
            // Internal errors and unknown types are engine errors, not detections, so they go to telemetry
            // and are not raised as AntexTrigger.
            if ((args.Detection == AntexAttackType.ANTEX_AK_INTERNAL_ERROR) ||
                (args.Detection == AntexAttackType.ANTEX_AK_UNKNOWN))
            {
                ReportAntexCoreResponse(MethodBase.GetCurrentMethod().Name, "Antex internal error", "Code: " + args.Code.ToString() + "args.ProcessPath: " + args.ProcessPath);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex internal error, err code: 0x{0:X}", args.Code);
            }

            else if (args.Detection == AntexAttackType.ANTEX_AK_UNHANDLED_EXCEPTION)
            {
                DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.AntiExploitUnhandledException, "", "", string.Empty, args.ProcessPath, "TriggerType::Antex", args.Response.ToString(), args.Details);
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Antex UNHANDLED_EXCEPTION, dmp path: {0}", args.DumpPath);
            }
            else
            {
                // The handler is copied to a local first, so a subscriber removed between the null
                // check and the call cannot cause a null invocation.
                var h = AntexTrigger;
                if (h != null)
                {
                    h(this, args);
                }
            }
            
        }
        private void AntexTelemetryNotification(ExternalFunctions.AntexTelemtry TelemtryInfo)
        {
        }
               
        /// <summary>
        /// Builds the final policy in stages: serialize the server or file policy, let the app
        /// scanner produce an exclusion-adjusted version, then let the vbscript manager add its
        /// protection. Each stage falls back to the previous text when it returns nothing.
        /// </summary>
        private void SetPolicy()
        {
            string policy;
            bool onPrem = false;

            if (!IsPolicyFromLocalFile())
            {
                // Server images are adjusted in place before serializing, so the settings object
                // itself keeps the added protection and path changes.
                SetAdditionalServerInfo();
                policy = Serialize(SettingsProvider.Instance.TePolicy.AntiExploit);
            }
            else
            {
                onPrem = true;
                policy = Serialize(_antiExploitFromFile);
            }
                      
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex Policy from file: {0}", policy);
            if (string.IsNullOrEmpty(policy))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Cannot serialize policy returned empty");
                ReportAntexConnectorException("Cannot serializer policy object");
                return;
            }

            string excludePolicy = null;
            if (_appScannerManager != null)
            {
                // Exclusions are computed only when the app scanner has started; in server mode
                // they also require OnWithThirdParty.
                if (_appScannerManager.isStrarted)
                {
                    _appScannerManager.SetExcludedApps();
                    if (onPrem)
                        excludePolicy = _appScannerManager.GetExludedPolicyAccordingToFile(_antiExploitFromFile);
                    else
                    {
                        if (SettingsProvider.Instance.TePolicy.AntiExploit.OnWithThirdParty)
                        {
                            excludePolicy = _appScannerManager.GetExludedPolicyAccordingToServer(SettingsProvider.Instance.TePolicy.AntiExploit);
                        }
                        else
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "OnWithThirdParty enabled, exclusion app scanner is disabled");
                        }
                    }
                        
                }
            }
            if (string.IsNullOrEmpty(excludePolicy))
                excludePolicy = policy;

            string protPolicy = null;

            if (_vbscriptProtectionManager != null)
            {
                if (onPrem)
                    protPolicy = _vbscriptProtectionManager.AddProtectionToPolicy(excludePolicy);
                else
                    protPolicy = _vbscriptProtectionManager.AddProtectionToTEPolicy(excludePolicy);
            }

            if (!string.IsNullOrEmpty(protPolicy))
            {
                excludePolicy = protPolicy;
            }

            // An identical policy is not sent again. _lastPolicy is updated before
            // AntexEnforcePolicy runs, so the comparison is against the last policy submitted,
            // whatever its return code.
            if (!string.IsNullOrEmpty(_lastPolicy))
            {
                if (_lastPolicy == excludePolicy)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Policy didn't changed will not be applied");
                    return;
                }
            }
            _lastPolicy = excludePolicy;

            uint RetCode = ExternalFunctions.AntexEnforcePolicy(excludePolicy);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex Policy after excluding: {0}", excludePolicy);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AntexEnforcePolicy return code:0x{0:X}", RetCode);
            if (RetCode == 0)
            { 
                // After a successful enforce in automation mode, a copy of the applied policy is
                // written to a file named with the current time down to the millisecond.
                if (_automationEnabled)
                {
                    DirectoryInfo testPaths = new DirectoryInfo("c:\\AntexTest\\GetLastPolicy");
                    testPaths.Create();
                    string policyFile = System.IO.Path.Combine("c:\\AntexTest\\GetLastPolicy",
                        string.Format("{0:yyyy-MM-dd_hh-mm-ss-fff}", DateTime.Now));
                    File.WriteAllText(policyFile, excludePolicy);
                }                
                return;
            }

            // A nonzero enforce result is sent to telemetry with the return code as its error
            // text.
            ReportAntexCoreResponse(MethodBase.GetCurrentMethod().Name, RetCode.ToString());
        }

        /// <summary>
        /// Server mode is chosen purely by whether the server settings carry an AntiExploit
        /// section.
        /// </summary>
        private bool IsPolicyFromLocalFile()
        {
            return SettingsProvider.Instance.TePolicy.AntiExploit == null;
        }

        /// <summary>
        /// Events are turned off during the 5-second wait and the push, so further change
        /// notifications from the same save are not raised. Events are turned back on only if the
        /// push returns normally.
        /// </summary>
        private void OnAntexPolicyChange(object sender, FileSystemEventArgs e)
        {
            try
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Antex policy arrived from user");
                _fileWacher.Instance.EnableRaisingEvents = false;
                Thread.Sleep(TimeSpan.FromSeconds(5));
                PushPolicy();
                _fileWacher.Instance.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "On antex policy change exception:{0}", ex);
            }
        }
        
        /// <summary>
        /// Posts a stability telemetry record, with labelled strings, for connector-side failures.
        /// </summary>
        private void ReportAntexConnectorException(string execption, string description = "")
        {
            DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryStability.AntexConnectorException, "", "", "", "Exception: " + execption, "description " + description);
        }

        /// <summary>
        /// Posts an information telemetry record with the failing function name and the error text
        /// or return code.
        /// </summary>
        private void ReportAntexCoreResponse(string functionName, string execption, string description = "")
        {
            DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.UnexpectedAntexCoreResponse, "", "", "Function name: " + functionName, "Error code " + execption, "Description: " + description);
        }

        /// <summary>
        /// Serializes with an empty namespace set and no XML declaration, so the output is indented
        /// XML starting at the root element without the default xmlns attributes.
        /// </summary>
        public string Serialize<T>(T obj)
        {
            var nameSpace = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;

            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    serializer.Serialize(xmlWriter, obj, nameSpace);
                    return textWriter.ToString();
                }
            }
        }

        /// <summary>
        /// For each server image, adds a protection with Id 4 (enabled, mode all) if one is
        /// missing, and sets IgnoreNonTrackedDll on any protection with Id 1.
        /// </summary>
        private void SetAdditionalServerInfo()
        {
            foreach (Image image in SettingsProvider.Instance.TePolicy.AntiExploit.Image)
            {
                bool sendInStack = false;
                foreach (Protection prot in image.Protection)
                {
                    if (prot.Id == "4")
                    {
                        sendInStack = true;
                        break;
                    }
                }

                if (!sendInStack)
                {
                    Protection prot = new Protection();
                    prot.Enabled = true;
                    prot.ExtendedTrapAllocation = false;
                    prot.IgnoreNonTrackedDll = false;
                    prot.Id = "4";
                    prot.Mode = "all";
                    image.Protection.Add(prot);
                }

                foreach (Protection prot in image.Protection)
                {
                    if (prot.Id == "1")
                    {
                        prot.IgnoreNonTrackedDll = true;
                    }
                }

                // Adds a wildcard after the base name, so a path containing flashplayer.exe
                // becomes flashplayer*.exe; only the first matching rule applies.
                if (image.Path.Contains("flashplayer."))
                    image.Path = image.Path.Replace("flashplayer.", "flashplayer*.");
                else if (image.Path.Contains("flashutil."))
                    image.Path = image.Path.Replace("flashutil.", "flashutil*.");

            }
        }

         
        /// <summary>
        /// Only builds the task; Initialize schedules it once the engine has initialized.
        /// </summary>
        private void AddWeeklyTelemeteryTask()
        {           
            _weeklyPing = new WeeklyPingTask("Weekly Telemetry of Anti-Exploit engine", TelemetryTypes.TelemetryInformation.ANTEX_WEEKLY_TELEMETRY);
        }
    }
}
