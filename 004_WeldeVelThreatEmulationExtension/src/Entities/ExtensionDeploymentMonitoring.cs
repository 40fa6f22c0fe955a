using System;
using System.Diagnostics;
using System.Timers;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Infrastructure.Globals;
using WeldeVel.ThreatEmulation.Infrastructure.IEngine;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.Entities
{
    /// <summary>
    /// Tracks one browser per instance; every instance shares the one static hourly timer, and each
    /// adds its own handler while it is registered.
    /// </summary>
    public class ExtensionDeploymentMonitoring
    {
        public enum browser_name
        {
            chrome = 0,
            iexplore = 1,
            firefox = 2,
        }

        static readonly System.Type _source;
        static System.Timers.Timer aTimer;

        /// <summary>
        /// Indexed by browser_type, so the order must match the browser_name enum values 0, 1, 2.
        /// </summary>
        public string[] browser_names = new[]{ "chrome", "iexplore", "firefox"};
        /// <summary>
        /// Minutes; a ping older than this counts as missing at the hourly check.
        /// </summary>
        public const int CHECKINTERVAL = 60;

        IEngine engine;
        static string id;
        static string machine_name;
        static string browserUserAgent;
        DateTime last_ext_ping;
        int browser_enum_name;
        bool alreadyCheckingIfAlive;

        public static string Extension_ID
        {
            get { return id; }
            set { id = value; }
        }

        public static string Machine_name
        {
            get { return machine_name; }
            set { machine_name = value; }
        }

        public static string userAgent
        {
            get { return browserUserAgent; }
            set { browserUserAgent = value; }
        }

        public DateTime Last_ext_ping
        {
            get {return last_ext_ping; }
            set { last_ext_ping = value; }
        }

        public int browser_type
        {
            get { return browser_enum_name; }
            set { browser_enum_name = value; }
        }

        public bool is_interval
        {
            get{ return alreadyCheckingIfAlive; }
            set { alreadyCheckingIfAlive = value; }
        }


        /// <summary>
        /// The timer starts here with no handlers; instances attach hourlyCheck later, so ticks
        /// before that do nothing.
        /// </summary>
        static ExtensionDeploymentMonitoring()
        {
            _source = typeof (ExtensionDeploymentMonitoring);
            aTimer = new System.Timers.Timer();
            if (!aTimer.Enabled)
            {
                // 1000*60*60
                aTimer.Interval = 3600000;
                aTimer.Start();
            }
        }

        /// <summary>
        /// browser_enum_name must be a valid index into browser_names, or every lookup by
        /// browser_type will throw.
        /// </summary>
        public ExtensionDeploymentMonitoring( int browser_enum_name, IEngine iengine)
        { 
            is_interval = false;
            Last_ext_ping = DateTime.MinValue;
            browser_type = browser_enum_name; 
            this.engine = iengine; 
        }


        /// <summary>
        /// The first call with no ping seeds the time with now, so a browser that never pinged only
        /// counts as missing one check later, not at once.
        /// </summary>
        public bool pingRecievedLastHour()
        {
            var now = DateTime.Now;
            if (Last_ext_ping == DateTime.MinValue)
            {
                lock (this)
                {
                    Last_ext_ping = now;
                }
            }

            

            // With the 60-minute window, a ping at 10:00 is still accepted at 10:59 but not at
            // 11:00.
            if (Last_ext_ping.AddMinutes(CHECKINTERVAL) > now)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// True when at least one process with this browser's name is running; a lookup failure is
        /// logged and counts as not running.
        /// </summary>
        public bool browserExeIsRunning()
        {
            Process[] pname;
            try
            {
                pname = Process.GetProcessesByName(browser_names[browser_type]);
            }
            catch (Exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "Process.GetProcessesByName was not able to run properly");
                return false;
            }
            if (pname.Length > 0)
            {
                return true;
            }
            return false;
        }


        public bool internal_deployment()
        {
            // Throws if Extension_ID is null, so it must be set before any check is added or
            // removed.
            return Extension_ID.Equals("INTERNAL_EXTENSION_ID_PLACEHOLDER");
        }

        

        /// <summary>
        /// Adds this instance's handler to the shared timer at most once, guarded by is_interval;
        /// exceptions, such as a null Extension_ID, are swallowed.
        /// </summary>
        public void checkIfExtensionIsAlive()
        {
            try
            {
                if (internal_deployment())
                {
                    if (!is_interval)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "add {0} browser to the hourly interval check", browser_names[browser_type]);
                        is_interval = true;
                        aTimer.Elapsed += new ElapsedEventHandler(hourlyCheck);
                    }
                }
                
            }
            catch (Exception)
            {
            }
        }

        public void removeExtensionAliveCheck()
        {
            if (internal_deployment())
            {
                if(is_interval)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "remove {0} browser from the hourly interval check", browser_names[browser_type]);
                    is_interval = false;
                    // A new delegate for the same instance and method compares equal, so this
                    // detaches the handler that was added earlier.
                    aTimer.Elapsed -= new ElapsedEventHandler(hourlyCheck);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread; telemetry is posted only when the browser is running and no ping
        /// came within the window.
        /// </summary>
        private void hourlyCheck(Object source, ElapsedEventArgs e)
        {
            if(browserExeIsRunning())
            {
                if (pingRecievedLastHour())
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "{0} extension hourly check: was verifyed", browser_names[browser_type]);
                }
                else
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning,"{0} extension hourly check: there is a {0} process without the extension", browser_names[browser_type]);

                    DataAggregator.Instance.PostTelemetry( Infrastructure.TelemetryTypes.TelemetryInformation.KillBrowserProcess,
                                                        ChromeExtensionManager.EncryptedCloudLicense, "",
                                                        userAgent,
                                                        browser_names[browser_type],
                                                        browser_names[browser_type]+
                                                        " process is running without the SandBlast Agent for browsers",
                                                        Extension_ID, Machine_name
                                                       );
                }
            }
        }
    }
}
