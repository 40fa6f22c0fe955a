/*
 * Builds the scheduled tasks that keep the endpoint updater running: a weekly heartbeat, and a
 * task that repeats and launches an external updater program. Each time Updater runs, it finds the
 * program path in the registry or uses the default path, reads the interval again from the
 * settings, and gets a secret that starts with "CK-". It takes that secret from the policy or,
 * failing that, from the license bridge. When updating is enabled, it starts the program hidden,
 * with -k for the secret, -v for the destination if one is set and -t if telemetry is allowed.
 * Secrets appear in logs only as masked values.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using EPNetUtils.Core;
using EPNetUtils.Helper.Tasks;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;
using EPNetUtils.Helper;
using Telemetry.Core.Tasks;
using EPNetUtils.Helper.Log;
using EPNetDAF;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace UpdaterManager
{
    public class UpdaterTasks
    {
        private static System.Type _source = typeof(UpdaterTasks);

        public static ScheduledTask CreateUpdaterPingTask()
        {
            // The secret is captured from the policy once, when the task is created.
            UpdaterWeeklyHeartBeatTelemetry telemetry = new UpdaterWeeklyHeartBeatTelemetry(
                "Updater Weekly hearbeat telemetry",
                TelemetryInformation.UpdaterWeeklyHeartBeat,
                SettingsProvider.Instance.StaticPolicy.CloudSecret);

            return telemetry;
        }

        public static ScheduledTask CreateUpdaterTask()
        {
            // Callers get null rather than a task in this mode, so they must handle a missing
            // task.
            if(SettingsProvider.Instance.IsZAMode)
            {
                CallbackLogManager.Instance.Info(_source, "Cipolla mode. EpNetUpdater not started.");
                return null;
            }
            Updater updater = new Updater();

            updater.taskName = "Updater";
            updater.startsAt = DateTime.Now;
            // When IntervalHours is unset this falls back to six hours, as Run does.
            updater.occursEach = new TimeSpan(SettingsProvider.Instance.Updatability.IntervalHours ?? 6, 0, 0);
            // Int32.MaxValue occurrences lets the task repeat with no practical limit.
            updater.occurTimes = Int32.MaxValue;

            return updater;
        }
    }

    public class Updater : ScheduledTask
    {
        private System.Type _source = typeof(Updater);
        private string _pathToRun;

        public string PathToRun
        {
            get { return _pathToRun; }
            set { _pathToRun = value; }
        }

        public override void Run(System.Object state)
        {
            PathToRun = Utilities.ReadSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdaterExecutePathRegValue) as string;
            if (String.IsNullOrEmpty(PathToRun))
            {
                PathToRun = Environment.ExpandEnvironmentVariables(Constants.DefaultUpdaterPath);
            }
            
            string cloudSecret = SettingsProvider.Instance.StaticPolicy.CloudSecret;

            // This is read again on every run, so a changed IntervalHours replaces the interval
            // set at creation.
            if (SettingsProvider.Instance.Updatability.IntervalHours.HasValue)
                occursEach = new TimeSpan(SettingsProvider.Instance.Updatability.IntervalHours.Value, 0, 0);
            else
                occursEach = new TimeSpan(6, 0, 0);

            // Any exception from the license calls or from Process.Start is only logged, so one
            // failed run never ends the task.
            try
            {
                // If the policy secret lacks the "CK-" prefix, licenses are requested from the
                // server and then, after a ten-second wait, read locally. The first result is
                // overwritten, and a value that is still not valid ends the run without launching.
                if (String.IsNullOrEmpty(cloudSecret) || !cloudSecret.StartsWith("CK-"))
                {
                    cloudSecret = DAFWrapper.Instance.DAFBridge.GetLicensesFromEpsServer();
                    Thread.Sleep(10000);
                    cloudSecret = DAFWrapper.Instance.DAFBridge.GetLicenses();

                    if (String.IsNullOrEmpty(cloudSecret) || !cloudSecret.StartsWith("CK-"))
                    {
                        CallbackLogManager.Instance.DebugFormat(_source, "Bad CK value: {0}", MaskSecret(cloudSecret));
                        return;
                    }
                }

                CallbackLogManager.Instance.DebugFormat(_source, "CK value: {0}", MaskSecret(cloudSecret));

                // The program is launched only when Enabled equals true; a false value skips it.
                if (SettingsProvider.Instance.Updatability.Enabled == true)
                    RunUpdaterProccess(cloudSecret);
            }
            catch (Exception exc)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during EpNetUpdater task: {0}", exc.ToString());
            }
        }

        private void RunUpdaterProccess(string ck)
        {
            Process p = new Process();
            p.StartInfo.FileName = PathToRun;

            // With secret CK-1 and destination "my tag", the arguments are: -k CK-1 -v "my tag".
            if (StringHelper.IsNullOrWhiteSpace(SettingsProvider.Instance.Updatability.Destination))
                p.StartInfo.Arguments = "-k " + QuoteArgument(ck);
            else
                p.StartInfo.Arguments = "-k " + QuoteArgument(ck) + " -v " + QuoteArgument(SettingsProvider.Instance.Updatability.Destination);

            if (SettingsProvider.Instance.AllowTelemetry)
                p.StartInfo.Arguments += " -t ";

            // Every place the secret occurs in the arguments is replaced by its masked form before
            // logging.
            string loggedArguments = String.IsNullOrEmpty(ck) ? p.StartInfo.Arguments : p.StartInfo.Arguments.Replace(ck, MaskSecret(ck));
            CallbackLogManager.Instance.DebugFormat(_source, "Execute updater/replaceUpdater '{0}' with args: '{1}'", PathToRun, loggedArguments);
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            p.Start();
        }

        /// <summary>
        /// Leaves values with no space, tab or quote unchanged. Otherwise it doubles the
        /// backslashes that come before a quote or the end of the string, escapes each quote and
        /// wraps the result in quotes, following Windows argument parsing. For example, a "b\
        /// becomes "a \"b\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (String.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;

            string escaped = Regex.Replace(value, @"(\\*)(""|$)",
                m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : String.Empty));
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Keeps the first three characters and adds "***", so CK-12345 becomes CK-***. A value of
        /// three characters or fewer becomes "***", and null or empty stays as it is.
        /// </summary>
        private static string MaskSecret(string secret)
        {
            if (String.IsNullOrEmpty(secret))
                return secret;
            return secret.Length <= 3 ? "***" : secret.Substring(0, 3) + "***";
        }
    }
}
