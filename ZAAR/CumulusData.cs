using System;
using DradeTia;
using License;

namespace ZAAR
{
    /// <summary>
    /// The cloud licence's state, kept in the settings database so that it outlives the process:
    /// the trial start, the activation attempts, the last check, the credentials and the licence.
    /// </summary>
    public class CumulusData : Datastore, ICumulusData
    {
        public const string Table = "CumulusData";

        public CumulusData() : base(Table) { }

        public double LastSuccessfulCheck
        {
            get => Get(Table, nameof(LastSuccessfulCheck), (double?)0).Value;
            set => Set(Table, nameof(LastSuccessfulCheck), (double?)value);
        }

        public CUMULUS_RETURN_CODE LastCheckErrorCode
        {
            get => (CUMULUS_RETURN_CODE)Get(Table, nameof(LastCheckErrorCode), (int?)0).Value;
            set => Set(Table, nameof(LastCheckErrorCode), (int?)value);
        }

        public int ActivationAttempts
        {
            get => Get(Table, nameof(ActivationAttempts), (int?)0).Value;
            set => Set(Table, nameof(ActivationAttempts), (int?)value);
        }

        /// <summary>
        /// Seconds since 1970 (UTC); 0 until the trial starts.
        /// </summary>
        public double GracePeriodStarted
        {
            get => Get(Table, nameof(GracePeriodStarted), (double?)0).Value;
            set => Set(Table, nameof(GracePeriodStarted), (double?)value);
        }

        public CumulusAPI.UserCredentials CredentialData
        {
            get => Get<CumulusAPI.UserCredentials>(Table, nameof(CredentialData), null);
            set => Set(Table, nameof(CredentialData), value);
        }

        public CumulusAPI.License LicenseData
        {
            get => Get<CumulusAPI.License>(Table, nameof(LicenseData), null);
            set => Set(Table, nameof(LicenseData), value);
        }

        public string LicenseEmail
        {
            get => Get(Table, nameof(LicenseEmail), (string)null);
            set => Set(Table, nameof(LicenseEmail), value);
        }

        protected override void ResetCache(object sender, EventArgs e) { }

        protected override bool DoesCache() { return false; }
    }
}
