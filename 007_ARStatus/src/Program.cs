/*
 * A command-line tool that reports anti-ransom protection and license status, or activates a
 * license from a one-time password, and returns the answer as its process exit code. Main sends
 * the first argument to processArgs, which always runs EnvironmentSetup first to configure
 * settings and open the local datastore, then dispatches to the license and state helpers. Any
 * exception that escapes becomes exit code 503. WaitForStateChange is public and is not used by
 * the command dispatch.
 */
using CmnTelem;
using License;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Security.Principal;
using ZAAR;
using ZAAR.Utils;
using DradeTia;
using Registrystore = ZAAR.Utils.Registrystore;
using System.Threading;

namespace ARStatus
{
    public class Program
    {
        /// <summary>
        /// Codes 0 to 3 are answers, the 500s are tool errors and the 1000s are activation errors.
        /// </summary>
        private enum ExitCodes
        {
            OK_SUCCESS_OR_TRUE = 0,
            OK_FALSE = 1,
            OK_LICENSED_AND_OFF = 2, // licensed but protection is off
            OK_UNLICENSED_AND_ON = 3,  // unlicensed but protection is on
            ERROR_AUTHORIZATION = 500,
            ERROR_USAGE = 501,
            ERROR_TOGGLING = 502,
            ERROR_UNEXPECTED = 503,
            ERROR_DATABASE_LOCKED = 504,
            ERROR_ACTIVATING_MISSING_OTP = 1000,
            ERROR_ACTIVATING_UNSUPPORTED = 1001,
            ERROR_ACTIVATING_REPLAY = 1002,
            ERROR_ACTIVATING_CUMULUS_ERROR = 2000
            // anything higher are cumulus errors
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Environment.Exit((int)ExitCodes.ERROR_USAGE);
            }

            try
            {
                Environment.Exit(processArgs(args));
            }
            catch (Exception e) 
            {
                // The logging call has its own catch so that a failure while logging still ends
                // with the unexpected-error exit code.
                try { Logger.Fatal("Woops", e); } catch { }

                Environment.Exit((int)ExitCodes.ERROR_UNEXPECTED);
            }
        }

        private static int processArgs(string[] args)
        {
            // Setup runs before any command is checked, so even an unknown command opens the
            // datastore. Only enterKey looks at the writability result.
            bool wrote = EnvironmentSetup();
            Logger.Info("ARStatus: initinalization complete.");

            // An unknown first argument falls through every branch and exits with this usage code,
            // 501.
            int exitCode = (int)ExitCodes.ERROR_USAGE;

            if ("enterKey".Equals(args[0]))
            {
                if (args.Length == 1)
                {
                    Logger.Info("ARStatus: enterKey missing OTP.");
                    exitCode = (int)ExitCodes.ERROR_ACTIVATING_MISSING_OTP;
                }
                else
                {
                    // Activation is refused with 504 when the datastore could not be opened for
                    // writing.
                    if (wrote == false)
                    {
                        exitCode = (int)ExitCodes.ERROR_DATABASE_LOCKED;
                        Logger.Info("ARStatus: exitCode set to {0} for otp", ExitCodes.ERROR_DATABASE_LOCKED.ToString());

                    }
                    else
                    {
                        exitCode = EnterKey(args[1]);
                        Logger.Info("ARStatus: exitCode set to {0} for otp", exitCode);
                    }
                }
            }
            else if ("stateIsOn".Equals(args[0]))
            {
                if (ARState()) exitCode = 0;
                else exitCode = 1;
                Logger.Info("ARStatus: state is {0}", exitCode);
            }
            else if ("licenseIsEnabled".Equals(args[0]))
            {
                exitCode = ARLicense() ? 0 : 1;
                Logger.Info("ARStatus: license state is {0}", exitCode);
            }
            else if ("licenseAndState".Equals(args[0]))
            {
                bool l = ARLicense();
                bool s = ARState();
                Logger.Info("ARStatus: licenseState {0}, protection state {1}", l, s);
                // Licensed and on gives 0, licensed and off gives 2, and unlicensed gives 1
                // whatever the protection state.
                if (l)
                {
                    exitCode = s ? 0 : 2;
                }
                else
                {
                    exitCode = 1;
                }
                Logger.Info("ARStatus: compined license state is {0}", exitCode);
            }

            Logger.Info("ARStatus: Exiting with code: {0}", exitCode);
            return exitCode;
        }

