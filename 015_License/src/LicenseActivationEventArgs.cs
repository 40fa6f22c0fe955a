/*
 * Reports whether an OTP activation stored credentials and whether a user started it manually.
 */
using System;

namespace License
{
    public class LicenseActivationEventArgs : EventArgs
    {
        public bool ActivationSuccess { get; set; }
        public bool WasManual { get; set; }
    }
}
