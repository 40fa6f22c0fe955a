/*
 * Windows service host that runs two periodic update checks and reports their results as
 * telemetry. The static constructor hooks exception handlers, loads the configuration, and creates
 * the shared Registrystore. OnStart creates one PeriodicTask for the main updater and one for the
 * ICM installer, both at the short startup interval, and then sends startup telemetry. Each tick
 * runs the updater's Update and lets CheckTelemetry decide what to report. It then moves the task
 * to the longer regular interval. TelemSrc lazily creates the single CTelemetry object that
 * DataLakeManager submits through.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using static NorleNo.EnvironmentSettings;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Configuration;
using System.Runtime.ExceptionServices;
using DradeTia;

namespace NorleNo
{
    public partial class NorleNo : ServiceBase
    {
        static private CTelemetry m_TelemetrySingleton = null;
        /// <summary>
        /// Makes sure only one thread creates the telemetry object; see TelemSrc.
        /// </summary>
        private static Mutex m_TelemMutex = new Mutex();

        static private Registrystore _REG = null;

        static private PeriodicTask ZENLAVOUpdaterTask = null;
        static private PeriodicTask ICMInstallerTask = null;

        /// <summary>
        /// The order matters here. GetSection runs PostDeserialize, which installs the file-backed
        /// settings as the Singleton before Configure and Registrystore read it. Failures are only
        /// logged, so _REG can stay null. In that case Registry returns null, and
        /// CTelemetry.DeviceId copes with that through "?.".
        /// </summary>
        static NorleNo()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Updater_UnhandledException);
                AppDomain.CurrentDomain.FirstChanceException += ErrorHandling.OnFirstChanceException;

                ConfigurationManager.GetSection("ZENLAVOConfig");
                EnvironmentSettings.ZAUpdateService.Configure();
                Logger.Info(@"STARTUP loading Registrystore.");
                _REG = new Registrystore();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Tries to report the crash and then waits 10 seconds before passing the exception on. Any
        /// failure while reporting is swallowed. The finally block makes sure
        /// ErrorHandling.UnhandledException still runs.
        /// </summary>
        public static void Updater_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = e.ExceptionObject as Exception;
                DataLakeManager.SubmitCrash(ex?.GetType().ToString(), ex);
                Thread.Sleep(10000);
            }
            catch
            {
            }
            finally
            {
                ErrorHandling.UnhandledException(e);
            }
        }

        public NorleNo()
        {
            // Needs the shared Registrystore that the static constructor creates.
            MarketingUtils.SetMarketingCodes(Registry.MID,Registry.CGID);

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Logger.Info(@"STARTUP NorleNo");

            // The tasks are static, so these checks stop a second OnStart in the same process from
            // creating duplicates.
            if (ZENLAVOUpdaterTask == null)
            {
                ZENLAVOUpdaterTask = new PeriodicTask(@"ZENLAVOUpdaterTask", OnZENLAVOUpdateCheck, ZAUpdateService.Upgrade_StartupTimerInterval_ms);

                Logger.Info(@"STARTUP NorleNo: ZENLAVOUpdaterTask created");
            }

            if (ICMInstallerTask == null)
            {
                ICMInstallerTask = new PeriodicTask(@"ICMUpdaterTask", OnICMInstallCheck, ZAUpdateService.Upgrade_StartupTimerInterval_ms);

                Logger.Info(@"STARTUP NorleNo: ICMUpdaterTask created");
            }

            Logger.Info(@"Sending Startup telemetry");
            DataLakeManager.SubmitStartupEvent();

            Logger.Info(@"STARTUP NorleNo - complete");
        }

        private void OnZENLAVOUpdateCheck()
        {
            Logger.Info("OnZENLAVOUpdateCheck start");

            // Update is treated as having found nothing to do if UpToDateCount grew during the
            // call. For example, a count of 3 before and 4 after makes upToDate true.
            var oldUpToDateCount = ZENLAVOUpdater.Instance.UpToDateCount;
            var result = ZENLAVOUpdater.Instance.Update();
            var upToDate = oldUpToDateCount < ZENLAVOUpdater.Instance.UpToDateCount;

            // Send telemetry to datalake
            CheckTelemetry(result, upToDate, ZENLAVOUpdater.Instance);

            if (ZENLAVOUpdaterTask != null)
            {
                // The first tick runs after the startup interval, and every later tick uses the
                // regular interval. Comparing first means the interval is set only once.
                if (ZENLAVOUpdaterTask.Interval != ZAUpdateService.Upgrade_TimerInterval_ms)
                {
                    Logger.Info(@"OnZENLAVOUpdateCheck extended interval to {0}", ZAUpdateService.Upgrade_TimerInterval_ms);
                    ZENLAVOUpdaterTask.Interval = ZAUpdateService.Upgrade_TimerInterval_ms;
                }
            }
            Logger.Info("OnZENLAVOUpdateCheck end");
        }

        private void OnICMInstallCheck()
        {
            Logger.Info("OnICMInstallCheck start");
            // Same sequence as OnZENLAVOUpdateCheck, applied to the ICM updater.
            var oldUpToDateCount = ICMInstaller.Instance.UpToDateCount;
            var result = ICMInstaller.Instance.Update();
            var upToDate = oldUpToDateCount < ICMInstaller.Instance.UpToDateCount;

            // Send telemetry to datalake
            CheckTelemetry(result, upToDate, ICMInstaller.Instance);

            if (ICMInstallerTask != null)
            {
                if (ICMInstallerTask.Interval != ZAUpdateService.Upgrade_TimerInterval_ms)
                {
                    Logger.Info(@"OnICMInstallCheck extended interval to {0}", ZAUpdateService.Upgrade_TimerInterval_ms);
                    ICMInstallerTask.Interval = ZAUpdateService.Upgrade_TimerInterval_ms;
                }
            }
            Logger.Info("OnICMInstallCheck end");
        }

        /// <summary>
        /// A successful result that was not up to date is reported as an executed installer. An
        /// error is reported only when FailCount is exactly 1. So with FailCount 2, or with a
        /// successful run that was already up to date, only a log line is written.
        /// </summary>
        private void CheckTelemetry(eAUTO_UPDATE_RESULT result, bool upToDate, Updater updater)
        {
            if (result == eAUTO_UPDATE_RESULT.SUCCESS && !upToDate)
            {
                Logger.Info(@"Sending telemetry for {0}, installer executed.", updater.GetType().Name);
                DataLakeManager.SubmitUpdaterEvent(TelemSubType.ZAUS_InstallerExecuted, updater);
                return;
            }

            if (result == eAUTO_UPDATE_RESULT.ERROR && updater.FailCount == 1)
            {
                Logger.Info(@"Sending telemetry for {0}, first error occurred.", updater.GetType().Name);
                DataLakeManager.SubmitUpdaterEvent(TelemSubType.ZAUS_UpdateError, updater);
                return;
            }

            Logger.Info(@"No telemetry needed for {0}, result is {1}, and upToDate is {2}, fail count is {3}", updater.GetType().Name, result, upToDate, updater.FailCount);
        }

        /// <summary>
        /// Stops the tasks but leaves the fields set, so a later OnStart in the same process does
        /// not create them again.
        /// </summary>
        protected override void OnStop()
        { 
            Logger.Info(@"Stopping NorleNo");
            
            if(ZENLAVOUpdaterTask != null)
                ZENLAVOUpdaterTask.Stop();

            if (ICMInstallerTask != null)
                ICMInstallerTask.Stop();
        }

        static public Registrystore Registry => _REG;

        /// <summary>
        /// Checked, then locked, then checked again. If CTelemetry's constructor throws, the error
        /// is logged and null is returned. The next read then tries again.
        /// </summary>
        static public CTelemetry TelemSrc
        {
            get
            {
                if (m_TelemetrySingleton != null)
                    return m_TelemetrySingleton;

                m_TelemMutex.WaitOne();

                try
                {
                    if (m_TelemetrySingleton == null)
                        m_TelemetrySingleton = new CTelemetry();
                }
                catch (Exception e)
                {
                    Logger.Error(@"Telemetry: Failed to initialize telemetry: ", e);
                }
                finally
                {
                    m_TelemMutex.ReleaseMutex();
                }

                return m_TelemetrySingleton;
            }
        }
    }
}
