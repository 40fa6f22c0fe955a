/*
 * Base for license managers, with one static current manager that the static Initialize swaps in.
 * A swap terminates the old manager, attaches the product data, checks that the subclass filled in
 * exactly 26 features, and runs the subclass Initialize. It then raises OnManagerReset on the old
 * manager so its subscribers can move to the new one. Subclasses share the feature lookups, state
 * helpers and protected event triggers, and the interval properties default to Int32.MaxValue
 * milliseconds.
 */
using System;
using System.Threading;
using System.Timers;
using Microsoft.Win32;

namespace License
{
    public abstract class LicenseManager
    {
        public abstract LicenseStates LicenseState { get; }

        public static void Initialize(LicenseManager m, IProductData pdo)
        {
            LicenseManagerResetEventArgs eventArgs = new LicenseManagerResetEventArgs();
            eventArgs.PreviousManager = _Manager;
            eventArgs.CurrentManager = m;

            // The old manager is terminated and replaced before the checks below, so if they
            // throw, m is the current manager but its Initialize has not run.
            if (_Manager != null)
            {
                _Manager.Terminate();
                _Manager = null;
            }

            _Manager = m;
            _Manager._PDB = pdo;

            if (_Manager.Features == null)
            {
                throw new Exception("LicenseManager subclass did not properly set up feature definitions.");
            }

            // Exactly 26 entries are required; FeatureList.Count counts the name dictionary.
            if (_Manager.Features.Count != 26)
            {
                throw new Exception("LicenseManager subclass is missing feature definitions.");
            }

            _Manager.Initialize();

            // The reset event fires on the previous manager, whose subscribers receive both
            // managers in eventArgs; a first initialization raises nothing.
            if (eventArgs.PreviousManager != null)
            {
                eventArgs.PreviousManager.TriggerLicenseManagerResetEvent(eventArgs);
            }
        }

        protected abstract void Initialize();
        protected abstract void Terminate();

        public event LicenseManagerResetEventHandler OnManagerReset;
        public event LicenseActivationEventHandler OnLicenseActivation;
        public event LicenseChangedEventHandler OnLicenseCheck;

        protected event LicenseRefreshEventHandler OnLicenseRefresh;

        public static LicenseManager Manager { get => _Manager; }

        public IProductData ProductData { get => _PDB; }

        /// <summary>
        /// Trial counts as valid as well as Subscription.
        /// </summary>
        public bool IsLicenseValid { get => ( LicenseState == LicenseStates.Subscription || LicenseState == LicenseStates.Trial ); }

        // Trialware Feature
        public virtual int DaysLeftInGracePeriod()
        {
            return 0;
        }

        public virtual bool IsStagingClient() { return false; }

        public virtual string SKU { get { return String.Empty; } }

        public virtual string User { get { return String.Empty; } }
        public virtual string LicenseEmail { get { return String.Empty; } }

        public virtual string Key { get { return String.Empty; } }

        public virtual void ActivateKey(string key, string userEmail = null) { throw new NotImplementedException("ActivateKey called on manager that does not activate."); }

        public virtual bool CanAutoActivate { get { return false; } }
        public abstract bool CanActivate { get; }
        public abstract bool CanUserCallRefresh { get; }

        protected FeatureList Features { get; set; }

        /// <summary>
        /// Identifier lookups go through the name dictionary using the identifier's text.
        /// </summary>
        public Feature GetFeature(FeatureIdentifiers id)
        {
            return this.GetFeature(id.ToString());
        }

        public bool IsFeatureEnabled(FeatureIdentifiers id)
        {
            return this.IsFeatureEnabled(id.ToString());
        }

        public Feature GetFeature(string name)
        {
            return this.Features[name];
        }

        /// <summary>
        /// A name missing from the list throws from the dictionary lookup; false is returned only
        /// for a null entry or a disabled feature.
        /// </summary>
        public bool IsFeatureEnabled(string name)
        {
            Feature f = this.Features[name];
            if (f == null)
            {
                return false;
            }

            return f.Enabled;
        }

        /// <summary>
        /// Triggers invoke handlers synchronously on the calling thread; in CumulusLicenseManager
        /// these are worker and timer threads.
        /// </summary>
        protected void TriggerActivationEvent(LicenseActivationEventArgs eventArgs)
        {
            if (this.OnLicenseActivation != null)
            {
                this.OnLicenseActivation(this, eventArgs);
            }
        }

        protected void TriggerLicenseManagerResetEvent(LicenseManagerResetEventArgs eventArgs)
        {
            if (this.OnManagerReset != null)
            {
                this.OnManagerReset(this, eventArgs);
            }
        }

        protected void TriggerLicenseChangedEvent(LicenseChangedEventArgs eventArgs)
        {
            if (this.OnLicenseCheck != null)
            {
                this.OnLicenseCheck(this, eventArgs);
            }
        }

        /// <summary>
        /// Public so outside code can raise the protected OnLicenseRefresh; with no subscriber it
        /// does nothing.
        /// </summary>
        public void TriggerRefreshEvent(object sender, EventArgs eventArgs)
        {
            if (this.OnLicenseRefresh != null)
            {
                this.OnLicenseRefresh(sender, eventArgs);
            }
        }

        /// <summary>
        /// Int32.MaxValue milliseconds is about 24.9 days, the largest interval System.Timers.Timer
        /// accepts.
        /// </summary>
        protected virtual double ActivationCheckInterval
        {
            get
            {
                return Int32.MaxValue; // essentially no timer, until an override is hit based on implementation
            }
        }

        protected virtual double LicenseCheckInterval
        {
            get
            {
                return Int32.MaxValue; // essentially no timer, until an override is hit based on implementation
            }
        }

        protected virtual double LicenseCheckErrInterval
        {
            get
            {
                return Int32.MaxValue; // essentially no timer, until an override is hit based on implementation
            }
        }

        protected System.Timers.Timer ActivationTimer;
        protected System.Timers.Timer LicenseCheckTimer;

        /// <summary>
        /// The current manager for the process; only the static Initialize replaces it.
        /// </summary>
        private static LicenseManager _Manager = null;
        private IProductData _PDB = null;   // strictly to maintain interface compatibility.
    }
}
