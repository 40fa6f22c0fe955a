/*
 * Supplies the built-in license timings used when no config is given. These are a 30-day trial
 * when the grace feature is enabled and 1 day when it is not, a 1-hour activation interval, 5
 * automatic activation attempts, a check every 2 days, a check every 6 hours after a revoking
 * error, and revocation after 5 days without a successful check.
 */
using System;

namespace License
{
    public class DefaultLicenseConfig : ILicenseConfig
    {
        public TimeSpan LicenseActivationGreenGracePeriod
        {
            get
            {
                return new TimeSpan(30, 0, 0, 0);
            }
        }

        public TimeSpan LicenseActivationGreenGracePeriodFeatureOff
        {
            get
            {
                return new TimeSpan(1, 0, 0, 0);
            }
        }

        public TimeSpan LicenseActivationCheckInterval
        {
            get
            {
                return new TimeSpan(1, 0, 0);
            }
        }

        public int LicenseActivationAttemptsAllowed
        {
            get
            {
                return 5;
            }
        }

        public double LicenseCheckInterval_ms
        {
            get
            {
                return 2.0 * 24.0 * 3600.0 * 1000.0; // 2 days in milliseconds
            }
        }

        public double LicenseCheckErrInterval_ms
        {
            get
            {
                return 0.25 * 24.0 * 3600.0 * 1000.0; // 1/4 day in milliseconds
            }
        }

        public TimeSpan LicenseCheckFailedTimeLimit
        {
            get
            {
                return new TimeSpan(5,0,0,0);
            }
        }
    }
}
