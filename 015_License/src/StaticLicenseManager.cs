/*
 * Supplies a license manager whose answers never change. The constructor fills a feature list
 * once, and every overridden property returns a constant, so no activation, refresh or server
 * state is involved. The list names each FeatureIdentifiers member before COUNT exactly once. Only
 * MonitorMode, ICM and TELEM_Datalake get a true flag.
 */
using System;

namespace License
{
  public class StaticLicenseManager : LicenseManager
  {
    public StaticLicenseManager()
    {
      // A fresh list replaces any inherited one. AR_Protection is the one visible entry whose flag
      // is false.
      Features = new FeatureList();

      Features.Add(new Feature(FeatureIdentifiers.VisibleUI, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.AllowGracePeriod, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.MonitorMode, Visibility.Collapsed, true));
      Features.Add(new Feature(FeatureIdentifiers.SBA_PushPolicy, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.StagingClient, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.ICM, Visibility.Visible, true));
      Features.Add(new Feature(FeatureIdentifiers.ForceHebrew, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.PromptForManualUpdate, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.BetaClient, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.AR_Protection, Visibility.Visible, false));

      Features.Add(new Feature(FeatureIdentifiers.TELEM_Datalake, Visibility.Visible, true));
      Features.Add(new Feature(FeatureIdentifiers.TELEM_ET1, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.TELEM_GoogleAnalytics, Visibility.Collapsed, false));

      Features.Add(new Feature(FeatureIdentifiers.UX_NagMessages, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_SystemTray, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_About, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_EnterActivationKeyOnStart, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_MainWindow, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_ManualUpdate, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_SystemToast, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_SupportLink, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_BuyNow, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_ActivateNow, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_ActivateOTP, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.UX_ActivateNameAndOTP, Visibility.Collapsed, false));

      Features.Add(new Feature(FeatureIdentifiers.ActivateAsTelco, Visibility.Collapsed, false));
    }

    /// <summary>
    /// Empty because the features and answers are fixed in the constructor and getters, leaving
    /// nothing to start or stop.
    /// </summary>
    protected override void Initialize()
    {
    }

    /// <summary>
    /// Likewise empty: nothing is acquired here that would need releasing.
    /// </summary>
    protected override void Terminate()
    {
    }

    /// <summary>
    /// Always reports Static, whose numeric value is 4, whatever the feature list holds.
    /// </summary>
    public override LicenseStates LicenseState
    {
      get
      {
        return LicenseStates.Static;
      }
    }

    /// <summary>
    /// Refresh and activation are both refused, since the license cannot move out of the Static
    /// state.
    /// </summary>
    public override bool CanUserCallRefresh
    {
      get
      {
        return false;
      }
    }

    public override bool CanActivate
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Key and User are fixed strings, so every instance of this manager reports the same identity.
    /// </summary>
    public override string Key
    {
      get
      {
        return "MonitorModeKey";
      }
    }

    public override string User
    {
      get
      {
        return "MonitorModeUser";
      }
    }

    /// <summary>
    /// No SKU applies, so callers get an empty string, not null.
    /// </summary>
    public override string SKU
    {
      get
      {
        return String.Empty;
      }
    }
  }
}
