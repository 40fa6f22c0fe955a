/*
 * Declares the shared vocabulary of the license layer. FeatureIdentifiers names each switchable
 * feature. ICumulusData holds the mutable record of checks, attempts, grace period, credentials
 * and license. ILicenseConfig exposes read-only timing and attempt limits. IProductData reports
 * device and product facts such as bundle status and brand.
 */
using System;
using static License.CumulusAPI;

namespace License
{
  public enum FeatureIdentifiers
  {
    VisibleUI,
    AllowGracePeriod,
    MonitorMode,
    SBA_PushPolicy,
    ICM,
    PromptForManualUpdate,
    StagingClient,
    BetaClient,
    AR_Protection,
    ForceHebrew,
    ActivateAsTelco,
    UX_MainWindow,
    UX_About,
    UX_EnterActivationKeyOnStart,
    UX_ManualUpdate,
    UX_NagMessages,
    UX_SystemTray,
    UX_SystemToast,
    UX_SupportLink,
    UX_BuyNow,
    UX_ActivateNow,
    UX_ActivateOTP,
    UX_ActivateNameAndOTP,
    TELEM_GoogleAnalytics,
    TELEM_Datalake,
    TELEM_ET1,
    /// <summary>
    /// COUNT takes the value 26, the number of members declared before it, and NONE is 27; a
    /// feature inserted after COUNT would not be counted.
    /// </summary>
    COUNT,
    NONE
  }

  public interface ICumulusData
  {
    double LastSuccessfulCheck
    {
      get;
      set;
    }

    CUMULUS_RETURN_CODE LastCheckErrorCode
    {
      get;
      set;
    }

    int ActivationAttempts
    {
      get;
      set;
    }

    double GracePeriodStarted
    {
      get;
      set;
    }

    UserCredentials CredentialData
    {
      get;
      set;
    }

    /// <summary>
    /// Qualified so that License resolves to the nested CumulusAPI type rather than the enclosing
    /// namespace of the same name.
    /// </summary>
    CumulusAPI.License LicenseData
    {
      get;
      set;
    }

    string LicenseEmail
    {
      get;
      set;
    }
  }

  public interface ILicenseConfig
  {
    System.TimeSpan LicenseActivationGreenGracePeriod { get; }
    System.TimeSpan LicenseActivationGreenGracePeriodFeatureOff { get; }
    System.TimeSpan LicenseActivationCheckInterval { get; }
    int LicenseActivationAttemptsAllowed { get; }
    /// <summary>
    /// These two check intervals are plain millisecond counts, unlike the TimeSpan members; 60000
    /// here means one minute.
    /// </summary>
    double LicenseCheckInterval_ms { get; }
    double LicenseCheckErrInterval_ms { get; }
    System.TimeSpan LicenseCheckFailedTimeLimit { get; }
  }

  public interface IProductData
  {
    string DeviceGUID { get; }
    bool IsBundle { get; }
    bool IsBundleForTelco { get; }
    string BrandID { get; }
    string OTP { get; }
  }
}
