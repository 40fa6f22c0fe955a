/*
 * Supplies a fixed license manager built like the static one but with a different feature mix. The
 * constructor builds the list once, and every overridden property returns a constant. Each
 * FeatureIdentifiers member before COUNT appears exactly once. MonitorMode and ICM are off, while
 * SBA_PushPolicy and all three TELEM_ entries are visible and true.
 */
using System;

namespace License
{
  public class TesterLicenseManager : LicenseManager
  {
    public TesterLicenseManager()
    {
      // The list is rebuilt here rather than inherited. AR_Protection is again visible but false,
      // the only visible entry with a false flag.
      Features = new FeatureList();

      Features.Add(new Feature(FeatureIdentifiers.VisibleUI, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.AllowGracePeriod, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.MonitorMode, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.SBA_PushPolicy, Visibility.Visible, true));
      Features.Add(new Feature(FeatureIdentifiers.StagingClient, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.ICM, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.ForceHebrew, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.PromptForManualUpdate, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.BetaClient, Visibility.Collapsed, false));
      Features.Add(new Feature(FeatureIdentifiers.AR_Protection, Visibility.Visible, false));

      Features.Add(new Feature(FeatureIdentifiers.TELEM_Datalake, Visibility.Visible, true));
      Features.Add(new Feature(FeatureIdentifiers.TELEM_ET1, Visibility.Visible, true));
      Features.Add(new Feature(FeatureIdentifiers.TELEM_GoogleAnalytics, Visibility.Visible, true));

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
    /// Empty: with no server or timer state, there is nothing to start here or release in
    /// Terminate.
    /// </summary>
    protected override void Initialize()
    {
    }

    protected override void Terminate()
    {
    }

    /// <summary>
    /// Reports Static (value 4), just like the static manager, so callers cannot tell the two apart
    /// by state alone.
    /// </summary>
    public override LicenseStates LicenseState
    {
      get
      {
        return LicenseStates.Static;
      }
    }

    /// <summary>
    /// Refresh and activation are refused because the feature set never changes after construction.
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
    /// The fixed Key and User strings are what set this manager's identity apart from the static
    /// one's.
    /// </summary>
    public override string Key
    {
      get
      {
        return "NUnitKey";
      }
    }

    public override string User
    {
      get
      {
        return "NUnitUser";
      }
    }

    /// <summary>
    /// Returns empty, not null, so callers can use the SKU string without a null check.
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
