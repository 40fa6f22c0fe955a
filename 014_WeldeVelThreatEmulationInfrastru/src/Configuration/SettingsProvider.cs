/*
 * Holds the service's active configuration in one process-wide instance. It parses policy XML (TE,
 * forensics, CP settings, static, BM and SA) into typed objects and derives exclusion lists,
 * extension lists and mode flags from them for other code to read. Default policies come from
 * embedded resources, or from a same-named file beside the calling assembly when one exists.
 * ApplyPolicy is the main entry point: for a TE policy it splits the browser-extension
 * additional-data string into key/value flags, and those flags set the reporting, logging and
 * archive switches and rebuild the BM and SA policies. The static policy must be loaded first,
 * because exclusions, the BM file location, upload limits and the cloud secret all read its
 * fields. A nested holder stages license changes, and a one-second timer promotes them.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Threading;

    using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
    using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
    using WeldeVel.ThreatEmulation.Infrastructure.File;
    using static WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;
    using WeldeVel.ThreatEmulation.Infrastructure.Misc;
    using WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;

    using EPNetDAF;

    using EPNetUtils.Core;
    using EPNetUtils.Extensions;
    using EPNetUtils.Helper;
    using EPNetUtils.Helper.Log;

    using Formatting = System.Xml.Formatting;

    /// <summary>
    /// Members are read from background threads such as the license timer and the secret-refresh
    /// thread, which is why a few flags are volatile. Properties with private setters change only
    /// through the Apply and Configure methods in this class.
    /// </summary>
    public class SettingsProvider
    {
        /// <summary>
        /// Created by the static initializer, so every caller of Instance shares this object. Its
        /// field initializers run at that moment, including the license holder, which starts its
        /// timer.
        /// </summary>
        private static SettingsProvider _instance = new SettingsProvider();
        /// <summary>
        /// Log source type passed to every log call in this class.
        /// </summary>
        private System.Type _source = typeof(SettingsProvider);
        /// <summary>
        /// Read by GetCpepmonOperatingMode, where it forces the Off mode only while
        /// IsTeLicenseCheckEnabled is also true.
        /// </summary>
        public volatile bool NoTeLicense;
        /// <summary>
        /// When a TE policy arrives with the license check disabled, a value held here is written
        /// back into File_protection_enabled and then cleared. Null means there is nothing to
        /// restore.
        /// </summary>
        public bool? Old_BE_FileProtection = null;
        public bool BE_FileProtectionWasChanged = false;
        /// <summary>
        /// Activation-code order, with GUIDB ahead of Scheduled.
        /// </summary>
        public volatile System.Collections.Generic.List<ePAC> PacPriority = new System.Collections.Generic.List<ePAC>() { ePAC.GUIDB, ePAC.Scheduled };

        /// <summary>
        /// Replaced as a whole each time ApplyPolicy receives a TE policy and null until then.
        /// DirectoryExclusions, Sha1Exclusions and FileMonitoringFileExtensions dereference it
        /// without a null check.
        /// </summary>
        public TEPolicy TePolicy
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by ApplyDefaultBMPolicy, or by ApplyBMPolicy, which merges an extension-supplied
        /// file, the default rules and the legacy exclusions.
        /// </summary>
        public BMPolicyInfo BMPolicy
        {
            get;
            private set;
        }

        /// <summary>
        /// Parsed from forensics policy XML. ProcessExclusions reads its process list, and the
        /// enforcement-action dictionary is built from it.
        /// </summary>
        public EFRPolicy EfrPolicy
        {
            get;
            private set;
        }

        /// <summary>
        /// Overwritten only when a forensics policy carries an Updatability element, so a later
        /// policy without one keeps the earlier value.
        /// </summary>
        public Updatability Updatability
        {
            get;
            private set;
        }

        /// <summary>
        /// Loaded by ApplyDefaultStaticPolicy with environment variables already expanded. It
        /// supplies the data, backup and report directories, the exclusion files, the cloud secret
        /// and the upload limits used throughout this class.
        /// </summary>
        public StaticPolicy StaticPolicy
        {
            get;
            private set;
        }

        /// <summary>
        /// When true, embedded policy resources are read from TESvc.exe instead of from this
        /// assembly's own file.
        /// </summary>
        public static bool IsDebugMode
        {
            get;
            set;
        }

        /// <summary>
        /// Set by ConfigureSecretFromRegistry. While it is true, TriggerInspectionSiteSecretUpdate
        /// returns without starting the refresh thread.
        /// </summary>
        public static bool IsLicenceOverriden
        {
            get;
            private set;
        }

        /// <summary>
        /// Changed only through ApplySAPolicy, which raises SAPolicyChangedEvent after each
        /// successful change.
        /// </summary>
        public SAPolicy SAPolicy
        {
            get;
            private set;
        }

        /// <summary>
        /// Raised with the new SA policy after every successful load in ApplySAPolicy. It is not
        /// raised when loading returns null.
        /// </summary>
        public event EventHandler<SAPolicy> SAPolicyChangedEvent;
        /// <summary>
        /// Starts true and becomes false when the TE flag fmap_enable is "false". Nothing in this
        /// class sets it back to true, so once false it stays false for this instance.
        /// </summary>
        private volatile bool _fmap_enable = true;

        /// <summary>
        /// These switches are recomputed from the additional-data flags each time a TE policy is
        /// applied.
        /// </summary>
        private bool _useNewReports = false;
        private bool _enableTeLicenseCheck = false;
        private bool _isSilentTE = false;
        /// <summary>
        /// Cached result of the registry check in IsZAMode, null until the first read.
        /// </summary>
        private bool? _ZAMode = null;
        /// <summary>
        /// Stops a second secret-refresh thread from starting. The thread clears it in its finally
        /// block.
        /// </summary>
        private bool _isRefreshThreadRunning = false;
        /// <summary>
        /// Reset and then set from the ex_archive flag on each TE policy. When true it adds bz and
        /// xz to the monitored extensions and drops complex exclusions that consist only of a gz,
        /// bz or xz file type.
        /// </summary>
        public bool isExArchive = false;

        public bool FileMapEnable
        {
            get
            {
                return this._fmap_enable;
            }
        }

        public bool UseNewReports
        {
            get
            {
                return this._useNewReports;
            }
        }

        public bool IsTeLicenseCheckEnabled
        {
            get
            {
                return this._enableTeLicenseCheck;
            }
        }

        public bool IsSilentTE
        {
            get
            {
                return this._isSilentTE;
            }
        }

        /// <summary>
        /// The install mode is read from the registry once and cached, so this instance doesn't see
        /// later registry changes.
        /// </summary>
        public bool IsZAMode
        {
            get
            {
                if (_ZAMode != null) return (bool)_ZAMode;

                string EFRmode = (string)Misc.Utilities.ReadSoftwareRegistryKeyValue(Misc.Utilities.EFRRegKey, "EFRInstallMode");
                // Standalone, ZAAR and ZAMM, compared case-insensitively, count as ZA mode. Any
                // other value counts as normal mode, including a missing one, because
                // string.Compare orders null before any string and so returns nonzero.
                if (string.Compare(EFRmode, "Standalone", true) == 0 ||
                    string.Compare(EFRmode, "ZAAR", true) == 0 || 
                    string.Compare(EFRmode, "ZAMM", true) == 0)
                {
                    CallbackLogManager.Instance.Info(this._source, "TE in ZA mode.");
                    _ZAMode = true;
                }
                else
                {
                    CallbackLogManager.Instance.Info(this._source, "TE in Normal mode.");
                    _ZAMode = false;
                }

                return (bool)_ZAMode;
            }
        }

        /// <summary>
        /// Builds a new list on each read, so each read hits the disk. The list holds the entries
        /// from the static policy's JSON exclusion file, followed by the EFR policy's process
        /// exclusions.
        /// </summary>
        public List<ExclusionEntry> ProcessExclusions
        {
            get
            {
                // File.ReadAllText throws if the exclusion file is missing, and the exception goes
                // to the caller.
                List<ExclusionEntry> processExclusions = StringUtilities.DeserializeJson<List<ExclusionEntry>>(File.ReadAllText(this.StaticPolicy.ProcessExclusionFile));

                // Each level of the EFR process list is checked for null, so a missing forensics
                // policy yields only the file's entries.
                if ((this.EfrPolicy != null) && (this.EfrPolicy.ProcessExclusion != null) && (this.EfrPolicy.ProcessExclusion.ProcessList != null)
                    && (this.EfrPolicy.ProcessExclusion.ProcessList.Process != null))
                {
                    foreach (ProcessExclusionEntry pe in this.EfrPolicy.ProcessExclusion.ProcessList.Process)
                    {
                        ExclusionEntry ee = new ExclusionEntry();
                        // Dashes are stripped from the MD5, so "AB-CD-EF" becomes "ABCDEF".
                        if (!string.IsNullOrEmpty(pe.Md5)) ee.ProcessMd5 = pe.Md5.Replace("-", "");
                        if (!string.IsNullOrEmpty(pe.FileName)) ee.ProcessPath = pe.FileName;
                        if (!string.IsNullOrEmpty(pe.Signer)) ee.ProcessSignerName = pe.Signer;
                        if (!string.IsNullOrEmpty(pe.OriginalFileName)) ee.ProcessOriginalName = pe.OriginalFileName;
                        // Fields left empty above stay unset. Only entries whose Valid property is
                        // true are added.
                        if (ee.Valid)
                        {
                            processExclusions.Add(ee);
                        }
                    }
                }

                return processExclusions;
            }
        }

        /// <summary>
        /// The backup and report directories come first in every result, so they stay excluded even
        /// when the TE policy lists no folders.
        /// </summary>
        public List<ExclusionEntry> DirectoryExclusions
        {
            get
            {
                List<ExclusionEntry> directoryExclusions = new List<ExclusionEntry>();
                directoryExclusions.Add(new ExclusionEntry() { FilePath = this.StaticPolicy.BackupDir });
                directoryExclusions.Add(new ExclusionEntry() { FilePath = this.StaticPolicy.ReportDir });

                if ((this.TePolicy.ExclusionLists == null) || (this.TePolicy.ExclusionLists.ExclusionList == null))
                    return directoryExclusions;

                // Only the first list whose ListType is "folder" (in any case) is used, and later
                // folder lists are ignored. Null items in it are skipped.
                var folderExclusions = this.TePolicy.ExclusionLists.ExclusionList.Where(s => String.Equals(s.ListType, "folder", StringComparison.InvariantCultureIgnoreCase));

                if (!folderExclusions.Any())
                    return directoryExclusions;

                foreach (string item in folderExclusions.First().ExcludedItemList.ExcludedItem)
                    if (item != null)
                        directoryExclusions.Add(new ExclusionEntry() { FilePath = item });

                return directoryExclusions;
            }
        }

        /// <summary>
        /// Reads only the first list whose ListType is "sha1", and each item becomes an entry with
        /// only Sha1 set. Unlike DirectoryExclusions, this list has no fixed entries.
        /// </summary>
        public List<ExclusionEntry> Sha1Exclusions
        {
            get
            {
                List<ExclusionEntry> sha1Exclusions = new List<ExclusionEntry>();

                if ((this.TePolicy.ExclusionLists == null) || (this.TePolicy.ExclusionLists.ExclusionList == null))
                    return sha1Exclusions;

                var hashExclusions = this.TePolicy.ExclusionLists.ExclusionList.Where(s => String.Equals(s.ListType, "sha1", StringComparison.InvariantCultureIgnoreCase));

                if (!hashExclusions.Any())
                    return sha1Exclusions;

                foreach (string item in hashExclusions.First().ExcludedItemList.ExcludedItem)
                    sha1Exclusions.Add(new ExclusionEntry() { Sha1 = item });

                return sha1Exclusions;
            }
        }

        /// <summary>
        /// Rebuilt from the Low, Medium and High enforcement actions of each forensics policy, and
        /// null until one is applied.
        /// </summary>
        public Dictionary<VerdictConfidenceEnum, Infrastructure.File.FileInfo.EnforcementActionEnum> EnforcementActionsDictionary
        {
            get;
            private set;
        }

        /// <summary>
        /// Empty when file monitoring is off. Otherwise an extension is included when its action is
        /// "emulate", or when it is "default" and the default action for files written to the file
        /// system is "emulate"; comparisons trim and lower-case the values. Example: under default
        /// action "emulate", an element with ext "docx" and action " Default" is included; under
        /// default action "ignore" it is not.
        /// </summary>
        public List<string> FileMonitoringFileExtensions
        {
            get
            {
                List<string> fileExtensions = new List<string>();

                if (TePolicy.FileMonitoring.FileMonitorEnabled.Value)
                {
                    foreach (var fileElement in TePolicy.FileMonitoring.FileExtensions.FileExtensionElement)
                    {
                        if (fileElement.Fileaction.Trim().ToLower() == "emulate")
                        {
                            fileExtensions.Add(fileElement.Ext);
                        }
                        else if ((fileElement.Fileaction.Trim().ToLower() == "default") && (TePolicy.FileMonitoring.DefaultActionForFilesWrittenToFileSystem.Trim().ToLower() == "emulate")) //default is to emulate other wise it would not be part of the list
                        {
                            fileExtensions.Add(fileElement.Ext);
                        }
                    }

                    // The matching bz and xz type exclusions are dropped in
                    // FillBMPolicyWithLegacyRules.
                    if (isExArchive)
                    {
                        fileExtensions.Add("bz");
                        fileExtensions.Add("xz");
                    }
                }

                return fileExtensions;
            }
        }

        /// <summary>
        /// False until a CP settings policy allows telemetry. A later CP settings policy without
        /// the telemetry element turns it off again.
        /// </summary>
        public bool AllowTelemetry
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Taken from the forensics policy's LogAll value, and false when that value is absent.
        /// </summary>
        public bool AntexEnableAllLogs
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Rebuilt from the TE policy's semicolon-separated key=value string on each TE apply.
        /// ApplyPolicy reads its flags right afterwards.
        /// </summary>
        public Dictionary<String, String> BrowserExtensionsAdditionalDataMap
        {
            get;
            set;
        }

        public static SettingsProvider Instance
        {
            get
            {
                return SettingsProvider._instance;
            }
        }

        /// <summary>
        /// The embedded resource is always read first; text from an override file beside the
        /// calling assembly then replaces it.
        /// </summary>
        public string GetHardcodedPolicyXml(string PolicyFileName)
        {
            string ret = null;
            if (IsDebugMode)
                ret = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString("TESvc.exe", PolicyFileName);
            else
                ret = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString(typeof(SettingsProvider).Assembly.Location, PolicyFileName);

            // A policy file next to the calling assembly takes the place of the embedded resource.
            // In debug mode the resource is read from TESvc.exe rather than from this assembly.
            string FileName = Path.Combine(EPNetUtils.Helper.AssemblyHelper.GetCallingAssemblyDirectoryPath(), PolicyFileName);
            if (File.Exists(FileName))
                ret = File.ReadAllText(FileName);

            return ret;
        }

        /// <summary>
        /// Keeps the current license and a staged candidate. The License setter stages values, and
        /// LicenseCheckTimer promotes them once a second. A good candidate takes effect on the next
        /// tick. The bad-license marker waits out the grace period while the license check is
        /// enabled, and takes effect at once when it is disabled.
        /// </summary>
        public class TeLicenseHolder
        {
            private System.Type _source = typeof(TeLicenseHolder);
            /// <summary>
            /// Marker value meaning no valid license. The setter stages it with a grace delay, and
            /// IsValidLicense treats it as invalid.
            /// </summary>
            public const string _badLicense = "__NO_TE_LICENSE__";
            /// <summary>
            /// Marker for an unparseable license payload. The setter logs it and keeps the current
            /// license, and does not stage it.
            /// </summary>
            public const string _badPayloadXML = "__BAD_XML__";
            private string currentLicense = null;
            /// <summary>
            /// Minutes a staged bad-license marker waits before replacing the current license.
            /// </summary>
            private int gracePeriod = 0;  // in minutes
            private Timer timerGraceCheck = null;
            /// <summary>
            /// Deadline after which a staged bad-license marker may be promoted. It is set when the
            /// marker is staged.
            /// </summary>
            private DateTime GraceLicenseUpdateTime = DateTime.Now;
            /// <summary>
            /// Starts empty, matching currentLicense after construction, so the first ticks see no
            /// change.
            /// </summary>
            private string licenseCandidate = "";
            /// <summary>
            /// Time spent in the previous license state, passed to both events. It is updated when
            /// the bad marker is promoted after the grace period, or when a good license replaces
            /// the bad marker.
            /// </summary>
            private TimeSpan lastLicenseChangeTimeSpan = TimeSpan.Zero;
            private DateTime lastLicenseChangeTime = DateTime.Now;

            public delegate void BadLicenseDelegate(string BadLicense, TimeSpan ts);
            public event BadLicenseDelegate OnBadLicense;
            public delegate void GoodLicenseDelegate(string GoodLicense, TimeSpan ts);
            public event BadLicenseDelegate OnGoodLicense;

            public TeLicenseHolder(int minutesToPendBadLicenseChange = 5)
            {
                this.currentLicense = "";
                this.gracePeriod = minutesToPendBadLicenseChange;
                GraceLicenseUpdateTime = DateTime.Now;

                // First tick after one second, then every second, with this holder passed as the
                // timer state.
                this.timerGraceCheck = new Timer(LicenseCheckTimer, this, 1000, 1*1000);
            }

            /// <summary>
            /// Releases the timer if the holder is ever finalized.
            /// </summary>
            ~TeLicenseHolder()
            {
                if (this.timerGraceCheck != null)
                {
                    this.timerGraceCheck.Dispose();
                    this.timerGraceCheck = null;
                }
            }


            /// <summary>
            /// Runs on a thread-pool thread each second. If the candidate equals the current
            /// license, nothing happens. The bad marker goes through the grace logic. Any other
            /// value is taken as a new good license: it is promoted immediately and OnGoodLicense
            /// is raised with the previous value.
            /// </summary>
            private static void LicenseCheckTimer(object state)
            {
                TeLicenseHolder licenceHolder = state as TeLicenseHolder;

                if (licenceHolder.licenseCandidate == licenceHolder.currentLicense)
                {
                    // do nothing, license not changed
                }
                else if (licenceHolder.licenseCandidate == _badLicense)
                {
                    // While the license check is disabled, the bad marker is adopted on this tick
                    // without waiting for the grace period.
                    if (SettingsProvider.Instance.IsTeLicenseCheckEnabled == false)
                    {
                        String old_licence = licenceHolder.currentLicense;
                        licenceHolder.currentLicense = licenceHolder.licenseCandidate;
                        if (licenceHolder.OnBadLicense != null)
                            licenceHolder.OnBadLicense.Invoke(old_licence, licenceHolder.lastLicenseChangeTimeSpan);
                    }

                    // Example: a marker staged at 10:00 with a 5-minute grace period gets a 10:05
                    // deadline. Ticks before then leave currentLicense unchanged, and the first
                    // tick after 10:05 promotes it and raises OnBadLicense.
                    if (licenceHolder.GraceLicenseUpdateTime < DateTime.Now)        //  update to new license - grace period expired
                    {
                        licenceHolder.lastLicenseChangeTimeSpan = DateTime.Now - licenceHolder.lastLicenseChangeTime;
                        licenceHolder.lastLicenseChangeTime = DateTime.Now;
                        String old_licence = licenceHolder.currentLicense;
                        licenceHolder.currentLicense = licenceHolder.licenseCandidate;
                        if (licenceHolder.OnBadLicense != null)
                            licenceHolder.OnBadLicense.Invoke(old_licence, licenceHolder.lastLicenseChangeTimeSpan);
                    }
                }
                else  // new good license received
                {
                    // Elapsed time is measured only when leaving the bad state, so a good license
                    // replacing another good one keeps the previous timespan.
                    if (licenceHolder.IsValidLicense() == false)
                    {
                        licenceHolder.lastLicenseChangeTimeSpan = DateTime.Now - licenceHolder.lastLicenseChangeTime;
                        licenceHolder.lastLicenseChangeTime = DateTime.Now;
                    }
                    String old_licence = licenceHolder.currentLicense;
                    licenceHolder.currentLicense = licenceHolder.licenseCandidate;
                    if (licenceHolder.OnGoodLicense != null)
                        licenceHolder.OnGoodLicense.Invoke(old_licence, licenceHolder.lastLicenseChangeTimeSpan);
                }        
            }

            public string License
            {
                get
                {
                    // In ZA mode the getter returns a fixed string instead of the stored license.
                    if (SettingsProvider.Instance.IsZAMode)
                        return "<ZA_LICENSE_KEY>";
                    else
                        return this.currentLicense;
                }
                set
                {
                    // A value that is null, empty, equal to the current license or equal to the
                    // staged candidate is ignored. Repeatedly setting the bad marker therefore
                    // doesn't push its grace deadline further out.
                    if (string.IsNullOrEmpty(value) == false && currentLicense != value && licenseCandidate != value)
                    {
                        if (value == _badLicense)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "New BAD TE license is going to be installed after grace period ({0} minutes). Continue using old license for now", gracePeriod);
                            // Staging the marker starts the grace countdown from now.
                            GraceLicenseUpdateTime = DateTime.Now.AddMinutes(gracePeriod);
                            licenseCandidate = value;
                        }
                        else if (value == _badPayloadXML)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "New TE license candidate XML is BAD! Continue with old license.");
                            return;
                        }
                        else
                        {
                            // A good candidate waits only for the next timer tick, which comes
                            // within about a second.
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "New Good TE license is going to be installed now...");
                            licenseCandidate = value;
                        }
                    }
                }
            }

            /// <summary>
            /// Only the bad marker counts as invalid. An empty string or any other value counts as
            /// valid.
            /// </summary>
            public bool IsValidLicense()
            {
                return (currentLicense == _badLicense) ? false : true;
            }

        }

        /// <summary>
        /// Result of ApplyPolicy: Applied when a known type is parsed, Unknown for unrecognized
        /// policy types, and Failed when an exception is caught.
        /// </summary>
        public enum PolicyUpdateResultEnum
        {
            Unknown,
            Applied,
            Failed,
            Ignored
        }

        /// <summary>
        /// Created together with the singleton, so its one-second timer runs from first use of
        /// SettingsProvider, with the default 5-minute grace period.
        /// </summary>
        public TeLicenseHolder licenseHolder = new TeLicenseHolder();

        public void ApplyDefaultTEPolicy()
        {
            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "Applying default TE policy");
            // Tagged Scheduled, so in ZA mode ApplyPolicy also turns off the browser extension for
            // this default policy.
            PolicyContainer pc = new PolicyContainer(GetHardcodedPolicyXml("TEPolicy.xml"), ePAC.Scheduled, ePolicyType.TEPolicy);
            // The default BM policy is set before ApplyPolicy runs, so BMPolicy has a value even
            // if the TE branch throws before it reaches ApplyBMPolicy.
            this.ApplyDefaultBMPolicy();
            this.ApplyPolicy(pc);
        }

        public void ApplyDefaultEFRPolicy()
        {

            // Tagged GUIDB. In ZA mode, ApplyPolicy replaces this XML with the same embedded
            // forensics resource anyway.
            PolicyContainer pc = new PolicyContainer(GetHardcodedPolicyXml("ForensicsPolicy.xml"), ePAC.GUIDB, ePolicyType.ForensicsPolicy);
            this.ApplyPolicy(pc);
        }

        /// <summary>
        /// Uses the same resource-then-file lookup as GetHardcodedPolicyXml, then expands
        /// environment variables in the attributed properties. It must run before anything that
        /// reads StaticPolicy.
        /// </summary>
        public void ApplyDefaultStaticPolicy()
        {
            string PolicyXml = null;
            if (IsDebugMode)
                PolicyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString("TESvc.exe", "StaticPolicy.xml");
            else
                PolicyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString(typeof(SettingsProvider).Assembly.Location, "StaticPolicy.xml");

            string FileName = Path.Combine(EPNetUtils.Helper.AssemblyHelper.GetCallingAssemblyDirectoryPath(), "StaticPolicy.xml");
            if (File.Exists(FileName))
                PolicyXml = File.ReadAllText(FileName);

            this.StaticPolicy = StringUtilities.DeserializeXmlFromString<StaticPolicy>(PolicyXml);
            this.ExpandEnviornmentVariableSettings(this.StaticPolicy);
        }

        /// <summary>
        /// Returns a new object on each call, so callers can add rules without touching BMPolicy. A
        /// missing BMRules list becomes an empty one.
        /// </summary>
        public BMPolicyInfo LoadDefaultBMPolicy()
        {
            BMPolicyInfo bmPolicy = null;
            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BMPolicy: Applying default BMPolicy Rules");
            string PolicyXml = null;
            if (IsDebugMode)
                PolicyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString("TESvc.exe", "BMPolicy.xml");
            else
                PolicyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString(typeof(SettingsProvider).Assembly.Location, "BMPolicy.xml");

            string FileName = Path.Combine(EPNetUtils.Helper.AssemblyHelper.GetCallingAssemblyDirectoryPath(), "BMPolicy.xml");

            if (File.Exists(FileName))
                PolicyXml = File.ReadAllText(FileName);

            bmPolicy = StringUtilities.DeserializeXmlFromString<BMPolicyInfo>(PolicyXml);
            if (bmPolicy.BMRules == null)
                bmPolicy.BMRules = new List<BMRule>();

            return bmPolicy;
        }

        public void ApplyDefaultBMPolicy()
        {
            this.BMPolicy = LoadDefaultBMPolicy();
        }

        /// <summary>
        /// Order matters: the static policy loads first, because the TE branch of ApplyPolicy reads
        /// StaticPolicy for the data directory, the exclusion files and the upload limits.
        /// </summary>
        public void ApplyDefaultPolicy(bool applyStatic = true, bool applyEfr = true, bool applyTE = true)
        {
            if (applyStatic)
                this.ApplyDefaultStaticPolicy();
            if (applyEfr)
                this.ApplyDefaultEFRPolicy();
            if (applyTE)
                this.ApplyDefaultTEPolicy();
        }

        public delegate void SecretUpdateDelegate();

        /// <summary>
        /// A registry override is applied first. Without one, at most one background thread is
        /// started; it polls for a secret until it gets one that differs from the current
        /// CloudSecret.
        /// </summary>
        public void TriggerInspectionSiteSecretUpdate()
        {
            ConfigureSecretFromRegistry();

            if (IsLicenceOverriden)
            {
                return;
            }

            if (_isRefreshThreadRunning)
                return;

            _isRefreshThreadRunning = true;

            // Each pass calls GetLicensesFromEpsServer, waits 10 seconds and then reads
            // GetLicenses. An empty result, or one equal to the current secret ignoring case,
            // waits 5 minutes and then loops.
            ThreadStart t = () =>
            {
                try
                {
                    while (true)
                    {
                        String newSecret = DAFWrapper.Instance.DAFBridge.GetLicensesFromEpsServer();
                        Thread.Sleep(10000);
                        newSecret = DAFWrapper.Instance.DAFBridge.GetLicenses();

                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Debug, "Received secret");
                        if (string.IsNullOrWhiteSpace(newSecret) || string.Equals(this.StaticPolicy.CloudSecret, newSecret, StringComparison.InvariantCultureIgnoreCase))
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Debug, "Received the same secret waiting 5 minutes");
                            Thread.Sleep(5 * 60 * 1000);    //wait 5 minutes
                        }
                        else
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Debug, "Secret updated successfully");
                            this.StaticPolicy.CloudSecret = newSecret;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Error, ex.ToString());
                    // Any exception ends the loop after it is logged and reported. The finally
                    // block clears the running flag, so a later call can start a new thread.
                    DataAggregator.Instance.ReportException(ex, TelemetryStability.Exception, string.Empty);
                }
                finally
                {
                    this._isRefreshThreadRunning = false;
                }
            };

            // Runs as a background thread, so it doesn't keep the process alive at shutdown.
            Thread thr = new Thread(t)
            {
                IsBackground = true
            };
            thr.Start();
        }

        /// <summary>
        /// A non-empty OverrideLicense value replaces CloudSecret and marks the licence as
        /// overridden. Otherwise only the flag is cleared, and CloudSecret keeps its value.
        /// StaticPolicy must already be loaded.
        /// </summary>
        public bool ConfigureSecretFromRegistry()
        {
            string license = (string)Misc.Utilities.ReadSoftwareRegistryKeyValue(Misc.Utilities.UnprotectedTERegKey, "OverrideLicense");
            if (!string.IsNullOrEmpty(license))
            {
                this.StaticPolicy.CloudSecret = license;
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "Overriding cloud licence from registry.");
                IsLicenceOverriden = true;
                return true;
            }
            else
            {
                IsLicenceOverriden = false;
                return false;
            }
        }

        /// <summary>
        /// Dispatches on the policy type. An exception in any branch is logged and reported as
        /// Failed, and properties assigned before the exception keep their new values.
        /// </summary>
        public PolicyUpdateResultEnum ApplyPolicy(PolicyContainer pc, bool defaultPolicy = false)
        {
            try
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Debug, "Applying policy [{0}]: {1}", pc, pc.PolicyXml.RemoveSpecialCharacters(StringUtilities.RemAllExceptSpaces));

                switch (pc.PolicyType)
                {
                    case ePolicyType.TEPolicy:
                        // In ZA mode the incoming XML is discarded and the embedded ZA TE policy
                        // is used instead.
                        if (Instance.IsZAMode)
                            pc.PolicyXml = GetHardcodedPolicyXml("TEPolicy_ZA.xml");

                        TePolicy = StringUtilities.DeserializeXmlFromString<TEPolicy>(pc.PolicyXml);
                        // Only Scheduled policies in ZA mode have the browser extension turned off
                        // and its ID cleared.
                        if (IsZAMode && pc.PolicyActivationCode == ePAC.Scheduled)
                        {
                            TePolicy.BrowserExtension.BrowserExtensionsEnabled = false; 
                            TePolicy.BrowserExtension.ChromeExtensionId = null;
                        }
                        // An empty ExclusionLists object is supplied when missing, so the
                        // exclusion properties can test its inner list directly.
                        if (TePolicy.ExclusionLists == null)
                            TePolicy.ExclusionLists = new ExclusionLists();

                        // When default environments are requested, the environment list is
                        // replaced with an empty image list.
                        if (TePolicy.EmulationEnvironment.UseDefaultEnvironments.GetValueOrDefault() == true)
                            TePolicy.EmulationEnvironment.EnvironmentList = new EnvironmentList() { Image = new System.Collections.Generic.List<string>() };

                        //Override ExtensionId via registry
                        string overrideExtensionId = Misc.Utilities.ReadSoftwareRegistryKeyValue(Misc.Utilities.UnprotectedTERegKey, "ChromeExtensionId") as string;
                        // The registry value is applied after the ZA clearing above, so it takes
                        // precedence in ZA mode as well.
                        if (!string.IsNullOrEmpty(overrideExtensionId))
                        {
                            TePolicy.BrowserExtension.ChromeExtensionId = overrideExtensionId;
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "Overriding ChromeExtensionId from registry. ChromeExtensionId: '{0}'", overrideExtensionId);
                        }

                        // Must run before the TryGetValue calls below, which read the map it
                        // builds.
                        SetBrowserExtensionsAdditionalDataMap();               

                        // Comparing a nullable bool with false is true only for an explicit false.
                        // A null Enable_te leaves the extension setting unchanged.
                        if (this.TePolicy.Enable_te == false)
                            this.TePolicy.BrowserExtension.BrowserExtensionsEnabled = false;

                        //parse BE flags
                        string pathFromBrowserExtentionFlags = null;
                        string te_bmFromBrowserExtentionFlags = null;
                        string exArchive = null;
                        string RelevantExtensionFile = null;
                        string RelevantExtensionLogLevel = null;
                        string newReports = null;
                        string isSilentTE = null;

                        // A missing key leaves its variable null, which the code below treats as
                        // the flag being absent.
                        BrowserExtensionsAdditionalDataMap.TryGetValue("bm_policy_path", out pathFromBrowserExtentionFlags);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("te_bm_status", out te_bmFromBrowserExtentionFlags);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("ex_archive", out exArchive);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("fmap_enable", out RelevantExtensionFile);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("log_level", out RelevantExtensionLogLevel);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("new_reports", out newReports);
                        BrowserExtensionsAdditionalDataMap.TryGetValue("te", out isSilentTE);
                        string disableTELicenseCheck = null;
                        BrowserExtensionsAdditionalDataMap.TryGetValue("enable_te_license_check", out disableTELicenseCheck);
                        // The license check is on only when enable_te_license_check is "true" in
                        // any case. Any other value, or none, turns it off and restores a saved
                        // file-protection setting.
                        if (!string.IsNullOrEmpty(disableTELicenseCheck) && string.Compare(disableTELicenseCheck, "true", true) == 0)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "TE License Check enabled.");
                            this._enableTeLicenseCheck = true;
                        }
                        else
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "TE License Check disabled.");
                            this._enableTeLicenseCheck = false;
                            if (this.Old_BE_FileProtection.HasValue)
                            {
                                this.TePolicy.BrowserExtension.File_protection_enabled = this.Old_BE_FileProtection;
                                this.Old_BE_FileProtection = null;
                            }
                        }

                        // Silent mode needs te=silent in any case. Anything else clears it.
                        if (!string.IsNullOrEmpty(isSilentTE) && string.Compare(isSilentTE, "silent", true) == 0)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "TE is working in silent mode.");
                            this._isSilentTE = true;
                        }
                        else
                        {
                            this._isSilentTE = false;
                        }
                        // New reports need new_reports=enabled in any case. Anything else selects
                        // the old reports.
                        if (!string.IsNullOrEmpty(newReports) && string.Compare(newReports, "enabled", true) == 0)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "New summary reports are enabled");
                            this._useNewReports = true;
                        }
                        else
                        {
                            this._useNewReports = false;
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "Old reports are used");
                        }
                        // Only "debug" changes the log level here. Other values leave the current
                        // level in place.
                        if (!string.IsNullOrEmpty(RelevantExtensionLogLevel) && string.Compare(RelevantExtensionLogLevel, "debug", true) == 0)
                            Loghelper.SetLevel(LogLevel.Debug);

                        //traps for disabling fmap
                        if (!string.IsNullOrEmpty(RelevantExtensionFile) && string.Compare(RelevantExtensionFile, "false", true) == 0) this._fmap_enable = false; //disables fmap if extension fmap flag says so

                        // Reset first, so a policy without ex_archive turns extended archive
                        // support off.
                        this.isExArchive = false;
                        if (!string.IsNullOrEmpty(exArchive) && string.Compare(exArchive, "true", true) == 0)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "ex_archive == true, enabling extended archive support");
                            this.isExArchive = true;
                        }

                        //Normalize to to close to old logic
                        if (defaultPolicy && pathFromBrowserExtentionFlags == null)
                            pathFromBrowserExtentionFlags = "";

                        // After the normalization above, a default policy without bm_policy_path
                        // passes "" rather than null. The copy from "" then fails and is logged,
                        // and the saved local BMPolicy.xml is read rather than deleted.
                        // te_bm_status values on, off and silent map to Block, Off and Silent. A
                        // missing status keeps the file's own BlockMode. Any other value skips
                        // ApplyBMPolicy, so BMPolicy stays as it was.
                        if (te_bmFromBrowserExtentionFlags == null)
                            this.ApplyBMPolicy(pathFromBrowserExtentionFlags, null, this.isExArchive);
                        else if (string.Compare(te_bmFromBrowserExtentionFlags, "on", true) == 0)
                            this.ApplyBMPolicy(pathFromBrowserExtentionFlags, OperatingModeEnum.Block, this.isExArchive);
                        else if (string.Compare(te_bmFromBrowserExtentionFlags, "off", true) == 0)
                            this.ApplyBMPolicy(pathFromBrowserExtentionFlags, OperatingModeEnum.Off, this.isExArchive);
                        else if (string.Compare(te_bmFromBrowserExtentionFlags, "silent", true) == 0)
                            this.ApplyBMPolicy(pathFromBrowserExtentionFlags, OperatingModeEnum.Silent, this.isExArchive);

                        string saFromBrowserExtentionFlags = null;
                        BrowserExtensionsAdditionalDataMap.TryGetValue("sa_mode", out saFromBrowserExtentionFlags);
                        // sa_mode overrides the SA monitoring mode when it parses as an SAModeEnum
                        // name. Otherwise LoadSAPolicy falls back to the TE policy's SA_mode.
                        this.ApplySAPolicy(saFromBrowserExtentionFlags);

                        //parse values from flags
                        string limitFromBrowserExtentionFlagsPerDay = null;
                        int limitperDay = 0;
                        BrowserExtensionsAdditionalDataMap.TryGetValue("upload_limit_per_day", out limitFromBrowserExtentionFlagsPerDay);
                        // An upload limit replaces the static policy value only when it parses as
                        // an integer greater than zero. "0", "-5" or "abc" leave the current value
                        // unchanged.
                        if (limitFromBrowserExtentionFlagsPerDay != null && Int32.TryParse(limitFromBrowserExtentionFlagsPerDay, out limitperDay))
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "upload_limit_per_day == " + limitFromBrowserExtentionFlagsPerDay);
                            if (limitperDay > 0)
                                this.StaticPolicy.UploadLimitPerDay = limitperDay;
                        }

                        limitFromBrowserExtentionFlagsPerDay = null;
                        BrowserExtensionsAdditionalDataMap.TryGetValue("upload_limit_per_type", out limitFromBrowserExtentionFlagsPerDay);

                        // parse values from flags
                        if (limitFromBrowserExtentionFlagsPerDay != null && Int32.TryParse(limitFromBrowserExtentionFlagsPerDay, out limitperDay))
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "upload_limit_per_type == " + limitFromBrowserExtentionFlagsPerDay);
                            if (limitperDay > 0)
                                this.StaticPolicy.UploadLimitPerDayPerType = limitperDay;

                        }

                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "TE policy applied: {0}", pc);
                        return PolicyUpdateResultEnum.Applied;

                    case ePolicyType.ForensicsPolicy:
                        // In ZA mode the incoming XML is replaced by the embedded forensics
                        // policy.
                        if (Instance.IsZAMode)
                            pc.PolicyXml = GetHardcodedPolicyXml("ForensicsPolicy.xml");

                        this.EfrPolicy = StringUtilities.DeserializeXmlFromString<EFRPolicy>(pc.PolicyXml);
                        // Maps each verdict confidence to the policy's action for that level. A
                        // missing EnforcementActions element makes the branch fail.
                        this.EnforcementActionsDictionary = new Dictionary<VerdictConfidenceEnum, Infrastructure.File.FileInfo.EnforcementActionEnum>()
                        {
                            { VerdictConfidenceEnum.Low, this.EfrPolicy.ThreatEmulation.EnforcementActions.Low} ,
                            { VerdictConfidenceEnum.Medium, this.EfrPolicy.ThreatEmulation.EnforcementActions.Medium },
                            { VerdictConfidenceEnum.High, this.EfrPolicy.ThreatEmulation.EnforcementActions.High }
                        };
                        this.AntexEnableAllLogs = this.EfrPolicy.Log.LogAll.GetValueOrDefault();
                        if (this.EfrPolicy.Updatability != null)
                            this.Updatability = this.EfrPolicy.Updatability;

                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "EFR policy applied: {0}", pc);
                        return PolicyUpdateResultEnum.Applied;

                    case ePolicyType.CPSettings:
                        CPSettings cpPolicy = StringUtilities.DeserializeXmlFromString<CPSettings>(pc.PolicyXml);
                        // Telemetry is allowed only when the parsed settings and their Telemetry
                        // element are both present and AllowTelemetry is true. A null result turns
                        // it off.
                        if ((cpPolicy != null) && (cpPolicy.Telemetry != null) && cpPolicy.Telemetry.AllowTelemetry)
                        {
                            this.AllowTelemetry = true;
                        }
                        else
                        {
                            this.AllowTelemetry = false;
                        }

                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "CCS policy applied: {0}", pc);
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Debug, "Client allowed to send telemetry: {0}", AllowTelemetry);
                        return PolicyUpdateResultEnum.Applied;

                    default:
                        return PolicyUpdateResultEnum.Unknown;
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Error, e.ToString());
                return PolicyUpdateResultEnum.Failed;
            }
        }

        private void SetBrowserExtensionsAdditionalDataMap()
        {
            // A new map each time, so flags from the previous TE policy don't carry over. When the
            // additional data is missing, the map stays empty and every flag reads as absent.
            BrowserExtensionsAdditionalDataMap = new Dictionary<String, String>();
            if (TePolicy.BrowserExtension == null || TePolicy.BrowserExtension.BrowserExtensionsAdditionalData == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Error, "BrowserExtensionsAdditionalData does not initialized yet");
            }
            else
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BrowserExtensionsAdditionalData {0}", TePolicy.BrowserExtension.BrowserExtensionsAdditionalData);
                // Example: "te=silent;ex_archive=true;;bad" gives te→silent and ex_archive→true.
                // The empty piece is dropped by RemoveEmptyEntries, and "bad" is logged as
                // invalid. A value containing '=' splits into three parts and is rejected. A later
                // duplicate key overwrites an earlier one.
                string[] additionalArray = TePolicy.BrowserExtension.BrowserExtensionsAdditionalData.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (String additionalItem in additionalArray)
                {
                    string[] keyValuePair = additionalItem.Split('=');
                    if (keyValuePair.Length != 2)
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "SetBrowserExtensionsAdditionalDataMap: Received invalid value {0}", additionalItem);
                    else
                        BrowserExtensionsAdditionalDataMap[keyValuePair[0]] = keyValuePair[1];
                }
            }
        }

        /// <summary>
        /// Adds one condition for each non-empty field of the entry, in a fixed order. An entry
        /// with no fields set produces a rule with no conditions.
        /// </summary>
        private void PopulateBmRuleWithLegacyRule(BMRule bmRule, ExclusionEntry exclusionEntry)
        {
            if (!string.IsNullOrEmpty(exclusionEntry.ProcessPath))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.ProcessPath, RuleValue = exclusionEntry.ProcessPath});

            if (!string.IsNullOrEmpty(exclusionEntry.ProcessMd5))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.ProcessMd5, RuleValue = exclusionEntry.ProcessMd5 });

            if (!string.IsNullOrEmpty(exclusionEntry.ProcessOriginalName))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.ProcessOriginalFilename, RuleValue = exclusionEntry.ProcessOriginalName });

            if (!string.IsNullOrEmpty(exclusionEntry.ProcessSignerName))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.ProcessSigner, RuleValue = exclusionEntry.ProcessSignerName });

            if (!string.IsNullOrEmpty(exclusionEntry.FilePath))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.Path, RuleValue = exclusionEntry.FilePath});

            if (!string.IsNullOrEmpty(exclusionEntry.FileType))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.FileType, RuleValue = exclusionEntry.FileType });

            if (!string.IsNullOrEmpty(exclusionEntry.Md5))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.FileMd5, RuleValue = exclusionEntry.Md5 });

            if (!string.IsNullOrEmpty(exclusionEntry.Sha1))
                bmRule.RuleConditions.Add(new RuleCondition { RuleType = RuleTypeEnum.FileSha1, RuleValue = exclusionEntry.Sha1 });
        }

        /// <summary>
        /// Appends Ignore rules after the rules already in the policy, in four groups: complex
        /// exclusions from the static policy's JSON file, then process, directory and SHA-1
        /// exclusions. A missing complex-exclusion file throws from File.ReadAllText.
        /// </summary>
        private void FillBMPolicyWithLegacyRules(BMPolicyInfo bmPolicy, bool bExArchive)
        {
            // complex exclussions
            List<ExclusionEntry> complexExclusions = StringUtilities.DeserializeJson<List<ExclusionEntry>>(File.ReadAllText(this.StaticPolicy.ComplexExclusionFile));
            foreach (ExclusionEntry ce in complexExclusions)
            {
                BMRule bmRule = new BMRule { RuleAction = RuleActionEnum.Ignore, RuleConditions = new List<RuleCondition>() };

                this.PopulateBmRuleWithLegacyRule(bmRule, ce);

                // With extended archive support, a complex exclusion made only of a gz, bz or xz
                // file type is dropped. The same type combined with any other condition is kept.
                if (bExArchive && bmRule.RuleConditions.Count == 1 && bmRule.RuleConditions[0].RuleType == RuleTypeEnum.FileType &&
                    (bmRule.RuleConditions[0].RuleValue == "gz" || bmRule.RuleConditions[0].RuleValue == "bz" || bmRule.RuleConditions[0].RuleValue == "xz"))
                {
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "removing type exclusion for file type {0} due to ex_archive", bmRule.RuleConditions[0].RuleValue);
                }
                else
                {
                    bmPolicy.BMRules.Add(bmRule);
                }
            }

            // process exclusions
            foreach (ExclusionEntry pe in this.ProcessExclusions)
            {
                BMRule bmRule = new BMRule { RuleAction = RuleActionEnum.Ignore, RuleConditions = new List<RuleCondition>() };
                this.PopulateBmRuleWithLegacyRule(bmRule, pe);
                bmPolicy.BMRules.Add(bmRule);
            }

            // directory exclusions
            foreach (ExclusionEntry de in this.DirectoryExclusions)
            {
                // Each directory becomes a single Path condition, using only FilePath.
                bmPolicy.BMRules.Add(new BMRule
                {
                    RuleAction = RuleActionEnum.Ignore,
                    RuleConditions = new List<RuleCondition>
                            {
                                new RuleCondition() {RuleType = RuleTypeEnum.Path, RuleValue = de.FilePath}
                            }
                });
            }

            // Sha1 exclusions
            foreach (ExclusionEntry se in this.Sha1Exclusions)
            {
                bmPolicy.BMRules.Add(new BMRule
                {
                    RuleAction = RuleActionEnum.Ignore,
                    RuleConditions = new List<RuleCondition>
                            {
                                new RuleCondition() {RuleType = RuleTypeEnum.FileSha1, RuleValue = se.Sha1 }
                            }
                });
            }
        }

        /// <summary>
        /// The result is the extension-supplied policy, if it loads and validates, with the default
        /// rules appended; otherwise it is the default policy alone. After that comes the optional
        /// block-mode override, then the legacy exclusion rules.
        /// </summary>
        private void ApplyBMPolicy(string path, OperatingModeEnum? operatingMode = null, bool bExArchive = false)
        {
            BMPolicyInfo bmPolicy = null;
            string BMPolicyFilePath = Path.Combine(this.StaticPolicy.DataDir, "BMPolicy.xml");

            // A null path means there is no extension policy. Any saved local copy is deleted, so
            // only the default rules are used.
            if (path == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BMPolicy: BlockMode policy path not present, loading default BM policy");
                if (File.Exists(BMPolicyFilePath))
                {
                    File.Delete(BMPolicyFilePath);
                }
            }
            else
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BMPolicy copying from {0}", path);
                try
                {
                    string localDatFileTempPath = Path.Combine(this.StaticPolicy.DataDir, "BMPolicy.tmp");
                    
                    // Copies the extension policy into local path of DataDir
                    byte[] allBytes = null;
                    // The source file is read under impersonation. The local copy is written after
                    // the impersonation scope ends.
                    using (ImpersonatorHelper.Impersonate())
                    {
                        allBytes = File.ReadAllBytes(path);
                    }

                    // If reading the source throws, the catch logs it, and any existing local copy
                    // is still parsed below.
                    if (File.Exists(BMPolicyFilePath)) File.Delete(BMPolicyFilePath);
                    File.WriteAllBytes(BMPolicyFilePath, allBytes);
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "BMPolicy exception save policy to local storage from: {0}", path);
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, e.ToString());
                }

                try
                {
                    // A parse or validation failure discards the extension policy and falls back
                    // to the default rules.
                    bmPolicy = StringUtilities.DeserializeXmlFromString<BMPolicyInfo>(File.ReadAllText(BMPolicyFilePath));
                    bmPolicy.ValidateAndThrow();
                }
                catch (Exception e)
                {
                    //Fallback to default policy
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, "BMPolicy exception read policy from local storage: {0}", BMPolicyFilePath);
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Warning, e.ToString());

                    bmPolicy = null;
                }
            }

            // load static bmPolicy that added to repalce btypes rules
            BMPolicyInfo staticBMPolicy = this.LoadDefaultBMPolicy();
            // Default rules are appended after the extension's own rules, so the extension's rules
            // come first in the list.
            if (bmPolicy != null )
                bmPolicy.BMRules.AddRange(staticBMPolicy.BMRules);
            else
                bmPolicy = staticBMPolicy;

            if (operatingMode != null)
            {
                bmPolicy.BlockMode = (OperatingModeEnum)operatingMode;
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BMPolicy apply Block Mode from Browser Extention te_bm_status: {0}", operatingMode);
            }

            this.FillBMPolicyWithLegacyRules(bmPolicy, bExArchive);

            this.BMPolicy = bmPolicy;

            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "BMPolicy Applied Configuration:\n{0}", BMPolicy.ToString());

        }

        /// <summary>
        /// Only readable, writable, non-null public properties that carry
        /// EnvironmentVariablesAttribute are rewritten. For example, "%ProgramData%\x" becomes the
        /// expanded path. Values are cast to string, and nested objects aren't visited.
        /// </summary>
        private void ExpandEnviornmentVariableSettings(Object target)
        {
            System.Type t = target.GetType();
            foreach (PropertyInfo prop in t.GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
            {
                if (prop.GetValue(target) == null)
                    continue;

                object[] attributes = prop.GetCustomAttributes(typeof(EnvironmentVariablesAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    prop.SetValue(target, Environment.ExpandEnvironmentVariables((string)prop.GetValue(target)));
                }
            }
        }

        /// <summary>
        /// Expansion is first tried inside an impersonation scope. If that throws, it is repeated
        /// without impersonation. The expanded text is then converted to a regex by
        /// WildcardToRegex.
        /// </summary>
        private string PrepareExclusionString(string rawExclusion)
        {
            String expandedExclusion = null;
            try
            {
                using (ImpersonatorHelper.Impersonate())
                {
                    expandedExclusion = Environment.ExpandEnvironmentVariables(rawExclusion);
                }
            }
            catch
            {
                expandedExclusion = Environment.ExpandEnvironmentVariables(rawExclusion);
            }

            if (expandedExclusion == null)
                return expandedExclusion;

            return expandedExclusion.WildcardToRegex();
        }

        /// <summary>
        /// Apply SA policy.
        /// </summary>
        /// <param name="saMode">SAMode to override the policy. Null if use TE policy</param>
        public void ApplySAPolicy(string saMode = null)
        {
            // A failed load returns null and leaves both the current SA policy and the event
            // subscribers untouched.
            SAPolicy newPolicy = LoadSAPolicy(saMode);
            if (newPolicy != null)
            {
                this.SAPolicy = newPolicy;
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "SA Policy : {0}", this.SAPolicy.ToString());
                if (SAPolicyChangedEvent != null)
                    SAPolicyChangedEvent(this, this.SAPolicy);
            }
        }

        /// <summary>
        /// A StaticAnalysisPolicy.xml file beside the calling assembly is returned as it is,
        /// ignoring both saMode and the TE policy's SA_mode. The overrides apply only on the
        /// embedded path. Any exception is logged and gives null.
        /// </summary>
        private SAPolicy LoadSAPolicy(string saMode)
        {
            try
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "SAPolicy: Applying default SAPolicy");
                string policyXml = null;

                string FileName = Path.Combine(EPNetUtils.Helper.AssemblyHelper.GetCallingAssemblyDirectoryPath(), "StaticAnalysisPolicy.xml");
                if (File.Exists(FileName))
                {
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "SAPolicy: Applying policy from file {0}", FileName);
                    policyXml = File.ReadAllText(FileName);
                    return StringUtilities.DeserializeXmlFromString<SAPolicy>(policyXml);
                }
                else
                {
                    // Debug mode reads TESvc.exe's resource even in ZA mode. Outside debug mode,
                    // ZA mode selects the _ZA variant.
                    if (IsDebugMode)
                        policyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString("TESvc.exe", "StaticAnalysisPolicy.xml");
                    else if(Instance.IsZAMode)
                        policyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString(typeof(SettingsProvider).Assembly.Location, "StaticAnalysisPolicy_ZA.xml");
                    else
                        policyXml = EPNetUtils.Helper.EmbeddedResourceHelper.GetResourceString(typeof(SettingsProvider).Assembly.Location, "StaticAnalysisPolicy.xml");

                    SAPolicy policy = StringUtilities.DeserializeXmlFromString<SAPolicy>(policyXml);
                    if (!string.IsNullOrWhiteSpace(saMode))
                    {
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "SAPolicy: parse mode {0} from guidb edit", saMode);
                    }
                    SAModeEnum saModeEnum;
                    // Enum.TryParse is case-sensitive, also accepts numeric strings, and fails on
                    // null. On failure, the TE policy's SA_mode is used when set. When neither is
                    // available, the embedded policy's own Monitoring value stays.
                    if (Enum.TryParse(saMode, out saModeEnum))
                    {
                        policy.Monitoring = saModeEnum;
                    }
                    else if (TePolicy != null && TePolicy.SA_mode != null)
                    {
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Info, "SAPolicy: parse mode {0} from te policy", TePolicy.SA_mode);
                        policy.Monitoring = (SAModeEnum)TePolicy.SA_mode;
                    }

                    return policy;
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.Error, e);
                return null;
            }
        }

        /// <summary>
        /// Returns Off when TE or file monitoring is disabled or unset, or when the license is
        /// missing while checking is enabled. Otherwise it returns the BM block mode, with Off
        /// raised to Silent. Example: TE and monitoring on, licensed, BlockMode Off gives Silent.
        /// BMPolicy and TePolicy must both be set.
        /// </summary>
        public OperatingModeEnum GetCpepmonOperatingMode()
        {
            OperatingModeEnum curOperatingMode = Instance.BMPolicy.BlockMode;

            //First check if TE is disabled or file monitor is disabled return off
            if (!(Instance.TePolicy.Enable_te.GetValueOrDefault() && Instance.TePolicy.FileMonitoring.FileMonitorEnabled.GetValueOrDefault()))
            {
                curOperatingMode = OperatingModeEnum.Off;
            }
            else
            {
                if (Instance.NoTeLicense && Instance.IsTeLicenseCheckEnabled)
                {
                    curOperatingMode = OperatingModeEnum.Off;
                }
                else if (curOperatingMode == OperatingModeEnum.Off)
                {
                    curOperatingMode = OperatingModeEnum.Silent;
                }
            }

            return curOperatingMode;
        }
    }
}
