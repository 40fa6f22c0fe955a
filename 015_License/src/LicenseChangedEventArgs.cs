/*
 * Describes one license check: the state before and after, whether the check counted as a success,
 * and derived flags in which both Subscription and Trial count as valid.
 */
using System;

namespace License
{
    public class LicenseChangedEventArgs : EventArgs
    {
        public LicenseStates CurrentEventState { get; set; }
        public LicenseStates PreviousEventState { get; set; }

        public bool IsLicenseValid { get { return CurrentEventState == LicenseStates.Subscription || CurrentEventState == LicenseStates.Trial; } }
        public bool WasLicenseValid { get { return PreviousEventState == LicenseStates.Subscription || PreviousEventState == LicenseStates.Trial; } }

        public bool StateChanged { get { return PreviousEventState != CurrentEventState; } }

        public bool CheckSuccess { get; set; }

        public override string ToString()
        {
            // For example, a failed check that ends canceled prints "License Check Failed, Was:
            // Subscription, Is: SubscriptionCanceled".
            return string.Format(CheckSuccess ? "License Check Success, Was: {0}, Is: {1}" : "License Check Failed, Was: {0}, Is: {1}", this.PreviousEventState, this.CurrentEventState);
        }
    }
}
