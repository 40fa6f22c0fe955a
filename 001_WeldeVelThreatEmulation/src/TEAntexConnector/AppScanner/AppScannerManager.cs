/*
 * Builds a copy of an anti-exploit policy with some protections removed for images named by a
 * decrypted XML ignore list. The constructor loads that list. SetExcludedApps then scans the
 * current-user and local-machine registry, in both 32- and 64-bit views, and keeps the installed
 * programs and active Office add-ins that match the list's regex entries. The two GetExludedPolicy
 * methods copy an incoming policy and ask GetOffProtections which short protection names the
 * matched entries switch off for each image's file name. They drop those protections and serialise
 * the result to XML, returning an empty string on any failure.
 */
using WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Entities;
using WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using System.Linq;
using System.Text.RegularExpressions;

namespace WeldeVel.ThreatEmulation.TEAntexConnector.AppScanner
{
    public class AppScannerManager
    {
        private System.Type _source = typeof(AppScannerManager);
        /// <summary>
        /// Ignore-list entries whose sbaVersionMin is greater than this value are skipped while
        /// scanning, so an entry with a minimum of 11 is never matched.
        /// </summary>
        double EngineVer = 10;
        /// <summary>
        /// Filled by SetExcludedApps and read by GetOffProtections. Both lists stay null when the
        /// constructor returns early or fails.
        /// </summary>
        private List<EntitieAddin> _entitieAddins;
        private List<EntitieThirdPartyApps> _entitieThirdPartyApps;        
        /// <summary>
        /// Maps a protection Id to the short name used in an entry's IgnoredProtections string. Id
        /// "1" is matched against "rop" and Id "2" against "ei".
        /// </summary>
        private Dictionary<string, string> _detectionTypes = new Dictionary<string, string>() { { "1", "rop" }, { "2", "ei" } };
        private ThirdPartyIgnoreList _thirdPartyIgnoreList;

        /// <summary>
        /// Each key is the folder name under Software\Microsoft\Office whose Addins subkey is
        /// scanned. The value is stored as the add-in's AppName.
        /// </summary>
        private Dictionary<string, string> OfficeApps = new Dictionary<string, string>() {
            { "access", "msaccess.exe"},
            { "excel", "excel.exe"},
            { "infopath", "infopath.exe"},
            { "outlook", "outlook.exe"},
            { "powerpoint", "powerpnt.exe"},
            { "ms project", "winproj.exe"},
            { "publisher", "mspub.exe"},
            { "sharepoint designer", "spdesign.exe"},
            { "visio", "visio.exe"},
            { "word", "winword.exe"},
            { "onenote", "onenote.exe"}
        };
        private AntiExploitFromFile _antiExploitFromFile;
        /// <summary>
        /// Two hives times two views gives four registry roots, and both scans visit each of them.
        /// </summary>
        private RegistryHive[] _keys;
        private RegistryView[] _views;
        private string DecryptedExcludeData;
        /// <summary>
        /// True only when the ignore list was decrypted, deserialised and the lists and registry
        /// arrays were created. Callers should check it before any other member, because the other
        /// members dereference those fields.
        /// </summary>
        public bool isStrarted { get; set; }

        public AppScannerManager()
        {
            try
            {
                // The decrypted text has its newline, tab, carriage-return and NUL characters
                // stripped before it is deserialised.
                DecryptedExcludeData = ParserXml.DecryptFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcludeInfo.xml"), "<EXCLUDE_INFO_DECRYPTION_KEY>").Replace("\n", "").Replace("\t", "").Replace("\r", "").Replace("\0", "").Replace("\r\n", "");
                // An empty decryption result leaves isStrarted at its default false and every list
                // and array null.
                if (string.IsNullOrEmpty(DecryptedExcludeData)) return;
                _thirdPartyIgnoreList = XMLHelper.XMLDeserializeObject<ThirdPartyIgnoreList>(DecryptedExcludeData);
                _entitieAddins = new List<EntitieAddin>();
                _entitieThirdPartyApps = new List<EntitieThirdPartyApps>();

                _keys = new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
                _views = new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 };
                isStrarted = true;
            }
            catch
            {
                isStrarted = false;
            }
        }

