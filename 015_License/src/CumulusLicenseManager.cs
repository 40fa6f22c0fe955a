/*
 * Keeps a license state for the client, built from credentials and license records held in an
 * ICumulusData store, and asks a remote service for the license on a background thread, on a
 * repeating timer and on refresh requests. ActivateOTP turns a one-time password into credentials,
 * and CheckLicenseFromServer fetches the license with an access token. Both run under one static
 * mutex and end by recomputing _state in CalculateLicenseState and raising an event. A failed
 * check either revokes the stored license at once or after a time limit since the last success.
 * With no credentials, a trial clock measured from a stored start time chooses between Trial and
 * TrialCanceled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;

namespace License
{
    using Newtonsoft.Json;
    using System.Net;
    using System.Threading;
    using DradeTia;

    public class CumulusLicenseManager : LicenseManager
    {
        /// <summary>
        /// Construction only migrates legacy files and stores dependencies; the timers, the state
        /// and the first server check start later from Initialize, which the base
        /// LicenseManager.Initialize calls after its feature count check.
        /// </summary>
        public CumulusLicenseManager(FeatureList f, ICumulusData cumulusData, ILicenseConfig config)
        {
            _CD = cumulusData;
            this.Features = f;

            // The legacy JSON files are imported only when the store holds neither credentials nor
            // a license; if either is present, the files are deleted instead.
            if (_CD.CredentialData == null && _CD.LicenseData == null)
            {
                UpgradeFromFileBasedLicenses();
            }
            else
            {
                DeleteLicenseFiles();
            }

            // A null config falls back to DefaultLicenseConfig; _Config is read by
            // GreenGracePeriod, ActivatedTooMuch and the timer interval calls, none of which run
            // during construction.
            _Config = config ?? new DefaultLicenseConfig();
        }

        /// <summary>
        /// Any stored host other than the fixed one, compared after lowercasing, counts as staging;
        /// with no credentials or no host the client is not staging.
        /// </summary>
        public override bool IsStagingClient()
        {
            if (_CD?.CredentialData?.host != null)
            {
                return !_CD.CredentialData.host.ToLower().Equals("cumulus.vendor.example");
            }

            return false;
        }

        /// <summary>
        /// Sends a client event with a fresh access token. Returns false when there are no
        /// credentials or no token could be obtained; once a token exists it returns true even if
        /// the post itself fails, and in that case a license refresh is raised on the calling
        /// thread.
        /// </summary>
        public bool PostClientEvent(CumulusAPI.EventMessage message)
        {
            if (_CD?.CredentialData == null) { return false; }

            CumulusAPI.AccessToken accessToken;
            CUMULUS_RETURN_CODE ret;
            // After an auth failure while subscribed, a refresh is raised only once until
            // SetLastSuccessfulCheck clears _CheckedCumulusAfterAuthFailed; TriggerRefreshEvent
            // runs RefreshLicense, which checks the server synchronously.
            if (!GetAccessToken(out accessToken, out ret))
            {
                // we were unable to renew our credentials
                // Confirm the license information with cumulus
                if (ret == CUMULUS_RETURN_CODE.AUTH_FAILED && this.LicenseState == LicenseStates.Subscription && !_CheckedCumulusAfterAuthFailed)
                {
                    _CheckedCumulusAfterAuthFailed = true; // only attempt once every successful auth change
                    TriggerRefreshEvent(this, null);
                }
                return false;
            }

            // A failed post sets the same flag and raises a refresh every time, without the
            // once-only guard used above.
            if (!CumulusAPI.PostClientEvent(accessToken, _CD.CredentialData, message))
            {
                _CheckedCumulusAfterAuthFailed = true;
                TriggerRefreshEvent(this, null);
            }

            return true;
        }

        /// <summary>
        /// Order matters: the refresh handler is attached and _state computed before the first
        /// server check starts, and the timers start last; under unit testing no timers are
        /// created, so SetLicenseCheckTimerInterval later finds none.
        /// </summary>
        protected override void Initialize()
        {
            if (this.IsStagingClient())
            {
                this.Features[FeatureIdentifiers.StagingClient] = new Feature(FeatureIdentifiers.StagingClient, Visibility.Visible, true);
            }

            this.OnLicenseRefresh += RefreshLicense;

            this.CalculateLicenseState();

            // UpdateLicense returns at once; the check runs on a new thread and takes the static
            // mutex, so Initialize does not wait for the network.
            UpdateLicense();

            if (EnvironmentSettings.Common.IsUnitTesting) { return; }

            BeginActivateTimer();
            BeginLicenseCheckTimer();
        }

        /// <summary>
        /// Detaches the refresh handler and disposes both timers; LicenseManager.Initialize calls
        /// this when another manager replaces this one.
        /// </summary>
        protected override void Terminate()
        {
            OnLicenseRefresh -= RefreshLicense;

            StopTimers();
        }

        /// <summary>
        /// StopTimers tolerates timers that Terminate has already set to null.
        /// </summary>
        ~CumulusLicenseManager()
        {
            StopTimers();
        }

        /// <summary>
        /// Creates the activation timer only when CanAutoActivate holds at this moment; otherwise
        /// ActivationTimer stays null. The interval is the virtual ActivationCheckInterval in
        /// milliseconds.
        /// </summary>
        public void BeginActivateTimer()
        {
            if (this.CanAutoActivate)
            {
                // Start the timer to activate the OTP periodically and store user information
                // if it fails, update the appropriate fields to show the banner prompting them
                // to enter their information..
                this.ActivationTimer = new System.Timers.Timer(this.ActivationCheckInterval);
                this.ActivationTimer.Elapsed += this.Activation_TimerElapsed;
                this.ActivationTimer.Enabled = false; // manually disable in case of race condition.
                // StartActivationTimer enables the timer with AutoReset unless the state is
                // already Subscription.
                this.StartActivationTimer();
            }
            else
            {
                Logger.Info("Activation timer does not need to start.");
            }
        }

        /// <summary>
        /// Creates the repeating license check timer at LicenseCheckInterval.
        /// SetLicenseCheckTimerInterval later switches it to _Config.LicenseCheckInterval_ms after
        /// a success (default 172,800,000 ms, 2 days) or to LicenseCheckErrInterval_ms after a
        /// revoking error (default 21,600,000 ms, 6 hours).
        /// </summary>
        public void BeginLicenseCheckTimer()
        {
                // Start the timer to check the license from cumulus
                this.LicenseCheckTimer = new System.Timers.Timer(this.LicenseCheckInterval);
                this.LicenseCheckTimer.Elapsed += CheckLicense_TimerElapsed;
                this.LicenseCheckTimer.Enabled = true;
                this.LicenseCheckTimer.AutoReset = true;
        }

        void StopTimers()
        {
            LicenseCheckTimer?.Dispose();
            LicenseCheckTimer = null;

            StopActivationTimer();
        }

        /// <summary>
        /// Stop and Dispose are null-conditional, so calling this when no timer exists, as
        /// ActivateOTP may do, does nothing.
        /// </summary>
        void StopActivationTimer()
        {
            this.ActivationTimer?.Stop();
            this.ActivationTimer?.Dispose();
            this.ActivationTimer = null;
        }

        /// <summary>
        /// Gives the trial days left from the stored start time, which is kept as seconds since the
        /// Unix epoch. With a 30-day period, a start 12 days 5 hours ago gives daysInTrial 12 and
        /// 18 days left; a start 31 days ago gives 0.
        /// </summary>
        public override int DaysLeftInGracePeriod()
        {
            var graceStart = CumulusData.GracePeriodStarted;
            // A zero start means none was recorded, so the start is set to now and the full period
            // remains.
            if (graceStart == 0)
            {
                // needed for upgrade path
                EstablishActivationGracePeriod();
                graceStart = CumulusData.GracePeriodStarted;
                Logger.Info("Grace period 0.0. Setting it to: {0}", (epochUtc.AddSeconds(graceStart)).ToString());
            }

            var beginDateTime  = epochUtc.AddSeconds(graceStart);
            var currentDateTime = EnvironmentSettings.Common.UtcNow;

            // if trial is sometime in the future because of a clock issue.
            if (beginDateTime > EnvironmentSettings.Common.UtcNow)
            {
                // A start later than now is reset to the current time. The returned value adds the
                // days until the old start to the full period: a start 3 days ahead gives (3 days
                // minus 10 seconds).Days = 2, plus 30 = 32.
                Logger.Error("Grace period started sometime in the future: {0}, current time is {1}", beginDateTime.ToString(), EnvironmentSettings.Common.UtcNow.ToString());
                EstablishActivationGracePeriod(true);
                // Undo any days that were lost by calling EstablishActivationGracePeriod
                return (beginDateTime - currentDateTime.AddSeconds(10)).Days + GreenGracePeriod.Days;
            }

            // Add 10 seconds to the current time to account for time created during the dll call.
            currentDateTime = currentDateTime.AddSeconds(10);

            return DaysLeftInGracePeriod(currentDateTime, beginDateTime);
        }

        /// <summary>
        /// TimeSpan.Days truncates to whole days, so 12 days 23 hours counts as 12. Anything past
        /// the period returns 0 rather than a negative number.
        /// </summary>
        int DaysLeftInGracePeriod(DateTime UtcNow, DateTime GraceStart)
        {
            int daysInTrial = UtcNow.Subtract(GraceStart).Days;

            if (daysInTrial > GreenGracePeriod.Days)
            {
                return 0;
            }

            return GreenGracePeriod.Days - daysInTrial;
        }

        /// <summary>
        /// Records the current time, as seconds since the Unix epoch, as the trial start when no
        /// start exists or when force is set.
        /// </summary>
        private void EstablishActivationGracePeriod(bool force = false)
        {
            if (CumulusData.GracePeriodStarted == 0 | force)
            {
                CumulusData.GracePeriodStarted = EnvironmentSettings.Common.UtcNow.Subtract(epochUtc).TotalSeconds;
            }
        }

        /// <summary>
        /// Timer callbacks run on thread pool threads; both timer paths reach code that takes the
        /// static mutex.
        /// </summary>
        void CheckLicense_TimerElapsed(object sender, EventArgs e)
        {
            CheckLicense();
        }

        void Activation_TimerElapsed(object sender, EventArgs e)
        {
            ActivateStoredLicense();
        }

        public virtual void CheckLicense()
        {
            CheckLicenseFromServer();
        }

        /// <summary>
        /// Auto activation passes the OTP stored in ProductData as a non-manual call, so the
        /// attempt limit in ActivateOTP applies.
        /// </summary>
        protected virtual void ActivateStoredLicense()
        {
            ActivateOTP(this.ProductData.OTP);
        }

        public override bool CanActivate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Needs the UX_ActivateOTP feature, a state still UNKNOWN, a non-empty stored OTP and
        /// fewer recorded attempts than allowed. After CalculateLicenseState, UNKNOWN remains only
        /// when credentials with a user name exist but no license data does. A null ProductData or
        /// OTP makes the lifted comparison false.
        /// </summary>
        public override bool CanAutoActivate
        {
            get
            {
                if (!this.IsFeatureEnabled(FeatureIdentifiers.UX_ActivateOTP)) { return false; }

                if (this._state == LicenseStates.UNKNOWN)
                {
                    if (this.ProductData?.OTP?.Length > 0)
                    {
                        return !this.ActivatedTooMuch;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// User refreshes are allowed until the first successful license check;
        /// SetLastSuccessfulCheck then sets _PreventUserLicenseRefreshes, and nothing in this class
        /// clears it.
        /// </summary>
        public override bool CanUserCallRefresh
        {
            get
            {
                if (_PreventUserLicenseRefreshes) { return false; }
                return true;
            }
        }

        /// <summary>
        /// Key, User and SKU return empty strings when no license data is stored; User reads the
        /// name from the credentials, not from the license.
        /// </summary>
        public override string Key { get { return _CD?.LicenseData != null ? _CD.LicenseData.licenseKey : string.Empty; } }

        public override string User
        {
            get
            {
                return _CD?.LicenseData != null ? _CD.CredentialData.userName : String.Empty;
            }
        }

        public override string LicenseEmail
        {
            get
            {
                return _CD?.LicenseEmail ?? string.Empty;
            }
        }

        public override string SKU
        {
            get
            {
                return _CD?.LicenseData != null ? _CD.LicenseData.sku : string.Empty;
            }
        }


        public CumulusAPI.UserCredentials UserCredentials { get => _CD?.CredentialData; }

        public override LicenseStates LicenseState
        {
            get
            {
                return _state;
            }
        }

        public ICumulusData CumulusData { get => _CD; }

        /// <summary>
        /// Sets the trial length. With the default config this is 30 days when AllowGracePeriod is
        /// enabled and 1 day otherwise; the Features indexer throws if that feature is absent.
        /// </summary>
        TimeSpan GreenGracePeriod
        {
            get
            {
                if (this.Features[FeatureIdentifiers.AllowGracePeriod].Enabled)
                {
                    return _Config.LicenseActivationGreenGracePeriod;
                }
                else
                {
                    return _Config.LicenseActivationGreenGracePeriodFeatureOff;
                }
            }
        }

        /// <summary>
        /// True once the recorded attempts reach the allowed count; with the default of 5, counts 0
        /// to 4 still allow another try.
        /// </summary>
        bool ActivatedTooMuch { get => CumulusData.ActivationAttempts >= _Config.LicenseActivationAttemptsAllowed; }

        /// <summary>
        /// Imports credentials and license from legacy JSON files in the data directory into the
        /// store, each only if its file exists. Any exception is logged and swallowed, so a failure
        /// on the second file keeps what the first one loaded.
        /// </summary>
        void UpgradeFromFileBasedLicenses()
        {
            // upgrade path
            try
            {
                string CredPath = $@"{EnvironmentSettings.Common.DataDirectory}\zaar_cred.dat";
                if (File.Exists(CredPath))
                {
                    string serializedContents = File.ReadAllText(CredPath);
                    _CD.CredentialData = JsonConvert.DeserializeObject<CumulusAPI.UserCredentials>(serializedContents);

                    Logger.Info("Upgraded credentials from disk: {0}", CredPath);
                }

                string LicessePath = $@"{EnvironmentSettings.Common.DataDirectory}\sandblast_lc.dat";
                if (File.Exists(LicessePath))
                {
                    string serializedContents = File.ReadAllText(LicessePath);
                    _CD.LicenseData = JsonConvert.DeserializeObject<CumulusAPI.License>(serializedContents);

                    Logger.Info("Upgraded license information from disk: {0}", LicessePath);
                }
            }
            catch (Exception e)
            {
                Logger.Info("Error upgrading license: {0}", e.Message);
            }
        }

        /// <summary>
        /// Makes a full token request when either stored token is empty, and a renewal otherwise;
        /// both fill aToken and ReturnCode. On success a new UserCredentials holding the new tokens
        /// and the old device, host, password and user name replaces the stored one through the
        /// CredentialData setter, so later calls renew with the new tokens. CredentialData must not
        /// be null.
        /// </summary>
        bool GetAccessToken(out CumulusAPI.AccessToken aToken, out CUMULUS_RETURN_CODE ReturnCode)
        {
            // Get new tokens if we don't have them
            if (string.IsNullOrEmpty(_CD.CredentialData.AuthToken) || string.IsNullOrEmpty(_CD.CredentialData.ReAuthToken))
            {
                if (!CumulusAPI.GetAccessToken(_CD.CredentialData, out aToken, out ReturnCode))
                {
                    // we were unable to renew our credentials
                    return false;
                }
            }
            else  // use the tokens we do have
            {
                if (!CumulusAPI.RenewAccessToken(_CD.CredentialData, out aToken, out ReturnCode))
                {
                    // we were unable to renew our credentials
                    return false;
                }
            }

            // update the credentials
            CumulusAPI.UserCredentials orig = new CumulusAPI.UserCredentials();
            orig.AuthToken = aToken.zAuthToken;
            orig.ReAuthToken = aToken.zReAuthToken;
            orig.deviceID = _CD.CredentialData.deviceID;
            orig.host = _CD.CredentialData.host;
            orig.password = _CD.CredentialData.password;
            orig.userName = _CD.CredentialData.userName;

            _CD.CredentialData = orig;

            return true;
        }

        /// <summary>
        /// Removes the same two legacy files that the upgrade path reads, logging each deletion;
        /// errors are logged and ignored.
        /// </summary>
        void DeleteLicenseFiles()
        {

            // Cleanup for live builds that still have the cred files and the license files
            try
            {
                string path = $@"{EnvironmentSettings.Common.DataDirectory}\zaar_cred.dat";
                if (File.Exists(path))
                {
                    File.Delete(path);

                    Logger.Info("Deleted credentials from disk: {0}", path);
                }

                string path2 = $@"{EnvironmentSettings.Common.DataDirectory}\sandblast_lc.dat";
                if (File.Exists(path2))
                {
                    File.Delete(path2);

                    Logger.Info("Deleted license information from disk: {0}", path2);
                }
            }
            catch (Exception e)
            {
                Logger.Info("Error DeleteLicenseFiles: {0}", e.Message);
            }
        }

        /// <summary>
        /// Derives _state in priority order. Stored license data comes first: Subscription only
        /// when its licenseState is exactly "VALID" (ordinal, case-sensitive), and
        /// SubscriptionCanceled for any other text, including the revocation text from
        /// InvalidateLicense. Without a license, credentials with an empty user name cancel the
        /// subscription, credentials with a name leave _state as it was, and no credentials fall
        /// back to the trial clock.
        /// </summary>
        void CalculateLicenseState()
        {
            if (_CD.LicenseData != null)
            {
                _state = LICENSESTATE_VALID.Equals(_CD.LicenseData.licenseState) ? LicenseStates.Subscription : LicenseStates.SubscriptionCanceled;

                Logger.Info("CalculateLicenseState: license state was {0}, as a result state is now {1}", _CD.LicenseData.licenseState, _state);
                return;
            }

            if (_CD.CredentialData != null)
            {
                if (string.IsNullOrEmpty(_CD.CredentialData.userName))
                {
                    _state = LicenseStates.SubscriptionCanceled;

                    Logger.Info("CalculateLicenseState: username was null, as a result state is now {0}", _state);
                    return;
                }
            }
            else if (this.DaysLeftInGracePeriod() > 0)
            {
                _state = LicenseStates.Trial;

                Logger.Info("CalculateLicenseState: no lic found and days left in trial are {0}, as a result state is {1}", this.DaysLeftInGracePeriod(), _state);
                EstablishActivationGracePeriod();
            }
            else
            {
                // Reached when no credentials exist and the trial has run out, for example 31 days
                // after the start with a 30-day period.
                _state = LicenseStates.TrialCanceled;

                Logger.Info("CalculateLicenseState: no lic found and zero days left in trial, as a result state is {0}", _state);
            }
        }

        /// <summary>
        /// Handler for OnLicenseRefresh; runs the server check on the thread that raised the event.
        /// </summary>
        void RefreshLicense(Object sender, EventArgs e)
        {
            CheckLicenseFromServer();
        }

        void UpdateLicense()
        {
            Thread activate = new Thread(CheckLicenseFromServer);
            activate.Start();
        }

        /// <summary>
        /// Leaves the timer off when already subscribed or already running; otherwise enables it so
        /// it repeats.
        /// </summary>
        void StartActivationTimer()
        {
            if (_state == LicenseStates.Subscription)
            {
                Logger.Info("Client already activated. No need for activation timer");
            }
            else if (this.ActivationTimer.Enabled)
            {
                Logger.Info("Cumulus activation timer already running");
            }
            else
            {
                Logger.Info("Starting cumulus activation timer");
                this.ActivationTimer.Enabled = true;
                this.ActivationTimer.AutoReset = true;
            }
        }

        /// <summary>
        /// Runs ActivateOTP as a manual activation on a new thread and returns at once; callers
        /// learn the outcome only from OnLicenseActivation.
        /// </summary>
        public override void ActivateKey(string OTP, string userEmail = null)
        {
            Thread activate = new Thread(() => {
                this.ActivateOTP(OTP, userEmail, true); // manual
            });
            activate.Start();
        }

        /// <summary>
        /// Turns an OTP, plus an email when given, into stored credentials, then tries to fetch the
        /// license at once. Returns OK without doing anything when already subscribed. Every return
        /// after that, including the early validation failures, passes through finally, which
        /// releases the mutex, recomputes _state and raises OnLicenseActivation; ActivationSuccess
        /// stays false unless credentials were stored.
        /// </summary>
        public CUMULUS_RETURN_CODE ActivateOTP(string OTP, string userEmail = null, bool manual = false)
        {
            if (_state == LicenseStates.Subscription)
            {
                return CUMULUS_RETURN_CODE.OK;
            }

            CUMULUS_RETURN_CODE cReturnCode = CUMULUS_RETURN_CODE.OK;

            LicenseActivationEventArgs eventArgs = new LicenseActivationEventArgs();
            eventArgs.ActivationSuccess = false;
            eventArgs.WasManual = manual;

            try
            {
                // The static mutex serializes activation with CheckLicenseFromServer across the
                // threads and timer callbacks that reach them.
                CumulusMutex.WaitOne();

                if (String.IsNullOrEmpty(OTP))
                {
                    Logger.Debug("No OTP provided");
                    return CUMULUS_RETURN_CODE.ERROR_INVALID_OTP;
                }

                // When the name-and-OTP feature is enabled, an email is required.
                if (IsFeatureEnabled(FeatureIdentifiers.UX_ActivateNameAndOTP) && string.IsNullOrEmpty(userEmail))
                {
                    Logger.Debug("No USER provided");
                    return CUMULUS_RETURN_CODE.ERROR_INVALID_USER;
                }

                // Don't attempt automatic if it was too many times in the past
                if (!manual && ActivatedTooMuch)
                {
                    // Automatic activation stops its timer once the attempt limit is reached;
                    // manual calls skip this limit.
                    Logger.Info("Activation timer is stopping, attempts exceeded {0}", CumulusData.ActivationAttempts);
                    StopActivationTimer();
                    return CUMULUS_RETURN_CODE.ERROR_INTERNAL;
                }

                CumulusAPI.UserCredentials ucCredentials;
                // Telco activation ignores the email; otherwise the email overload is used only
                // when an email is given.
                if (this.IsFeatureEnabled(FeatureIdentifiers.ActivateAsTelco))
                {
                    cReturnCode = CumulusAPI.ActivateOTPAsTelco(OTP, out ucCredentials);
                }
                else if (String.IsNullOrEmpty(userEmail))
                {
                    cReturnCode = CumulusAPI.ActivateOTP(OTP, out ucCredentials);
                }
                else
                {
                    cReturnCode = CumulusAPI.ActivateOTP(OTP, userEmail, out ucCredentials);
                }

                if (cReturnCode != CUMULUS_RETURN_CODE.OK)
                {
                    Logger.Info("Cumulus OTP did not activate.");
                    return cReturnCode;
                }

                // The email is stored only after activation succeeds, and it may be null for an
                // OTP-only activation.
                _CD.CredentialData = ucCredentials;
                _CD.LicenseEmail = userEmail;
                StopActivationTimer();

                Logger.Info("Successfully activated otp.");
                eventArgs.ActivationSuccess = true;

                CumulusAPI.License localLicense = null;
                // A failed license fetch here does not undo the activation. The credentials stay
                // stored, and a later CheckLicenseFromServer, which proceeds when credentials
                // exist without license data, can fetch the license.
                if (GetLicenseFromCumulus(out localLicense) == CUMULUS_RETURN_CODE.OK)
                {
                    _CD.LicenseData = localLicense; // write to config file.
                    // Don't trigger an event here. What if SKU_ID is the same?

                    SetLastSuccessfulCheck();
                }

                // Only successful automatic activations count toward the limit, and the count
                // stops rising once the limit is reached.
                if (!manual && !ActivatedTooMuch)
                {
                    Logger.Info("Setting number of activation attempts to: {0}", CumulusData.ActivationAttempts + 1);
                    CumulusData.ActivationAttempts = CumulusData.ActivationAttempts + 1;
                }
            }
            catch (Exception e)
            {
                Logger.Error("activate otp skipped because an exception occurred:", e);
            }
            finally
            {
                CumulusMutex.ReleaseMutex();
                this.CalculateLicenseState();
                TriggerActivationEvent(eventArgs);
            }

            return cReturnCode;
        }

        /// <summary>
        /// Records a successful check: the time as seconds since the Unix epoch, a cleared error
        /// code, permission for one more auth-failure refresh, no further user refreshes and the
        /// normal check interval. Returns the stored seconds so CheckFailed can use them directly.
        /// </summary>
        double SetLastSuccessfulCheck()
        {
            TimeSpan t = EnvironmentSettings.Common.UtcNow.Subtract(epochUtc);
            double secondsSinceEpoch = t.TotalSeconds;
            CumulusData.LastSuccessfulCheck = secondsSinceEpoch;
            CumulusData.LastCheckErrorCode = CUMULUS_RETURN_CODE.OK;
            _CheckedCumulusAfterAuthFailed = false;  // after any successful check, we permit another attempt to syncronize flags
            _PreventUserLicenseRefreshes = true;
            SetLicenseCheckTimerInterval(_Config.LicenseCheckInterval_ms);

            Logger.Info("Set LastSuccessfulCheck: secondsSinceEpoch is {0} and last error code {1}, timer interval is {2}", CumulusData.LastSuccessfulCheck.ToString(), CumulusData.LastCheckErrorCode.ToString(), _Config.LicenseCheckInterval_ms);

            return secondsSinceEpoch;
        }

        /// <summary>
        /// Static and unnamed, so it is one process-local lock shared by every instance of this
        /// class.
        /// </summary>
        static private Mutex CumulusMutex = new Mutex();
        /// <summary>
        /// Compared exactly with the stored licenseState in CalculateLicenseState.
        /// </summary>
        static private readonly string LICENSESTATE_VALID = "VALID";
        /// <summary>
        /// Reference point for GracePeriodStarted and LastSuccessfulCheck, both of which are stored
        /// as seconds since this instant.
        /// </summary>
        static private readonly System.DateTime epochUtc = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Certificate check that passes only when the TLS handshake reported no policy errors;
        /// GetLicenseFromCumulus attaches it for staging hosts.
        /// </summary>
        public static bool CertCallBack(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Each call first updates the StagingClient feature from the current host: visible and
        /// enabled for staging, collapsed and disabled otherwise. lic stays null unless both the
        /// token step and GetLicense succeed, and the code from whichever step failed is returned.
        /// </summary>
        CUMULUS_RETURN_CODE GetLicenseFromCumulus(out CumulusAPI.License lic)
        {
            CUMULUS_RETURN_CODE cReturnCode = CUMULUS_RETURN_CODE.OK;

            if (IsStagingClient())
            {
                this.Features[FeatureIdentifiers.StagingClient] = new Feature(FeatureIdentifiers.StagingClient, Visibility.Visible, true);
                // The combined delegate is assigned back to the process-wide ServicePointManager
                // callback, so it takes part in HTTPS certificate validation for the whole
                // process.
                ServicePointManager.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback + CertCallBack;
            }
            else
            {
                this.Features[FeatureIdentifiers.StagingClient] = new Feature(FeatureIdentifiers.StagingClient, Visibility.Collapsed, false);
            }

            lic = null;
            CumulusAPI.AccessToken aToken;
            if (!this.GetAccessToken(out aToken, out cReturnCode))
            {
                // we were unable to renew our credentials
                // Confirm the license information with cumulus
                return cReturnCode;
            }

            if (!CumulusAPI.GetLicense(aToken, _CD.CredentialData, out lic, out cReturnCode))
            {
                Logger.Info("Could not confirm license against cumulus server.");
                return cReturnCode;
            }

            Logger.Info("Successfully received license from server");
            return cReturnCode;
        }

        /// <summary>
        /// With no timer, as under unit tests or before BeginLicenseCheckTimer runs, the change is
        /// dropped; outside unit tests it is logged once.
        /// </summary>
        void SetLicenseCheckTimerInterval(double v)
        {
            if (this.LicenseCheckTimer != null)
            {
                this.LicenseCheckTimer.Interval = v;
            }
            else
            {
                if (!EnvironmentSettings.Common.IsUnitTesting) // Ignore unit test errors where timer is purposely uninited.
                {
                    Logger.ErrorOnce("LicenseCheckTimer is null");
                }
            }
        }

        /// <summary>
        /// Relies on the numeric order of CUMULUS_RETURN_CODE. Codes below ERROR_INTERNAL are
        /// ignored, and the stored code only rises to the worst one seen. A stored code at or above
        /// ERROR_NO_DEVICE revokes the license at once and shortens the check interval. Lesser
        /// errors revoke only after LicenseCheckFailedTimeLimit has passed since the last success:
        /// with the default 5 days, a last success 6 days ago revokes and one 2 days ago does not.
        /// </summary>
        void CheckFailed(CUMULUS_RETURN_CODE CumulusErrorCode)
        {
            if (CumulusErrorCode < CUMULUS_RETURN_CODE.ERROR_INTERNAL)
            {
                Logger.Info("CheckFailed: ignoring fail because it is an internal code {0}", CumulusErrorCode.ToString());
                return; // No internal codes for license protection.
            }

            if (CumulusData.LastCheckErrorCode < CumulusErrorCode)
            {
                Logger.Info("CheckFailed: previous code was {0} and is being replaced by {1}", CumulusData.LastCheckErrorCode.ToString(), CumulusErrorCode.ToString());
                CumulusData.LastCheckErrorCode = CumulusErrorCode;
            }

            // First, check if we have an invalidation error.
            if (CumulusData.LastCheckErrorCode >= CUMULUS_RETURN_CODE.ERROR_NO_DEVICE)
            {
                Logger.Info("CheckFailed: Device Error {0}, invalidating license now.", CumulusData.LastCheckErrorCode.ToString());

                this.InvalidateLicense(string.Format("License revoked: {0}.", CumulusData.LastCheckErrorCode.ToString()));

                // Check license more often if our license got invalidated just in case.
                SetLicenseCheckTimerInterval(_Config.LicenseCheckErrInterval_ms);
                return;
            }

            // Second, if we have been failing long enough, invalidate the Subscription.
            double secondsSinceEpoch = CumulusData.LastSuccessfulCheck;

            // If for some reason this is the first time, initialize it.
            if (secondsSinceEpoch == 0)
            {
                // A zero means no success was ever recorded. It is treated as a success now, which
                // starts the time limit and also applies the other effects of
                // SetLastSuccessfulCheck.
                secondsSinceEpoch = SetLastSuccessfulCheck();
            }

            DateTime lastSuccessfulCheck = epochUtc.AddSeconds(secondsSinceEpoch);

            if ((EnvironmentSettings.Common.UtcNow.Subtract(lastSuccessfulCheck) > _Config.LicenseCheckFailedTimeLimit))
            {
                Logger.Info("Subscription grace period has exceeded time limit of {0}", _Config.LicenseCheckFailedTimeLimit.Days);
                this.InvalidateLicense(string.Format("License revoked: {0}.", CumulusData.LastCheckErrorCode.ToString()));
            }
            else
            {
                Logger.Info($"Grace period ({_Config.LicenseCheckFailedTimeLimit.Days}) still in effect.");
            }
        }

        /// <summary>
        /// Asks the server for the license when subscribed, or when credentials exist without
        /// license data; in any other state it returns early but still raises OnLicenseCheck
        /// through finally. A success stores the license and resets failure tracking; a failure
        /// goes to CheckFailed.
        /// </summary>
        void CheckLicenseFromServer()
        {
            LicenseChangedEventArgs eventArgs = new LicenseChangedEventArgs();
            eventArgs.CheckSuccess = false;
            eventArgs.PreviousEventState = _state;

            try
            {
                CumulusMutex.WaitOne();

                // if a legit subscription grace period is in effect, then exit.
                if (this._state != LicenseStates.Subscription)
                {
                    // This should not really happen, only if State was not calculated or some other unknown issue for which we
                    // need the ability to self-heal. Force a check.
                    if (_CD.CredentialData != null && _CD.LicenseData == null)
                    {
                        Logger.InfoOnce("License data is empty but there is credential information, an attempt will be made to refresh license.");
                    }
                    else
                    {
                        Logger.InfoOnce("License check to cumulus is not needed, Subscription state is: {0}", this._state.ToString());
                        return;
                    }
                }

                CumulusAPI.License localLicense = null;
                CUMULUS_RETURN_CODE ret = GetLicenseFromCumulus(out localLicense);

                eventArgs.CheckSuccess = (ret == CUMULUS_RETURN_CODE.OK);

                if (eventArgs.CheckSuccess)
                {
                    _CD.LicenseData = localLicense; // write to config file.
                    // Don't trigger an event here. What if SKU_ID is the same?
                    SetLastSuccessfulCheck();
                    return;
                }

                CheckFailed(ret);
            }
            finally
            {
                CumulusMutex.ReleaseMutex();
                var oldState = _state;
                this.CalculateLicenseState();
                // A failed check still reports success when recomputing moved _state into
                // Subscription from another state.
                if (!eventArgs.CheckSuccess && oldState != _state && _state == LicenseStates.Subscription)
                {
                    eventArgs.CheckSuccess = true;  // if the check failed, but we are back in a success state, lets claim success so that the dashboard will be notified.
                }
                eventArgs.CurrentEventState = _state;
                TriggerLicenseChangedEvent(eventArgs);
            }
        }

        /// <summary>
        /// Marks the stored license as revoked by replacing its licenseState with the message,
        /// which CalculateLicenseState reads as SubscriptionCanceled. With no license stored it
        /// changes nothing and returns false. The object is assigned back through the LicenseData
        /// setter rather than only changed in place.
        /// </summary>
        bool InvalidateLicense(string state)
        {
            CumulusAPI.License license = _CD.LicenseData;
            if (license == null)
            {
                return false;
            }
            license.licenseState = state;

            _CD.LicenseData = license;

            // it is best to trigger here, but then we would trigger twice

            return true;
        }

        /// <summary>
        /// Set by the first successful check; read by CanUserCallRefresh.
        /// </summary>
        bool _PreventUserLicenseRefreshes = false;

        ICumulusData _CD;
        ILicenseConfig _Config;
        /// <summary>
        /// Starts as UNKNOWN and is assigned only in CalculateLicenseState, which runs on several
        /// threads.
        /// </summary>
        LicenseStates _state = LicenseStates.UNKNOWN;
        /// <summary>
        /// Guards the single refresh after an auth failure in PostClientEvent; each successful
        /// check clears it.
        /// </summary>
        bool _CheckedCumulusAfterAuthFailed = false;
    }
}
