/*
 * Declares the license state values and the delegate signatures for activation, refresh,
 * license-change and reset events. The state numbers differ from their declaration order.
 */
using System;

namespace License
{
  public enum LicenseStates
  {
    UNKNOWN = -1,
    Trial = 0,
    TrialCanceled = 2,
    Subscription = 1,
    SubscriptionCanceled = 3,
    Static = 4
  };

  public delegate void LicenseActivationEventHandler(object sender, LicenseActivationEventArgs e);

  public delegate void LicenseRefreshEventHandler(object sender, EventArgs e);

  public delegate void LicenseChangedEventHandler(object sender, LicenseChangedEventArgs e);

  public delegate void LicenseManagerResetEventHandler(object sender, LicenseManagerResetEventArgs e);
}
