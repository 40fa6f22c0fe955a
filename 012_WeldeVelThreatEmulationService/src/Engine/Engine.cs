using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.IEngine;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Service.Misc;
using WeldeVel.ThreatEmulation.Service.Reporting;
using WeldeVel.ThreatEmulation.Service.Updatability;
using WeldeVel.ThreatEmulation.Service.UserInterface;
using WeldeVel.ThreatEmulation.TEAntexConnector;
using EPNetDAF;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using Connector = WeldeVel.ThreatEmulation.ExtensionsConnector.ExtensionsConnector;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    /// <summary>
    /// Creates the service's parts and sets them going, in order, and stops them in reverse. Each
    /// part that fails to start is logged and left out; the rest run.
    /// </summary>
    public class Engine : IEngine
    {
        private static readonly System.Type _source = typeof(Engine);
        public static Engine Instance { get; } = new Engine();

        private readonly object _lock = new object();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        private Enforcement _enforcement;
        private CpepmonBridge _bridge;

        public EngineState.StateEnum State { get; private set; } = EngineState.StateEnum.Off;

        /// <summary>
        /// Starts every part, then holds the calling (foreground) thread until ShutDown.
        /// </summary>
        public void InitializeAndStart()
        {
            lock (_lock)
            {
                if (!Loghelper.HasInstance())
                    Loghelper.CreateInstance(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThreatEmulationService.log.xml"));
                _stopped.Reset();
                State = EngineState.StateEnum.Initializing;
                Log("Engine initializing ({0})", EntryPoint.ExecutionContext);
                if (EntryPoint.ExecutionContext == EntryPoint.ExecutionContextEnum.User)
                    Console.CancelKeyPress += OnCancelKeyPress;
                var settings = SettingsProvider.Instance;
                Start("policy", () =>
                {
                    settings.ApplyDefaultPolicy();
                    foreach (var type in new[] { ePolicyType.TE_POLICY, ePolicyType.EFR_POLICY, ePolicyType.CLIENT_SETTINGS })
                    {
                        string xml = DAFWrapper.Instance.DAFBridge.GetPolicy(type, ePAC.GUIDB);
                        if (xml != null)
                            Log("{0} from the management server: {1}", type, settings.ApplyPolicy(new PolicyContainer(xml, ePAC.GUIDB, type)));
                    }
                });
                Start("cloud", () =>
                {
                    // The policy's cloud server is the site that files are queried and uploaded to.
                    LoadManager.Instance.ClearInspectionSites();
                    LoadManager.Instance.AddInspectionSite(LoadManager.InspectionSiteTypeEnum.GlobalCloud, settings.TePolicy.EmulationEnvironment.CloudServerAddress, "");
                    LoadManager.Instance.OrganizeInspectionSitePool(LoadManager.LoadManagerMode.GlobalCloud);
                    Emulator.Instance.KickStart();
                });
                Start("TLS verifier", () =>
                {
                    string keys = settings.TePolicy?.EmulationEnvironment?.TrustedPublicKeys;
                    TlsSslPublicKeyVerifier.Instance.Configure(string.IsNullOrEmpty(keys) ? TlsSslPublicKeyVerifier.TrustMode.TrustNone : TlsSslPublicKeyVerifier.TrustMode.TrustByRootCaCertificateList, keys);
                });
                Start("database", () => Database.Database.Instance.GetInfections());
                Start("UI", () => UiWrapper.Instance.KickStart());
                Start("enforcement", () =>
                {
                    _enforcement = new Enforcement();
                    if (!_enforcement.KickStart())
                        throw new Exception("the remediation service is not reachable");
                });
                Start("anti-exploit connector", () =>
                {
                    TEAntexConnector.TEAntexConnector.Instance.AntexTrigger += OnAntexTrigger;
                    TEAntexConnector.TEAntexConnector.Instance.Initialize();
                    TEAntexConnector.TEAntexConnector.Instance.PushPolicy();
                });
                Start("updates manager", () => UpdatesManager.Instance.Start());
                Start("static analysis", () => StaticAnalysisConnector.Instance.Start());
                Start("cpepmon bridge", () =>
                {
                    var bridge = new CpepmonBridge();
                    bridge.OnFileWritten += OnFileWritten;
                    bridge.KickStart();
                    Dispatcher.Instance.Bridge = _bridge = bridge;
                    _bridge.Configure(settings.GetCpepmonOperatingMode(), (uint)settings.TePolicy.EmulationEnvironment.Max_file_size_file_monitor.GetValueOrDefault(), Infrastructure.FileType.Classifier.Instance.Signatures, settings.ProcessExclusions, settings.FileMonitoringFileExtensions);
                });
                Start("extensions connector", () =>
                {
                    if (!Connector.Instance.StartExtensionsConnector(this))
                        throw new Exception("the gateway did not start");
                });
                State = EngineState.StateEnum.Running;
                Start("UI data", () => UiWrapper.Instance.FillUiData(State, null, Database.Database.Instance.GetInfections()));
                Log("Engine running");
            }
            _stopped.Wait();
        }

        public void ShutDown(bool serviceStopping)
        {
            lock (_lock)
            {
                if (State == EngineState.StateEnum.Off)
                    return;
                State = EngineState.StateEnum.ShuttingDown;
                Log("Engine shutting down");
                Start("stop extensions connector", () => Connector.Instance.StopExtensionsConnector());
                if (_bridge != null)
                    Start("stop cpepmon bridge", () => _bridge.ShutDown());
                Dispatcher.Instance.Bridge = _bridge = null;
                Start("stop cloud", () => Emulator.Instance.ShutDown());
                Start("stop static analysis", () => StaticAnalysisConnector.Instance.Stop());
                Start("stop updates manager", () => UpdatesManager.Instance.Stop());
                Start("stop anti-exploit connector", () =>
                {
                    TEAntexConnector.TEAntexConnector.Instance.AntexTrigger -= OnAntexTrigger;
                    TEAntexConnector.TEAntexConnector.Instance.Deinitialize();
                });
                _enforcement = null;
                Start("stop UI", () => UiWrapper.Instance.ShutDown());
                Start("close database", () => Database.Database.Instance.Close());
                State = EngineState.StateEnum.Off;
                Log("Engine stopped");
                _stopped.Set();
            }
        }

        /// <summary>
        /// Ctrl+C in the console stops the engine as a service stop does.
        /// </summary>
        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            Console.CancelKeyPress -= OnCancelKeyPress;
            ThreadPool.QueueUserWorkItem(_ => ShutDown(false));
        }

        public void OnSessionChanged(SessionChangeDescription changeDescription)
        {
            Log("Session change: {0}", changeDescription.Reason);
            UiWrapper.Instance.FillUiData(State, null, Database.Database.Instance.GetInfections());
        }

        private static void Log(string format, params object[] args)
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, format, args);
        }

        private static void Start(string part, Action start)
        {
            try
            {
                start();
                Log("{0}: started", part);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "{0}: failed: {1}", part, ex);
            }
        }

        /// <summary>
        /// A file the monitor passes on: static analysis, then the cloud's verdict, then the
        /// enforcement and the reports; the monitor's event is finished in the end.
        /// </summary>
        private void OnFileWritten(CpepmonBridge.CpepmonFsFileEvent fileEvent)
        {
            MaliciousFileInfo mfi = fileEvent.FileInfo;
            try
            {
                var sa = StaticAnalysisConnector.Instance.Calculate(mfi);
                if (sa != null)
                    StaticAnalysisConnector.Instance.SendTelemetry(sa, mfi);
                QueryResultEnum result = EmulatorWrapper.Instance.ProduceVerdict(mfi);
                Log("Cloud verdict for '{0}': {1} ({2})", mfi.Path, mfi.ImageStatus, result);
                if (mfi.ImageStatus != ImageInfo.ImageStatusEnum.Unknown)
                    Process(mfi, DetectionSource.ThreatEmulation);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
            }
            finally
            {
                fileEvent.FinishProcessing();
            }
        }

        /// <summary>
        /// A malicious file's reports and enforcement come first, so its infection entry holds
        /// their outcome; the verdict is stored even when they fail.
        /// </summary>
        private void Process(MaliciousFileInfo mfi, DetectionSource source)
        {
            bool malicious = mfi.ImageStatus == ImageInfo.ImageStatusEnum.Malicious;
            try
            {
                if (malicious && source == DetectionSource.ThreatEmulation)
                    EmulatorWrapper.Instance.ProduceReports(mfi);
                if (malicious && _enforcement != null)
                    _enforcement.DecideAndEnforce(mfi, source == DetectionSource.BrowserExtension);
            }
            finally
            {
                if (!string.IsNullOrEmpty(mfi.Sha1))
                    Database.Database.Instance.InsertVerdict(mfi, source);
            }
            if (!malicious)
            {
                EventReporter.SendBenignLog(mfi, source);
                return;
            }
            EventReporter.SendMaliciousLog(mfi, source);
            EventReporter.MaliciousFileNotifyUi(mfi, source);
            EventReporter.TriggerForensicsAnalysis(mfi, source);
        }

        private void OnAntexTrigger(object sender, DetectionNotificationEventArgs e)
        {
            try
            {
                var mfi = new MaliciousFromAntexFileInfo
                {
                    PID = (int)e.ProcessId,
                    AttackType = e.Detection,
                    AppPath = e.ProcessPath,
                    ProcessName = System.IO.Path.GetFileName(e.ProcessPath ?? ""),
                    IntCreationTime = (long)e.ProcessCreationTime,
                    ImageStatus = ImageInfo.ImageStatusEnum.Malicious
                };
                Log("Anti-exploit incident: {0} in {1} ({2})", e.Detection, e.ProcessPath, e.ProcessId);
                if (_enforcement != null)
                    _enforcement.EnforceActionFromAntex(mfi);
                EventReporter.SendMaliciousLog(mfi, DetectionSource.AntiExploit);
                EventReporter.MaliciousFileNotifyUi(mfi, DetectionSource.AntiExploit);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
            }
        }

        public void NotifyTeEvent(MaliciousFromExtensionFileInfo mfefi, bool isDebugMode = false)
        {
            Log("Browser-extension TE event: {0} ({1})", mfefi.Name, mfefi.ImageStatus);
            Process(mfefi, DetectionSource.BrowserExtension);
        }

        public void NotifyTexEvent(ExtractedFromExtensionFileInfo efi)
        {
            EventReporter.SendExtractionLog(efi);
        }

        public void NotifyZeroPhishingEvent(global::File.ExtractedFromExtensionPhishingInfo efi)
        {
            EventReporter.SendZeroPhishingLog(efi);
        }

        public void NotifyInfoLogEvent(string reason, string desctiption)
        {
            EventReporter.sendInfoEventLog(reason, desctiption);
        }
    }
}
