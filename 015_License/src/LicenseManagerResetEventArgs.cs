/*
 * Carries the replaced manager and its successor when the static manager is swapped.
 */
using System;

namespace License
{
    public class LicenseManagerResetEventArgs : EventArgs
    {
        public LicenseManager PreviousManager { get; set; }
        public LicenseManager CurrentManager { get; set; }
    }
}
