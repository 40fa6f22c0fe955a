/*
 * Coordinates startup and shutdown of the detection engine in two phases through a singleton.
 * Start runs the static phase: crash handling, statistics, UI bridge, data directory, assembly
 * search paths and remediation. ApplyPolicy loads policy and runs the dynamic phase, which
 * compiles parsers, starts both record queues and connectors, and schedules periodic tasks.
 * Records flow from RecordsQueue through HandleRecord, which passes only records with indicators
 * to IndicatorQueue, whose handler feeds them into the execution tree. Stop undoes the dynamic
 * phase and then the static one, and flags make repeated start or stop calls of either phase
 * return early.
 */
using NGAV.Connectors.UserInterface;
using NGAV.Const;
using NGAV.Core.Configuration;
using NGAV.Core.Enforcement;
using NGAV.Core.Reporting;
using NGAV.Core.Reporting.Information;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Core.Signatures.Validation;
using NGAV.Core.SuspiciousEvent;
using NGAV.Engine.DataAggregation.Records;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.FeedManager;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Tool.AutomationEnvironment;
using NGAV.Tool.DataResearch;
using NGAV.Providers;
using EPNetUtils.Helper;
using EPNetUtils.Helper.FailureHandling;
using EPNetUtils.Helper.Tasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NGAV.Reputation;
using NGAV.ML;
using EPNetTelemetry = Telemetry.EPTelemetry;
using Telemetry.Core.Tasks;

namespace NGAV.Core
{
    public class Engine
    {
        /// <summary>
        /// Phase flags; EngineIsStarted reports only the dynamic one, so external triggers are
        /// ignored until a policy has been applied.
        /// </summary>
        public bool IsDynamicInitializionStarted { get; set; }
        public bool IsStaticInitializionStarted { get; set; }
        public static Engine Instance
        {
            get
            {
                return _instance;
            }
        }
        /// <summary>
        /// Rebuilt each time the dynamic phase passes its guard, and scheduled separately from
        /// _tasks.
        /// </summary>
        WeeklyHeartBeatTelemetry _weeklyHeartBeatTelemetry = null;
        private List<ScheduledTask> _tasks = new List<ScheduledTask>();
        /// <summary>
        /// Its consumer is HandleRecord; IndicatorQueue's consumer is HandleIndicator.
        /// </summary>
        public RecordsBlockingQueue<RecordBase> RecordsQueue { get; set; }
        public RecordsBlockingQueue<RecordBase> IndicatorQueue { get; set; }

        private void AddWeeklyTelemeteryTask()
        {
            _weeklyHeartBeatTelemetry = new WeeklyHeartBeatTelemetry(Constants.WeeklyTelemetryOfSignatureEngine, TelemetryInformation.ExecutionStatus);
        }

        private void RemoveStoppedProcsTask()
        {
            RemoveStoppedProcs remove = new RemoveStoppedProcs();
            remove.taskName = Constants.RemoveProcessesFromExecutionTree;
            remove.startsAt = DateTime.Now;
            // Runs every 60 minutes with Int32.MaxValue repetitions, so it keeps running for as
            // long as it stays scheduled.
            remove.occursEach = new TimeSpan(0, 60, 0);
            remove.occurTimes = Int32.MaxValue;
            _tasks.Add(remove);
        }

        public class WeeklyHeartBeatTelemetry : WeeklyPingTask
        {
            public WeeklyHeartBeatTelemetry(string name, Enum type) : base(name, type)
            {
                try
                {
                    // Snapshots package version and current policy settings when the task is
                    // constructed, so the weekly payload reflects the policy applied at that
                    // dynamic initialization.
                    var weeklyHeartBeatTelemetryJson = new WeeklyHeartBeatTelemetryJson
                    {
                        pkgVersion = ReportingStatistics.PkgVersion,
                        experimentalSignatures = Policy.Instance.ExperimentalSignatures.ToString(),
                        machineLearningValidation = Policy.Instance.MachineLearningValidation.ToString(),
                        enforcementActionsLow = Policy.Instance.GetEnforcementType(DetectionConfidence.Low).ToString(),
                        enforcementActionsMedium = Policy.Instance.GetEnforcementType(DetectionConfidence.Medium).ToString(),
                        enforcementActionsHigh = Policy.Instance.GetEnforcementType(DetectionConfidence.High).ToString()
                    };
                    // If building or serializing the payload throws, the failure is reported and
                    // the task is still created, without strField7 set here.
                    _data.strField7 = HelperJson.SerializeWeeklyHeartBeatTelemetryJson(weeklyHeartBeatTelemetryJson);
                }
                catch (Exception ex)
                {
                    ReporteringTelemetry.ReportException(Engine._source, ex, TelemetryStability.Exception, "Can't create WeeklyHeartBeatTelemetry");
                }
            }
        }