        /// <summary>
        /// Must run before either GetExludedPolicy method. Until it runs, both lists are empty,
        /// GetOffProtections finds nothing and each image keeps its own protections unchanged.
        /// </summary>
        public void SetExcludedApps()
        {
            SetEntitieAddins();
            SetEntitieThirdPartyApps();          

        }

        // Based On Anti-Exploit File
        public string GetExludedPolicyAccordingToFile(AntiExploitFromFile antiExploitFromFile)
        {
            // Copies the top-level flags and splits each protection group into one new group per
            // image. Each group holds only the protections not switched off for that image's
            // executable.
            try
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Setting exclusion policy according to local file");
                AntiExploitFromFile newAntiExploitFromFile = new AntiExploitFromFile();
                newAntiExploitFromFile.ProtectionGroup = new List<ProtectionGroup>();
                newAntiExploitFromFile.Enabled = antiExploitFromFile.Enabled;
                newAntiExploitFromFile.KernelMode = antiExploitFromFile.KernelMode;
                newAntiExploitFromFile.Dump = antiExploitFromFile.Dump;
                newAntiExploitFromFile.Silent = antiExploitFromFile.Silent;
                newAntiExploitFromFile.IgnoreOperatingSystems = antiExploitFromFile.IgnoreOperatingSystems;
                ProtectionGroup protectionGroup;
                foreach (ProtectionGroup p in antiExploitFromFile.ProtectionGroup)
                {
                    foreach (Image image in p.Image)
                    {
                        // A group with three images yields three groups, each filtered by its own
                        // image's file name.
                        protectionGroup = GetProtectionGroup(p, image);
                        // Groups left with no protections are not written at all.
                        if (protectionGroup.Protection.Count == 0)
                        {
                            continue;
                        }
                        newAntiExploitFromFile.ProtectionGroup.Add(protectionGroup);
                    }
                }

                // When every group was dropped, the whole policy is written as disabled.
                if (newAntiExploitFromFile.ProtectionGroup.Count == 0)
                    newAntiExploitFromFile.Enabled = false;

                return ParserXml.Serialize(newAntiExploitFromFile);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Anti-Exploit Failed to get exluded policy, Exception: {0}", e.ToString());
                return string.Empty;
            }


        }
        //Based on server
        public string GetExludedPolicyAccordingToServer(AntiExploit antiExploit)
        {
            // Works like the file-based variant but over a flat image list. It also copies
            // Version, Action and OnWithThirdParty, and it never clears Enabled, even when every
            // image is dropped.
            try
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Setting exclusion policy according to server");
                AntiExploit newAntiExploit = new AntiExploit();
                newAntiExploit.Image = new List<WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image>();
                newAntiExploit.Enabled = antiExploit.Enabled;
                newAntiExploit.KernelMode = antiExploit.KernelMode;
                newAntiExploit.Dump = antiExploit.Dump;
                newAntiExploit.Silent = antiExploit.Silent;
                newAntiExploit.IgnoreOperatingSystems = antiExploit.IgnoreOperatingSystems;
                newAntiExploit.Version = antiExploit.Version;
                newAntiExploit.Action = antiExploit.Action;
                newAntiExploit.OnWithThirdParty = antiExploit.OnWithThirdParty;
                WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image image;
                 foreach (WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image p in antiExploit.Image)
                {
                    image = GetImage(p);
                    // Images whose filtered protection list is empty are left out of the
                    // serialised policy.
                    if (image.Protection.Count == 0)
                    {
                        continue;
                    }
                    newAntiExploit.Image.Add(image);
                }

               
                return ParserXml.Serialize(newAntiExploit);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Anti-Exploit Failed to get exluded policy, Exception: {0}", e.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a group holding only the given image and the parent group's settings. Its
        /// protection list is filtered by the names switched off for that image's file name.
        /// </summary>
        private ProtectionGroup GetProtectionGroup(ProtectionGroup p, Image image)
        {
            ProtectionGroup protectionGroup = new ProtectionGroup();
            protectionGroup.Protection = new List<Protection>();
            protectionGroup.Image = new List<Image>();
            protectionGroup.Image.Add(image);
            protectionGroup.Name = p.Name;
            protectionGroup.Protect = p.Protect;
            protectionGroup.IgnoreDebugger = p.IgnoreDebugger;
            protectionGroup.Delay = p.Delay;
            protectionGroup.DelayTimeout = p.DelayTimeout;
            protectionGroup.Action = p.Action;
            // Only the file name is compared, so any path ending in winword.exe matches an
            // ignore-list app named winword.exe.
            HashSet<string> offProtections = GetOffProtections(Path.GetFileName(image.Path));
            // With nothing switched off, the parent's protection list is used as is, including
            // disabled protections and Ids not in the detection map.
            if (offProtections.Count == 0)
            {
                protectionGroup.Protection = p.Protection;
                return protectionGroup;
            }

            // When something is switched off, only enabled protections whose Id is "1" or "2" can
            // survive. With offProtections {"rop"}, an enabled Id "1" is dropped, an enabled Id
            // "2" is kept and an Id "3" is dropped because no key matches it.
            foreach (Protection protection in p.Protection)
            {
                foreach (KeyValuePair<string, string> keyValue in _detectionTypes)
                {
                    if (!protection.Enabled)
                        continue;

                    if (protection.Id != keyValue.Key)
                        continue;

                    if (offProtections.Contains(keyValue.Value))
                        continue;

                    protectionGroup.Protection.Add(protection);
                }

            }

            return protectionGroup;

        }

        /// <summary>
        /// Same filtering as GetProtectionGroup, applied to a single server image. Path, Signer and
        /// the debugger and delay settings are carried over unchanged.
        /// </summary>
        private WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image GetImage(WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image image)
        {
            WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image newImage = new WeldeVel.ThreatEmulation.Infrastructure.Configuration.Image();
            newImage.Protection = new List<WeldeVel.ThreatEmulation.Infrastructure.Configuration.Protection>();
            newImage.Path = image.Path;
            newImage.Signer = image.Signer;
            newImage.Path = image.Path;           
            newImage.IgnoreDebugger = image.IgnoreDebugger;
            newImage.Delay = image.Delay;
            newImage.DelayTimeout = image.DelayTimeout;
           

            // The same file-name lookup decides which protections this image loses.
            HashSet<string> offProtections = GetOffProtections(Path.GetFileName(image.Path));
            if (offProtections.Count == 0)
            {
                newImage.Protection = image.Protection;
                return newImage;
            }

            foreach (WeldeVel.ThreatEmulation.Infrastructure.Configuration.Protection protection in image.Protection)
            {
                foreach (KeyValuePair<string, string> keyValue in _detectionTypes)
                {
                    if (!protection.Enabled)
                        continue;

                    if (protection.Id != keyValue.Key)
                        continue;

                    if (offProtections.Contains(keyValue.Value))
                        continue;

                    newImage.Protection.Add(protection);
                }

            }

            return newImage;
        }

        /// <summary>
        /// Collects the lower-cased protection names to switch off for one executable file name. It
        /// combines matches from the security-vendor entries and the add-in entries, and the
        /// HashSet removes repeated names.
        /// </summary>
        private HashSet<string> GetOffProtections(string appName)
        {
            HashSet<string> offProtections = new HashSet<string>();
            List<Securityvendor> xmlSecurityvendors = _thirdPartyIgnoreList.SecurityVendors.Securityvendor;
            List<Addin> xmlAddins = _thirdPartyIgnoreList.AddIns.Addin;
            xmlSecurityvendors.ForEach(xmlSecurityvendor => FillOpMaskApps(xmlSecurityvendor, offProtections, appName));
            xmlAddins.ForEach(xmlAddin => FillOpMaskAddins(xmlAddin, offProtections, appName));
            return offProtections;
        }

        /// <summary>
        /// For each installed program recorded by SetEntitieThirdPartyApps, the entry's publisher
        /// and name patterns must both match before its apps are applied. An invalid or empty
        /// pattern skips that program.
        /// </summary>
        private void FillOpMaskApps(Securityvendor xmlSecurityvendor, HashSet<string> offProtections, string appName)
        {

            foreach (EntitieThirdPartyApps entitieThirdPartyApp in _entitieThirdPartyApps)
            {
                Regex pubregex = null;
                // Both the pattern and the registry text are lower-cased, and IsMatch searches
                // anywhere in the text unless the pattern itself is anchored.
                if (!GetRegex(ref pubregex, xmlSecurityvendor.Publisher.ToLower()))
                    continue;

                if (!pubregex.IsMatch(entitieThirdPartyApp.Publisher.ToLower()))
                    continue;

                Regex nameregex = null;
                if (!GetRegex(ref nameregex, xmlSecurityvendor.Name.ToLower()))
                    continue;

                if (!nameregex.IsMatch(entitieThirdPartyApp.Name.ToLower()))
                    continue;

                // The entry's apps are applied once for each matching installed program. Repeated
                // names collapse in the set.
                xmlSecurityvendor.Apps.App.ForEach(app => AddToOffProtections(xmlSecurityvendor.Apps, app, xmlSecurityvendor.IgnoredProtections, offProtections, appName));
            }

        }

        /// <summary>
        /// Applies an add-in entry's apps when any recorded active add-in's FriendlyName matches
        /// the entry's name pattern.
        /// </summary>
        private void FillOpMaskAddins(Addin xmlAddins, HashSet<string> offProtections, string appName)
        {


            foreach (EntitieAddin entitieAddin in _entitieAddins)
            {
                Regex nameregex = null;
                if (!GetRegex(ref nameregex, xmlAddins.Name.ToLower()))
                    continue;

                if (!nameregex.IsMatch(entitieAddin.Name.ToLower()))
                    continue;

                xmlAddins.Apps.App.ForEach(app => AddToOffProtections(xmlAddins.Apps, app, xmlAddins.IgnoredProtections, offProtections, appName));
            }
        }

        /// <summary>
        /// Splits IgnoredProtections on colons and lower-cases each part, so "ROP:ei" adds "rop"
        /// and "ei". With DisableAll, the names are added whatever appName is. Otherwise they are
        /// added only when this app's name equals appName, ignoring case.
        /// </summary>
        private void AddToOffProtections(Apps apps, App app, string ignoredProtectionsStr, HashSet<string> offProtections, string appName)
        {
            string[] xmlIgnoredProtections = ignoredProtectionsStr.Split(':');
            // This runs once per listed app, so an entry with DisableAll but an empty App list
            // switches nothing off.
            if (ExcludeAll(apps))
            {
                foreach (string detectionType in xmlIgnoredProtections)
                    offProtections.Add(detectionType.ToLower());

                return;
            }



            if (app.Name.ToLower() == appName.ToLower())
            {
                foreach (string detectionType in xmlIgnoredProtections)
                    offProtections.Add(detectionType.ToLower());
            }

        }

        private bool ExcludeAll(Apps apps)
        {
            return apps.DisableAll;
        }

        /// <summary>
        /// Scans every Office application folder and then logs the resulting add-in list at debug
        /// level.
        /// </summary>
        private void SetEntitieAddins()
        {
            foreach (KeyValuePair<string, string> kvAppName in OfficeApps)
            {
                AddEntitieAddin(kvAppName);
            }

            PrintAddinsList();
        }

        /// <summary>
        /// Checks each add-in subkey in the four hive and view roots. An add-in is recorded only if
        /// it has a FriendlyName, has a LoadBehavior of 3 and its name matches an ignore-list
        /// add-in pattern.
        /// </summary>
        private void AddEntitieAddin(KeyValuePair<string, string> appname)
        {
            try
            {
                foreach (var hive in _keys)
                {
                    foreach (var view in _views)
                    {
                        RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);

                        // A missing Addins key for this application in this root is skipped.
                        using (RegistryKey appAddinsKey = baseKey.OpenSubKey("Software\\Microsoft\\Office\\" + appname.Key + "\\Addins"))
                        {
                            if (appAddinsKey == null)
                                continue;

                            foreach (string appAddinName in appAddinsKey.GetSubKeyNames())
                            {
                                try
                                {
                                    EntitieAddin addin = new EntitieAddin();
                                    addin.AppName = appname.Value;
                                    using (RegistryKey regKeyAddin = appAddinsKey.OpenSubKey(appAddinName))
                                    {
                                        if (regKeyAddin == null)
                                            continue;

                                        // Subkeys without a FriendlyName or LoadBehavior value are
                                        // ignored.
                                        if (regKeyAddin.GetValue("FriendlyName") == null)
                                            continue;

                                        addin.Name = (string)regKeyAddin.GetValue("FriendlyName");

                                        object loadBehavior = regKeyAddin.GetValue("LoadBehavior");
                                        if (loadBehavior == null)
                                            continue;
                                        // The value is cast to a 32-bit integer. A non-integer
                                        // value throws, and the per-subkey catch logs it and moves
                                        // on.
                                        if ((Int32)loadBehavior == 3)
                                            addin.IsActive = true;
                                        if (!addin.IsActive)
                                            continue;

                                        // AddinExists is checked first, so an add-in already
                                        // recorded from another root or entry is added only once,
                                        // compared by name without case.
                                        foreach (Addin AddinPrefix in _thirdPartyIgnoreList.AddIns.Addin)
                                        {
                                            if(AddinExists(_entitieAddins, addin))
                                                continue;

                                            if (AddinPrefix.sbaVersionMin > EngineVer)
                                                continue;


                                            Regex nameregex = null;
                                            if (!GetRegex(ref nameregex, AddinPrefix.Name.ToLower()))
                                                continue;

                                            if (!nameregex.IsMatch(addin.Name.ToLower()))
                                                continue;

                                            _entitieAddins.Add(addin);
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    // One bad subkey is logged and the scan goes on with the next
                                    // one.
                                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Anti-Exploit Failed to generate Office Addin list, Exception: {0}", e.ToString());
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads DisplayName and Publisher from each uninstall subkey in the four roots. It records
        /// a program once when some vendor entry's publisher and name patterns match and the
        /// entry's minimum version allows it.
        /// </summary>
        private void SetEntitieThirdPartyApps()
        {
            try
            {
                foreach (var hive in _keys)
                {
                    foreach (var view in _views)
                    {
                        RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);

                        using (RegistryKey uninstallKeys = baseKey.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                        {

                            if (uninstallKeys == null)
                                continue;

                            foreach (string uninstallKeyName in uninstallKeys.GetSubKeyNames())
                            {
                                try
                                {
                                    EntitieThirdPartyApps thirdPartyApp = new EntitieThirdPartyApps();

                                    using (RegistryKey regKeyUninstall = uninstallKeys.OpenSubKey(uninstallKeyName))
                                    {
                                        if (regKeyUninstall == null)
                                            continue;

                                        if (regKeyUninstall.GetValue("DisplayName") == null)
                                            continue;

                                        thirdPartyApp.Name = (string)regKeyUninstall.GetValue("DisplayName");

                                        // Programs lacking either value cannot be matched against
                                        // a vendor entry and are skipped.
                                        if (regKeyUninstall.GetValue("Publisher") == null)
                                            continue;

                                        thirdPartyApp.Publisher = (string)regKeyUninstall.GetValue("Publisher");

                                        // The first matching vendor entry adds the program.
                                        // AppExists then blocks later entries and roots from
                                        // adding it again.
                                        foreach (Securityvendor securityvendor in _thirdPartyIgnoreList.SecurityVendors.Securityvendor)
                                        {
                                            if(AppExists(_entitieThirdPartyApps, thirdPartyApp))
                                                continue;

                                            Regex pubregex = null;
                                            if(!GetRegex(ref pubregex, securityvendor.Publisher.ToLower()))
                                                continue;

                                            if (!pubregex.IsMatch(thirdPartyApp.Publisher.ToLower()))
                                                continue;

                                            if (securityvendor.sbaVersionMin > EngineVer)
                                                continue;

                                            Regex nameregex = null;
                                            if(!GetRegex(ref nameregex, securityvendor.Name.ToLower()))
                                                continue;

                                            if (!nameregex.IsMatch(thirdPartyApp.Name.ToLower()))
                                                continue;

                                            _entitieThirdPartyApps.Add(thirdPartyApp);
                                        }

                                    }

                                }
                                catch (Exception e)
                                {
                                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Critical, "Anti-Exploit Failed to generate Applications list, Exception: {0}", e.ToString());
                                }
                            }
                        }
                    }
                }

                // Only when the list has a vendor entry whose Name is exactly this pattern string
                // does the code look for a local-machine client key. A fixed entry is added if
                // either view's key has a ConnectorInstallMode value, since that product may not
                // appear under Uninstall.
                if (_thirdPartyIgnoreList.SecurityVendors.Securityvendor.Any(x => x.Name == "^WeldeVel Capsule Docs"))
                {
                    foreach (var view in _views)
                    {
                        RegistryKey capsuleDocsKeys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey("Software\\WeldeVel\\Document Security\\Client");
                        using (capsuleDocsKeys)
                        {

                            if (capsuleDocsKeys == null)
                                continue;

                            if (capsuleDocsKeys.GetValue("ConnectorInstallMode") == null)
                                continue;

                            EntitieThirdPartyApps thirdPartyApp = new EntitieThirdPartyApps();
                            thirdPartyApp.Name = "WeldeVel Capsule Docs";
                            thirdPartyApp.Publisher = "WeldeVel Software Technologies Ltd.";
                            // The same entry found in both views is added once.
                            if (!AppExists(_entitieThirdPartyApps, thirdPartyApp))
                                _entitieThirdPartyApps.Add(thirdPartyApp);
                        }
                    }



                }

                PrintVendorsList();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Critical, "Anti-Exploit Failed to generate Applications list, Exception: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Two programs are the same when both name and publisher are equal, ignoring case.
        /// </summary>
        private bool AppExists(List<EntitieThirdPartyApps> _entitieThirdPartyApps, EntitieThirdPartyApps entitieThirdPartyApps)
        {
            return _entitieThirdPartyApps.Any(x => (x.Name.ToLower() == entitieThirdPartyApps.Name.ToLower()) && (x.Publisher.ToLower() == entitieThirdPartyApps.Publisher.ToLower()));
        }

        /// <summary>
        /// Add-ins are compared by name alone, so the same add-in under two Office applications is
        /// kept once, with the first application's AppName.
        /// </summary>
        private bool AddinExists(List<EntitieAddin> _entitieAddins, EntitieAddin entitieAddin)
        {
            return _entitieAddins.Any(x => (x.Name.ToLower() == entitieAddin.Name.ToLower()));
        }

        private void PrintAddinsList()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Addins List:");
            _entitieAddins.ForEach(addin => CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, addin.ToString()));
        }

        private void PrintVendorsList()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Vendors List:");
            _entitieThirdPartyApps.ForEach(vendor => CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, vendor.ToString()));
        }

        /// <summary>
        /// Returns false and leaves regex null for a null or empty pattern. A pattern the Regex
        /// constructor rejects is logged as critical and also returns false, so callers skip that
        /// entry.
        /// </summary>
        private bool GetRegex(ref Regex regex, string strRegex)
        {
            try
            {
                if (string.IsNullOrEmpty(strRegex))
                    return false;

                regex = new Regex(strRegex);
                return true;

            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Critical, "Anti-Exploit Failed to generate Regex for Str:{0}, Exception: {1}", strRegex, e.ToString());
                return false;
            }
        }
    }
}