        private static int EnterKey(string otp)
        {
            // The license manager is configured before it is read, because LicenseManager.Manager
            // is cast just below.
            ZAAR.Utils.EnvironmentSettings.ZAAR.SetLicenseManager();

            CumulusLicenseManager clm = LicenseManager.Manager as CumulusLicenseManager;
            if (clm == null)
            {
                Logger.Info("ARStatus: OTP activation failed because {0}", ExitCodes.ERROR_ACTIVATING_UNSUPPORTED.ToString());

                return (int)ExitCodes.ERROR_ACTIVATING_UNSUPPORTED;
            }
            System.Threading.Thread.Sleep(2000);    // Give Scheduler a chance to kick-in before we validate state.

            // An existing subscription is reported as a replay, and the OTP is not sent again.
            if (clm.LicenseState == LicenseStates.Subscription)
            {
                Logger.Info("ARStatus: Already actived: {0}", ExitCodes.ERROR_ACTIVATING_REPLAY.ToString());

                return (int)ExitCodes.ERROR_ACTIVATING_REPLAY;
            }

            CUMULUS_RETURN_CODE rc = clm.ActivateOTP(otp, null, false);

            if (rc == CUMULUS_RETURN_CODE.OK)
            {
                Logger.Info("ARStatus: OTP activation succeeded");
                Logger.Info("ARStatus: License valid: {0}, state: {1}, user {2}", clm.IsLicenseValid, clm.LicenseState, clm.User);
                // The running application is told about the new key only after activation has
                // returned OK.
                OSUtils.SendMessageToProcess("ZAAR", WindowUtils.WM_ENTER_KEY, 
                                             WindowUtils.WM_SECRET_WPARAM, WindowUtils.WM_SECRET_WPARAM);
                // Telemetry errors are caught inside the call, so activation still returns 0.
                SendActivationTelemetry();
                return (int)ExitCodes.OK_SUCCESS_OR_TRUE;
            }

            Logger.Info("ARStatus: OTP activation failed because {0}", rc.ToString());

            // Failure codes are offset from 2000; for example, a return code whose integer value
            // is 7 gives exit code 2007.
            return (int)ExitCodes.ERROR_ACTIVATING_CUMULUS_ERROR + (int)rc;
        }

        private static void SendActivationTelemetry()
        {
            try
            {
                Dictionary<Key, string> args = new Dictionary<Key, string>();
                args.Add(Key.Success, DataLakeManager.ActivationSubmitRequest);
                new DatalakeSink<TelemSubType>().Submit(TelemSubType.Activation, args);
            }
            catch(Exception e)
            {
                Logger.Error("ARStatus: exception sending activation telem", e);
            }
        }

        /// <summary>
        /// Polls once a second until the state differs from the given one or the wait, in
        /// milliseconds, is reached, then returns a fresh read. The do-while always sleeps at least
        /// once, even when wait is 0. With wait 3500 the timer reaches 1000, 2000, 3000 and 4000,
        /// so there are four sleeps.
        /// </summary>
        public static bool WaitForStateChange(bool state, long wait)
        {
            try
            {
                long timer = 0;
                do
                {
                    Thread.Sleep(1000);
                    timer += 1000;
                } while (ARState() == state && timer < wait);
            }
            catch(Exception e)
            {
                // Exceptions are only logged, and the method still returns the current state.
                Logger.Info("ARStatus: WaitForStateChange had an exception during sleep {0}", e.Message);
            }
            return ARState();
        }

        private static bool ARState()
        {
            UserData ud = new UserData();
            // True only for an exact, case-sensitive match on "enabled". A null state gives false.
            return "enabled".Equals(ud.AntiRansomState);
        }

        private static bool ARLicense()
        {
            ZAAR.Utils.EnvironmentSettings.ZAAR.SetLicenseManager();

            return LicenseManager.Manager.IsLicenseValid;
        }

        static void usage()
        {
            Console.WriteLine("Usage: don't.");
        }


        /// <summary>
        /// Sets up all of the stuff needed to start using the program's functions.
        /// </summary>
        private static bool EnvironmentSetup()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            string configname = "ZAARConfig";

            AppUtils.SetEntryAssembly(a);
            ConfigurationManager.GetSection(configname);
            Registrystore reg = new Registrystore();

            ZAAR.Utils.EnvironmentSettings.ZAAR.Configure();

            // The database check is tried twice. A second failure throws, which Main turns into
            // exit code 503.
            bool result = ZAAR.Utils.EnvironmentSettings.EnsureDBSetup(reg.DeviceGUID, reg.BrandID);

            if (!result)
            {
                result = ZAAR.Utils.EnvironmentSettings.EnsureDBSetup(reg.DeviceGUID, reg.BrandID);
                if (!result)
                {
                    Logger.Fatal(@"ZAAR STARTUP: could not ensure DB, DB delete and restart initiated.");
                    throw new Exception(@"ZAAR STARTUP: could not ensure DB, DB delete and restart initiated.");
                }
            }
    
            // A KeyManager built from the device GUID and brand ID is passed only when database
            // encryption is configured. Otherwise null is passed.
            DatastoreManager.Instance.Setup(ZAAR.Utils.EnvironmentSettings.ZAAR.DataDirectory,
                                            "zaar.db",
                                            ZAAR.Utils.EnvironmentSettings.ZAAR.EncryptDB ? new KeyManager(reg.DeviceGUID, reg.BrandID) : null);
            // The caller uses this flag to decide whether OTP activation may proceed.
            return DatastoreManager.Instance.IsWritable;
        }
    }
}