        /// <summary>
        /// Scheduled hourly by RemoveStoppedProcsTask; a failure is reported and the next run
        /// happens as usual.
        /// </summary>
        public class RemoveStoppedProcs : ScheduledTask
        {
            public override void Run(object state)
            {
                try
                {
                    // Removes processes stopped more than TimeToLiveAfterprocStoppedInMinutes
                    // minutes ago.
                    TreeExecution.Instance.RemoveOldProcs(Constants.TimeToLiveAfterprocStoppedInMinutes);
                }
                catch (Exception ex)
                {
                    ReporteringTelemetry.ReportException(Engine._source, ex, TelemetryStability.Exception, "Can't remove old processes from tree");
                }
            }
        }

        /// <summary>
        /// Runs once when the static _instance is created, so the log level and environment type
        /// are set before any Start call.
        /// </summary>
        private Engine()
        {
            IsDynamicInitializionStarted = false;
            IsStaticInitializionStarted = false;
            RecordsQueue = new RecordsBlockingQueue<RecordBase>(HandleRecord);
            IndicatorQueue = new RecordsBlockingQueue<RecordBase>(HandleIndicator);
            InitLog();
            InitEnvironment();
            
        }
        /// <summary>
        /// Only the static phase starts here; the engine counts as started after ApplyPolicy runs
        /// the dynamic phase.
        /// </summary>
        public void Start()
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, _source, "##### Engine started ####");
                StaticInitializion();
            }
            catch (Exception ex)
            {
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, "Can't start engine");
            }
        }
        
        public void ApplyPolicy(string policyFromServer, string policyViaExclusions)
        {
            // Policy is loaded before DynamicInitializion, which reads MachineLearningValidation
            // and the exclusion settings; exceptions from either call propagate to the caller.
            Policy.Instance.Initialize(policyFromServer, policyViaExclusions);
            DynamicInitializion();
        }

        public void Stop()
        {
            try
            {
                // The dynamic phase stops first, so queues and scheduled tasks end before
                // remediation is deinitialized.
                DynamicDeinitializion();
                StaticDeinitializion();
                
                Logger.Instance.Log(LogLevel.Info, _source, "##### Engine stopped #####");
                AutomationEnvironmentActions.UpdateEngineEnabled(EngineStatus.Stopped);
            }
            catch (Exception ex)
            {
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, "Can't stop signature engine");
            }
        }

        public bool EngineIsStarted
        {
            get
            {
                return IsDynamicInitializionStarted;
            }
        }

        public void StaticInitializion()
        {
            if (IsStaticInitializionStarted)
            {
                // Engine already started
                return;
            }
            IsStaticInitializionStarted = true;
            InitTelemetry();

            // When a debugger is attached, the crash handler, which ends the process, is not
            // installed.
            if (!Debugger.IsAttached)
            {
                AppDomain.CurrentDomain.UnhandledException += OnCurrentDomain_UnhandledException;
            }
            ReportingStatistics.Init();
            UserInterfaceBridge.Instance.Configure();
            Directory.CreateDirectory(Constants.NgavProgramData);
            // Both install directories come from the registry and are added before
            // Remediation.Initialize, so the remediation directory is already on the resolver's
            // path when the proxy is created.
            AssemblyResolverHelper.AddDirectory(HelperRegistry.ReadSoftwareRegistryKeyValue(Constants.ReputationRegKey, Constants.InstallDirRegValue));
            AssemblyResolverHelper.AddDirectory(HelperRegistry.ReadSoftwareRegistryKeyValue(Constants.RemediationRegKey, Constants.InstallDirRegValue));

            Remediation.Instance.Initialize();
        }

        public void DynamicInitializion()
        {
            // These steps precede the guard, so every policy application recompiles parsers,
            // reinitializes suspicious events and starts the ML matrix when enabled, even while
            // already running.
            ParserManager.Instance.Compile();

            SuspiciousEvents.Instance.Initialize();
            if (Policy.Instance.MachineLearningValidation)
            {
                MLMatrix.Instance.Start();
            }
            if (IsDynamicInitializionStarted)
            {
                // Engine already started
                return;
            }
            IsDynamicInitializionStarted = true;
            // The indicator queue starts before the records queue, so HandleRecord always has a
            // running queue to enqueue into.
            IndicatorQueue.Start();
            RecordsQueue.Start();
            ReputationConnector.Instance.Initialize();
            ValidationFP.Instance.Initialize();

            RemoveStoppedProcsTask();
            AddWeeklyTelemeteryTask();
            // With DataHolder enabled the tasks are built but never handed to the scheduler.
            if (!DataHolder.Instance.IsEnabled)
            {
                _tasks.ForEach(task => Scheduler.instance.ScheduleTask(task));
                Scheduler.instance.ScheduleTask(_weeklyHeartBeatTelemetry);
            }
            ReporteringForensics.EFRCallback.TriggerSalPostConfig();
        }

        public void DynamicDeinitializion()
        {
            if (!IsDynamicInitializionStarted)
            {
                // Engine already stopped
                return;
            }
            IsDynamicInitializionStarted = false;
            // Stops the records queue before the indicator queue, the reverse of start order, so
            // no new records are fed forward during shutdown.
            RecordsQueue.Stop();
            IndicatorQueue.Stop();
            ReputationConnector.Instance.Deinitialize();
            ValidationFP.Instance.Deinitialize();
            
            // The tree is cleaned only after both queues stop, so no handler adds to it during the
            // cleanup.
            TreeExecution.Instance.Clean(0);

            if (!DataHolder.Instance.IsEnabled)
            {
                // Removal uses the same DataHolder condition that governed scheduling.
                _tasks.ForEach(task => Scheduler.instance.RemoveTask(task, false));
                Scheduler.instance.RemoveTask(_weeklyHeartBeatTelemetry, false);
            }
        }

        public void StaticDeinitializion()
        {
            // IsStaticInitializionStarted is reset here, so a later StaticInitializion call
            // initializes remediation again.
            if (!IsStaticInitializionStarted)
            {
                // Engine already stopped
                return;
            }
            // Resetting the flag lets a later StaticInitializion initialize remediation again.
            IsStaticInitializionStarted = false;
            Remediation.Instance.Deinitialize();
        }

        private void InitLog()
        {
            // Level comes from the registry, but on Windows Server it is forced to Warn regardless
            // of that value.
            LogLevel logLevel = HelperEnum.FromLogLevelToString(HelperRegistry.ReadSoftwareRegistryKeyValue(Constants.EfrRegKey, Constants.LogTraceLevelRegValue));
            if (HelperEnvironment.IsWindowsServer())
            {
                logLevel = LogLevel.Warn;
            }

            if (Logger.Instance != null)
            {
                Logger.Instance.Configure(LogDestination.LocalFile, logLevel, PathProvider.GetLogFilePath(), Constants.LogFileSizeLimitInMB);
            }
        } 

        /// <summary>
        /// Writes the crash text, an event log entry, a dump and crash telemetry; if any of these
        /// throws, the failure is logged and the rest are skipped.
        /// </summary>
        static void OnCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            string content = null;
            try
            {
                content = UnhandledExceptionHelper.GetCrashContent(ex, e.IsTerminating);
                UnhandledExceptionHelper.WriteCrashLog(
                    Path.Combine(Constants.DumpDir, string.Format("{0}.txt", "")),
                    content, ex);

                UnhandledExceptionHelper.WriteCrashEventLog("", content);
                UnhandledExceptionHelper.WriteCrashDump(Constants.DumpDir);

                EPNetTelemetry.Instance.PostTelemetry(TelemetryStability.Crash, ex.StackTrace, "", ex.Message, e.IsTerminating.ToString(), "", "", "", 0, 0, 0, 0, 0, 0, 0, 0, ex.HResult, "");
            }
            catch (Exception crashException)
            {
                Logger.Instance.Log(LogLevel.Crit, _source, "An exception occurred in EPNetUpdater.Engine.CurrentDomain_UnhandledException - Exception={0}", crashException.ToString());
            }
            // Outside the try, so the process is ended even when reporting failed; content is null
            // if GetCrashContent threw.
            UnhandledExceptionHelper.WriteCrashEventLogAndExit(content, ex);
        }

        private void InitTelemetry()
        {
            string engineInstallDir = @"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel\Endpoint Security\TPCommon";

            // Adds a shared component's install directory, read from the registry, to the assembly
            // resolver.
            AssemblyResolverHelper.AddDirectoryFromSoftwareRegistry(engineInstallDir, "InstallDir");
            Logger.Instance.Log(LogLevel.Info, _source, "Telemetry initialized");
        }

        private void InitEnvironment()
        {
            // Default used when the registry value is missing, unreadable or not one of the
            // accepted names.
            string result = "sba";
            try
            {
                // Read from the 32-bit software view; "Automation" becomes "automation", while an
                // unlisted value leaves "sba".
                var environmentType = RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Constants.EfrRegKey, Constants.EfrInstallModeRegName);
                if (environmentType != null && ValidEPenviromentType(environmentType.ToString().ToLower()))
                {
                    result = environmentType.ToString().ToLower();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, _source, ex.ToString());
            }
            Constants.EnvironmentType =  result;
        }

        private bool ValidEPenviromentType(string environmentType)
        {
            // Exact match on five lowercase names; callers lowercase before checking.
            return environmentType == "zaar" ||
                environmentType == "zamm" ||
                environmentType == "automation" ||
                environmentType == "sef" ||
                environmentType == "sba";
        }

        void HandleIndicator(RecordBase rec)
        {
            TreeExecution.Instance.HandleIndicator(rec);
        }

        /// <summary>
        /// Records without indicators are dropped; a matched record goes to the indicator queue and
        /// is also recorded in DataHolder.
        /// </summary>
        void HandleRecord(RecordBase rec)
        {
            // Check if the record has any indicators
            if (!rec.TryFindIndicators())
            {
                return;
            }
            IndicatorQueue.Enqueue(rec);

            DataHolder.Instance.AddMatchedIndicator(rec);
        }

        /// <summary>
        /// Eagerly created singleton; its private constructor runs during static initialization.
        /// </summary>
        private static readonly Engine _instance = new Engine();
        static private Type _source = typeof(Engine);
    }
}
