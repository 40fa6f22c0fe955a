/*
 * Shared static helpers and constants for the service. The constants are registry key paths, value
 * names, file paths and format strings, and some of them hold unexpanded environment variables.
 * The helpers are grouped as follows: a cached machine id hashed from WMI disk and CPU data;
 * stream helpers that search for bytes, overlay structs, and copy data while computing MD5 and
 * SHA-1; registry helpers that rewrite SOFTWARE paths to the 32-bit view when running as a 64-bit
 * process; single-instance enforcement, which also counts Mono copies through /proc; and
 * conversion of kernel device paths into drive-letter or UNC paths. The only field written after
 * type initialization is the cached machine id, and the methods need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Cryptography;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System.Linq;
using System.Text;
using System.Management;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;
using System.Text.RegularExpressions;
using System.Xml;
using Core = EPNetUtils.Core;
using Microsoft.Win32;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    using File = System.IO.File;

    public static class Utilities
    {
        /// <summary>
        /// Type passed to every CallbackLogManager call here, so that log lines are attributed to
        /// this class.
        /// </summary>
        private static System.Type _source = typeof(Utilities);

        /// <summary>
        /// Gives 17 characters: six date digits (day, month, two-digit year), a literal T, six time
        /// digits, a dot and three millisecond digits.
        /// </summary>
        public static readonly string TimeFormatString = "ddMMyyTHHmmss.fff";
        /// <summary>
        /// Uses only digits and hyphens, so the result can be used in file names; it is always 23
        /// characters long.
        /// </summary>
        public static readonly string TimeFormatStringFsSafe = "dd-MM-yyyy-HH-mm-ss-fff";
        /// <summary>
        /// Has a '?' at each digit position of TimeFormatStringFsSafe, all 23 of them, so a file
        /// search with this pattern matches exactly the names built with that format.
        /// </summary>
        public static readonly string TimeFormatStringFsSafeSearchFormat = "??-??-????-??-??-??-???";

        public static readonly string UserAgent = "WeldeVel SandBlast Agent/E80.71";
        /// <summary>
        /// Key paths without a hive name, the form the Software registry helpers below accept;
        /// those helpers always open them under LocalMachine.
        /// </summary>
        public static readonly string EPRegKey = @"SOFTWARE\WeldeVel\Endpoint Security\";
        public static readonly string EFRRegKey = @"SOFTWARE\WeldeVel\EFR";
        public static readonly string ProtectedTERegKey = @"SOFTWARE\WeldeVel\Endpoint Security\Threat Emulation\";
        public static readonly string UnprotectedTERegKey = @"SOFTWARE\WeldeVel\Threat Emulation\";
        public static readonly string SuppressObfRegKey = @"SOFTWARE\WeldeVelRW\Endpoint Security\Telemetry\";

        /// <summary>
        /// Source and log used by EnsureEventLogSourceIsCreated, which registers this source under
        /// the Application log.
        /// </summary>
        public static readonly string eventLogSource = @"TESvc";
        public static readonly string eventLogName = @"Application";

        /// <summary>
        /// Appended to the next two key paths so that they point at this single extension's own
        /// subkeys rather than at the parent keys.
        /// </summary>
        public static readonly string ExtCLSID = "{C0E8AE32-0758-4C8D-AB71-23B361FE8964}";
        public static readonly string InternetExplorer = @"SOFTWARE\Microsoft\Internet Explorer";
        public static readonly string InternetExplorerExtensions = @"SOFTWARE\Microsoft\Internet Explorer\Extensions\" + ExtCLSID;
        public static readonly string InternetExplorerBrowserHelperObjects = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + ExtCLSID;
        public static readonly string InternetExplorerMain = @"SOFTWARE\Policies\Microsoft\Internet Explorer\Main";
        public static readonly string PoliciesExt = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Ext";
        public static readonly string PoliciesExtCLS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Ext\CLSID";
        public static readonly string ChromePolicyToWatch = @"SOFTWARE\Policies\Google\Chrome";
        public static readonly string FirefoxExtensions = @"SOFTWARE\Mozilla\Firefox\Extensions";
        public static readonly string FirefoxSandblastExtensionOld = "@sandblast";
        /// <summary>
        /// The %ProgramFiles% and %AppData% references in these values stay unexpanded; a caller
        /// must run Environment.ExpandEnvironmentVariables before using them as paths.
        /// </summary>
        public static readonly string FirefoxExtensionXpiOld = @"%ProgramFiles%\WeldeVel\Endpoint Security\SandBlast\sandblast.xpi";
        public static readonly string FirefoxSandblastExtensionNew = "sba4b_firefox_quantum@weldevel.com";
        public static readonly string FirefoxExtensionXpiNew = @"%ProgramFiles%\WeldeVel\Endpoint Security\SandBlast\sandblast_quantum.xpi";
        public static readonly string ExtensionDescription = "WeldeVel SandBlast Agent for Browsers Firefox policy";
        public static readonly string ExtensionPolicyFilePath = @"%ProgramFiles%\WeldeVel\Endpoint Security\SandBlast\manifest.json";
        /// <summary>
        /// Unlike the other keys, this path names its hive, so it is not the form the
        /// LocalMachine-based helpers below take.
        /// </summary>
        public static readonly string FirefoxFilePath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe";
        public static readonly string FirefoxManagedStorage = @"SOFTWARE\Mozilla\ManagedStorage";
        public static readonly string FirefoxProfiles = @"%AppData%\Mozilla\Firefox\Profiles\";
        public static readonly string FirefoxProfilesIniFile = @"Mozilla\Firefox\profiles.ini";
        public static readonly string FirefoxProfileExtensionsFileName = "extensions.json";
        /// <summary>
        /// Composite format string: {0} is replaced with an extension id, giving the JSON fragment
        /// "id":"&lt;id&gt;" to search for in a profile's extensions file; the next three constants
        /// are key prefixes whose values follow the colon.
        /// </summary>
        public static readonly string FirefoxProfileExtensionsFileId = @"""id"":""{0}""";
        public static readonly string FirefoxProfileExtensionsFileActive = @"""active"":";
        public static readonly string FirefoxProfileExtensionsFileUserDisabled = @"""userDisabled"":";
        public static readonly string FirefoxProfileExtensionsFileVersion = @"""version"":";
        /// <summary>
        /// Singular and plural forms of one message; {0} takes one profile name or a list of them.
        /// </summary>
        public static readonly string FirefoxExtensionDisabledMessage1 = "Firefox extension is disabled on profile: {0}";
        public static readonly string FirefoxExtensionDisabledMessage2 = "Firefox extension is disabled on profiles: {0}";

        /// <summary>
        /// {0} takes a user name; %SYSTEMDRIVE% still has to be expanded.
        /// </summary>
        public static readonly string AppData = @"%SYSTEMDRIVE%\Users\{0}\AppData\Roaming";

        // values
        public static readonly string FalseValue = "false";
        public static readonly string TrueValue = "true";

        public static readonly string DownloadUI = "DownloadUI";
        public static readonly string ButtonText = "ButtonText";
        public static readonly string IECLSID = "CLSID";
        public static readonly string IEClsidExtension = "ClsidExtension";
        public static readonly string HotIcon = "HotIcon";
        public static readonly string DefaultVisible = "Default Visible";
        public static readonly string MenuStatusBar = "MenuStatusBar";
        public static readonly string MenuText = "MenuText";
        public static readonly string Icon = "Icon";
        public static readonly string NoExplorer = "NoExplorer";
        public static readonly string EnableBrowserExtensions = "Enable Browser Extensions";
        public static readonly string ListBoxSupportCLSID = "ListBox_Support_CLSID";
        public static readonly string IgnoreFrameApprovalCheck = "IgnoreFrameApprovalCheck";
        public static readonly string DisableAddonLoadTime = "DisableAddonLoadTimePerformanceNotifications";

        public static readonly string WeldeVelSandBlast = "WeldeVel SandBlast";
        public static readonly string IECLSIDvalue = "{1FBA04EE-3024-11d2-8F1F-0000F87ABD16}";
        public static readonly string IEHotIconValue = @"%ProgramFiles%\WeldeVel\Endpoint Security\SandBlast\data\icons\WeldeVelLogoNormal.ico";
        public static readonly string IEIconValue = @"%ProgramFiles%\WeldeVel\Endpoint Security\SandBlast\data\icons\WeldeVelLogoHot.ico";

        public static readonly string Yes = "yes";

        public static readonly string UpdaterMsg = @"SOFTWARE\WeldeVel\Endpoint Security\TPCommon\Updater\UpdaterMsg";
        public static readonly string ServiceMsg = @"SOFTWARE\WeldeVel\Endpoint Security\TPCommon\Updater\ServiceMsg";
        /// <summary>
        /// The two verbatim pieces are joined into one WQL query for changes to the Message value;
        /// the key path repeats UpdaterMsg with doubled backslashes, as a WQL string literal
        /// requires.
        /// </summary>
        public static readonly string UpdatesWMIQuery = @"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                                      @"AND KeyPath = 'SOFTWARE\\WeldeVel\\Endpoint Security\\TPCommon\\Updater\\UpdaterMsg' AND ValueName='Message'";

        public static readonly string Message = "Message";

        public static readonly string SrcName = "TESvc";

        /// <summary>
        /// Expanded once when the type initializes, unlike the %-paths above, which stay raw.
        /// </summary>
        public static readonly string AntexFolder = Environment.ExpandEnvironmentVariables(@"%ProgramData%/WeldeVel/Endpoint Security/Antex");
        /// <summary>
        /// Fixed absolute path; it is not expanded and does not depend on the system drive.
        /// </summary>
        public static readonly string ForensicsEventFolder = @"C:\programData\WeldeVel\DBStore\Events";

        /// <summary>
        /// Process image names without the .exe extension.
        /// </summary>
        public static readonly string Chrome = @"chrome";
        public static readonly string IE = @"iexplore";
        public static readonly string EdgeCP = @"MicrosoftEdgeCP";
        public static readonly string Edge = @"MicrosoftEdge";
        public static readonly string FireFox = @"firefox";

        public static readonly int Retry = 5;

        /// <summary>
        /// Relative paths with no root; a caller combines them with a base folder. Being const,
        /// they can also be used in switch cases and attributes.
        /// </summary>
        public const string EdgeTabsRecoveryPath = @"Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\Recovery\";
        public const string IETabsRecoveryPath = @"Microsoft\Internet Explorer\Recovery\";
        public const string ChromeTabsRecoveryFile = @"Google\Chrome\User Data\Default\Current Session";
        public const string FirefoxTabsProfilePath = @"Mozilla\Firefox\Profiles\";

        #region Singleton pattern

        /// <summary>
        /// Stays null until a lookup succeeds; failures are not stored, so each later read of
        /// UniqueMachineId runs the WMI queries again.
        /// </summary>
        private static string _uniqueMachineId;
        /// <summary>
        /// Find the unique ID of the computer by computing a SHA1 hash of the first disk serial concatenated with the first CPU ID
        /// </summary>
        public static string UniqueMachineId
        {
            get
            {
                if (null != _uniqueMachineId)
                    return _uniqueMachineId;

                try
                {
                    // http://msdn.microsoft.com/en-us/library/aa394132(v=vs.85).aspx Win32_PhysicalMedia
                    var driveUniqueId = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                    // Collects the first available disk serial and then the first CPU's id, with
                    // no separator; for example "ABC" and "XYZ" give "ABCXYZ", which is then
                    // hashed.
                    string diskSerial = string.Empty;
                    
                    //get the first serial
                    foreach (ManagementObject mediaObject in driveUniqueId.Get())
                    {
                        // Media without a serial are skipped; the loop stops at the first medium
                        // that has one.
                        if (null != mediaObject["SerialNumber"])
                        {
                            diskSerial += mediaObject["SerialNumber"].ToString();
                            break;
                        }
                    }

                    ManagementClass MgmtClass = new ManagementClass("win32_processor");
                    ManagementObjectCollection MOC = MgmtClass.GetInstances();

                    //could be just one CPU
                    foreach (ManagementObject cpu in MOC)
                    {
                        // Reads only the first processor instance; a null processorID throws here,
                        // and the catch below turns that into the failure marker.
                        diskSerial += cpu.Properties["processorID"].Value.ToString();
                        break;
                    }

                    // Empty only when neither query added any text; the marker is returned without
                    // caching, so the next read tries again.
                    if (diskSerial == string.Empty)
                        return "__@@_failed_to_get_machine_id";
                    
                    // The hash is lower-cased so that every successful read yields an identical
                    // string.
                    _uniqueMachineId = HashHelper.ComputeSHA1(diskSerial, Encoding.UTF8).ToLower();
                    return _uniqueMachineId;
                }
                catch
                {
                    return "__@@_failed_to_get_machine_id";
                }
           }
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Generate inclusive random number
        /// </summary>
        public static ulong RandomUInt64(ulong min, ulong max, Random rand)
        {
            // The eight random bytes are drawn before the bounds check, so the generator advances
            // even when min is returned directly.
            byte[] buf = new byte[8];
            rand.NextBytes(buf);
            ulong value = BitConverter.ToUInt64(buf, 0);
            // Reversed or equal bounds return min, so (7, 3) and (5, 5) give 7 and 5.
            if (max <= min)
                return min;
            ulong range = max - min;
            // This happens only for min 0 and max ulong.MaxValue; range + 1 would wrap to 0 and
            // the modulo would divide by zero, so the raw value, which already spans the full
            // range, is returned.
            if (range == ulong.MaxValue)
                return value;
            // Reduces into [min, max]: with min 10, max 12 and value 7, the range is 2, 7 % 3 = 1,
            // and the result is 11.
            return min + value % (range + 1);
        }

        /// <summary>
        /// Counts sessions in the WTSActive state on the local server and returns -1 if enumeration
        /// fails; it counts sessions, not distinct user names.
        /// </summary>
        public static int GetLoggedOnUserCount()
        {
            IntPtr userSessionInfo = IntPtr.Zero;
            Int32 userSessionCount = 0;
            Int32 activeUserNum = 0;
            Boolean queryResult = false;
            try
            {
                // IntPtr.Zero is the handle for the current server, 0 is the reserved argument and
                // 1 is the required version; on success the call allocates an array of session
                // records.
                queryResult = NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref userSessionInfo, ref userSessionCount);
                // The record size is the stride used to walk the unmanaged array one session at a
                // time.
                int dataUnitSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
                // The address is kept as a 64-bit integer so the pointer arithmetic below works in
                // both 32-bit and 64-bit processes.
                long iterator = userSessionInfo.ToInt64();
                if (!queryResult)
                    return -1;
                for (int i = 0; i < userSessionCount; i++)
                {
                    NativeMethods.WTS_SESSION_INFO curSessionInfo = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)iterator, typeof(NativeMethods.WTS_SESSION_INFO));
                    iterator += dataUnitSize;
                    if (NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive == curSessionInfo.State)
                        activeUserNum++;
                }
            }
            finally
            {
                // The buffer is freed only when enumeration succeeded, because only then was it
                // allocated.
                if (queryResult)
                    NativeMethods.WTSFreeMemory(userSessionInfo);
            }
            return activeUserNum;
        }

        public static bool IsFileOnRemovableMedia(string filePath)
        {
            // Null, empty and relative paths return false without touching any drive.
            if (string.IsNullOrEmpty(filePath) || !Path.IsPathRooted(filePath))
                return false;

            // For a path such as "E:\docs\a.txt" the root is "E:\", which has the same form as a
            // drive's RootDirectory.Name; UNC roots never equal a drive root, so they end up
            // false.
            string filePathRoot = Path.GetPathRoot(filePath);
            // Drives that are not ready, such as an empty card reader, are filtered out before
            // their root is read.
            var drivesArray = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable && x.IsReady);
            
            foreach (DriveInfo drive in drivesArray)
            {
                // The comparison ignores case, and the file must also exist; a matching root alone
                // is not enough.
                if (string.Equals(drive.RootDirectory.Name, filePathRoot, StringComparison.InvariantCultureIgnoreCase) && File.Exists(filePath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Naive forward scan that starts at the reader's current position. On success it sets
        /// foundAtOffset to the match start and leaves the stream just past the match; on failure
        /// foundAtOffset is not touched.
        /// </summary>
        public static bool ContainsSubequence(BinaryReader where, byte[] what, ref long foundAtOffset, long positionLimit = -1)
        {
            long size = where.BaseStream.Length;

            while (true)
            {
                long homeNowPosition = where.BaseStream.Position;
                // Stops when fewer bytes remain than the pattern length: with 4 bytes and a 3-byte
                // pattern, start positions 0 and 1 are tried and position 2 stops the scan.
                if (homeNowPosition > size - what.Length)
                {
                    break;
                }

                // A limit of zero or less disables this check; a start position equal to the limit
                // is still tried, and only larger ones stop the scan.
                if (positionLimit > 0 && homeNowPosition > positionLimit)
                {
                    break;
                }

                byte b = where.ReadByte();
                if (b == what[0])
                {
                    if (what.Length == 1)
                    {
                        // The stream has already moved past the single matched byte, hence the
                        // minus one.
                        foundAtOffset = where.BaseStream.Position - 1;
                        return true;
                    }

                    // Saved so that a partial match rewinds here, one byte past the candidate's
                    // start, which lets overlapping candidates still be found.
                    long pointerAfterReadingFirstByte = where.BaseStream.Position;

                    bool didMatched = true;
                    for (int i = 1; i < what.Length; i++)
                        if (where.ReadByte() != what[i])
                        {
                            didMatched = false;
                            break;
                        }

                    if (didMatched)
                    {
                        // Searching "AAB" in "AAAB": the candidate at 0 fails on its third byte,
                        // the scan rewinds to 1, the match ends at position 4, and 4 - 3 gives
                        // offset 1.
                        foundAtOffset = where.BaseStream.Position - what.Length;
                        return true;
                    }
                    else //return the position in case of unmatch
                        where.BaseStream.Seek(pointerAfterReadingFirstByte, SeekOrigin.Begin);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads exactly sizeof(T) bytes and overlays them on T. If the stream has fewer bytes
        /// left, EndOfStreamException is thrown.
        /// </summary>
        public static T ReadStruct<T>(BinaryReader br)
            where T : struct
        {
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, which is
            // why the length is checked right after.
            byte[] structBytes = br.ReadBytes(Marshal.SizeOf(typeof(T)));
            if (structBytes.Length < Marshal.SizeOf(typeof(T)))
                throw new EndOfStreamException();
            // Pinning keeps the GC from moving the array while PtrToStructure copies from its
            // address; the handle is released as soon as the copy is made.
            GCHandle gch = GCHandle.Alloc(structBytes, GCHandleType.Pinned);
            T tempStruct = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
            gch.Free();

            return tempStruct;
        }

        /// <summary>
        /// Returns the DNS domain of the host that this program runs.
        /// In case that its domain where not resolved (like standalone machine) the return value is "not.in.domain".
        /// </summary>
        public static string GetOrganizationDomain()
        {
            // Any exception, not only the not-joined case, yields the fallback name.
            try
            {
                return Domain.GetComputerDomain().Name;
            }
            catch
            {
                return "not.in.domain";
            }
        }

        /// <summary>
        /// Ensures the Event log source is created
        /// </summary>
        public static void EnsureEventLogSourceIsCreated()
        {
            // Creates the source only when it is missing, so repeated calls leave it as it is.
            if (!EventLog.SourceExists(eventLogSource))
                EventLog.CreateEventSource(eventLogSource, eventLogName);
        }

        /// <summary>
        /// Executes any code but don't crash on exceptions
        /// </summary>
        public static void ExecuteAnyway(Action a)
        {
            // Every exception from the action is discarded with no logging, so a failure inside it
            // leaves no trace.
            try
            {
                a();
            }
            catch
            {
            }
        }

        public static string GetEntryAssemblyVersion()
        {
            // Null when the process was started from unmanaged code, which is reported as a marker
            // string instead of a version.
            var ent = System.Reflection.Assembly.GetEntryAssembly();
            if (null == ent)
                return "__unmanaged_code";

            return ent.GetName().Version.ToString();
        }

        public static void CalcStreamHashes(Stream readFrom, out string md5, out string sha1)
        {
            // Reads in 8192-byte chunks from the stream's current position to its end; it never
            // seeks, so a caller must rewind first if the whole stream is wanted.
            const long bufferSize = 0x2000;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;

            using(SHA1 sha1Hasher = SHA1.Create())
            using(MD5 md5Hasher = MD5.Create())
            {
                // One pass feeds both hashers. The loop ends after a read returns 0; that empty
                // TransformBlock adds nothing.
                do
                {
                    bytesRead = readFrom.Read(buffer, 0, buffer.Length);
                    sha1Hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    md5Hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                } while (bytesRead > 0);
                
                // bytesRead is 0 here, so the final blocks are empty and only complete each hash.
                sha1Hasher.TransformFinalBlock(buffer, 0, bytesRead);
                md5Hasher.TransformFinalBlock(buffer, 0, bytesRead);


                // Both results come out as lower-case text so that they compare equal regardless
                // of how the bytes were formatted.
                sha1 = StringUtilities.ByteArrayToString(sha1Hasher.Hash).ToLowerInvariant();
                md5 = StringUtilities.ByteArrayToString(md5Hasher.Hash).ToLowerInvariant();
            }
        }

        /// <summary>
        /// if defined - The seek method will always set the stream to 0 before doing the hash and writing process!!!
        /// </summary>
        public static void ReadStreamWriteStream(Stream readFrom, Boolean readFromSeekToBeginning, Stream writeTo, Boolean writeToSeekToBeginning, out string md5, out string sha1, int? by = null, int? writeExactlyBytes = null)
        {
            // Chunks are 10240 bytes unless `by` sets another size.
            long bufferSize = by ?? 0x2800;
            // Seeking is optional for each stream; when it is off, copying and hashing start
            // wherever each stream currently stands.
            if (writeToSeekToBeginning)
                writeTo.Seek(0, SeekOrigin.Begin);
            if (readFromSeekToBeginning)
                readFrom.Seek(0, SeekOrigin.Begin);
            
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;
            int totalBytesRead = 0;
            
            using(SHA1 sha1Hasher = SHA1.Create())
            using (MD5 md5Hasher = MD5.Create())
            {
                do
                {
                    //read chunk of read stream
                    bytesRead = readFrom.Read(buffer, 0, buffer.Length);
                    //write it; an empty write would end a chunked request body under Mono
                    if (bytesRead > 0)
                        writeTo.Write(buffer, 0, bytesRead);

                    //also hash
                    sha1Hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    // The hashes cover exactly the bytes that were read and written, so they
                    // describe the copy as well as the source.
                    md5Hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    
                    // Without writeExactlyBytes there is no limit and the whole remaining source
                    // is copied.
                    if (writeExactlyBytes != null)
                    {
                        totalBytesRead += bytesRead;
                        // The check runs after each chunk has already been written: with a limit
                        // of 100 and 64-byte chunks, the second chunk brings the total to 128, the
                        // log shows a difference of 28, writeTo already holds 128 bytes, and the
                        // out values stay unset. A source shorter than the limit does not throw.
                        if (totalBytesRead > writeExactlyBytes.Value)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Warning, "### Warning, backup more then initial file size! diff:{0}", totalBytesRead - writeExactlyBytes.Value);
                            throw new FileWrittenMoreThenExpected("Wrote more than requested, cannot proceed");
                        }
                    }
                } while (bytesRead > 0);
                
                sha1Hasher.TransformFinalBlock(buffer, 0, bytesRead);
                md5Hasher.TransformFinalBlock(buffer, 0, bytesRead);

                sha1 = StringUtilities.ByteArrayToString(sha1Hasher.Hash).ToLowerInvariant();
                md5 = StringUtilities.ByteArrayToString(md5Hasher.Hash).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Acceptable key paths are:
        /// HKEY_LOCAL_MACHINE/SOFTWARE/WeldeVelRW
        /// HKEY_CURRENT_USER/SOFTWARE/WeldeVelRW
        /// </summary>
        public static object ReadSoftwareRegistryKeyValue(string keyPath, string valueName)
        {
            // Returns null both when the key cannot be opened and when the value is missing, so
            // callers cannot tell those two cases apart.
            RegistryKey rk = OpenSoftwareRegistrySubPath(keyPath, false);
            if (rk == null)
                return rk;

            return rk.GetValue(valueName);
        }

        public static string[] GetSoftwareRegistrySubPathValueNames(string keyPath)
        {
            // Null means the key could not be opened; an existing key with no values gives an
            // empty array.
            RegistryKey rk = OpenSoftwareRegistrySubPath(keyPath, false);
            if (rk == null)
                return null;

            return rk.GetValueNames();
        }

        /// <summary>
        /// A 32-bit process opens the path as given. A 64-bit process rewrites a SOFTWARE path into
        /// the 32-bit view, so "SOFTWARE\X\Y" becomes "SOFTWARE\wow6432node\X\Y"; any other path
        /// gets null in a 64-bit process.
        /// </summary>
        private static RegistryKey OpenSoftwareRegistrySubPath(string keyPath, bool writable)
        {
            RegistryKey rk = null;

            // Workaround for WOW64 redirection
            // We work with Software keys directly
            //
            // If this change, so it won't work
            if (!Environment.Is64BitProcess)
            {
                rk = Registry.LocalMachine.OpenSubKey(keyPath, writable);
            }
            else
            {
                // The prefix test ignores case, and the remainder keeps its leading backslash, so
                // the joined path stays well formed.
                if (keyPath.StartsWith("SOFTWARE", StringComparison.OrdinalIgnoreCase))
                {
                    var updatedPath = "SOFTWARE\\wow6432node" + keyPath.Substring("SOFTWARE".Length);
                    rk = Registry.LocalMachine.OpenSubKey(updatedPath, writable);
                }
            }
            return rk;
        }

        /// <summary>
        /// CreateSubKey creates any missing keys along the path and returns the key writable; the
        /// 64-bit path rewrite matches OpenSoftwareRegistrySubPath.
        /// </summary>
        public static void WriteSoftwareRegistryKeyValue(string keyPath, string valueName, object valueValue)
        {
            RegistryKey rk = null;
            // Workaround for WOW64 redirection
            // We work with Software keys directly
            //
            // If this change, so it won't work
            if (!Environment.Is64BitProcess)
            {
                rk = Registry.LocalMachine.CreateSubKey(keyPath);
            }
            else
            {
                if (keyPath.StartsWith("SOFTWARE", StringComparison.OrdinalIgnoreCase))
                {
                    var updatedPath = "SOFTWARE\\wow6432node" + keyPath.Substring("SOFTWARE".Length);
                    rk = Registry.LocalMachine.CreateSubKey(updatedPath);
                }
            }

            rk.SetValue(valueName, valueValue);
        }

        /// <summary>
        /// Opens or creates the key once with the same 32-bit view rewrite and then writes each
        /// entry of the dictionary.
        /// </summary>
        public static void WriteSoftwareRegistryKeyValueList(string keyPath, Dictionary<string, object> regParams)
        {
            RegistryKey rk = null;
            // Workaround for WOW64 redirection
            // We work with Software keys directly
            //
            // If this change, so it won't work
            if (!Environment.Is64BitProcess)
            {
                rk = Registry.LocalMachine.CreateSubKey(keyPath);
            }
            else
            {
                if (keyPath.StartsWith("SOFTWARE", StringComparison.OrdinalIgnoreCase))
                {
                    var updatedPath = "SOFTWARE\\wow6432node" + keyPath.Substring("SOFTWARE".Length);
                    rk = Registry.LocalMachine.CreateSubKey(updatedPath);
                }
            }

            foreach (var keyValue in regParams)
            {
                // Null entries are skipped and logged rather than written, which leaves any
                // existing value under that name unchanged.
                if (keyValue.Value == null)
                {
                    CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Info, "Don't setting in path '{0}' value of '{1}' (because it is null).", keyPath, keyValue.Key);
                }
                else 
                {
                    CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Info, "Setting in path '{0}' value of '{1}' to '{2}'", keyPath, keyValue.Key, keyValue.Value);
                    // Booleans are stored as integers, so true becomes 1 and false becomes 0;
                    // every other value goes to SetValue, which picks the registry kind from the
                    // value's CLR type.
                    var isBoolType = keyValue.Value.GetType() == typeof(bool) || keyValue.Value.GetType() == typeof(bool?);
                    rk.SetValue(keyValue.Key, (isBoolType) ? Convert.ToInt32(keyValue.Value) : keyValue.Value);
                }
            }
        }

        public static void DeleteSoftwareRegistryKeyValue(string keyPath, string valueName)
        {
            // A missing key returns quietly.
            RegistryKey rk = OpenSoftwareRegistrySubPath(keyPath, true);
            if (rk == null)
                return;
            try
            {
                // Passing false makes a missing value a no-op; other failures, such as access
                // denied, are logged and not rethrown.
                rk.DeleteValue(valueName, false);
            }
            catch (Exception)
            {
                CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Error, "Exeption during deleting softwere registry key value '{0}'", valueName);
            }
        }

        /// <summary>
        /// Deletes the key and all its subkeys, using the same view rewrite; in a 64-bit process,
        /// paths that do not start with SOFTWARE are ignored.
        /// </summary>
        public static void DeleteSoftwareRegistrySubPathTree(string keyPath)
        {
            RegistryKey rk = null;
            // Workaround for WOW64 redirection
            // We work with Software keys directly
            //
            // If this change, so it won't work
            if (!Environment.Is64BitProcess)
            {
                // Opening first only checks that the key exists, so a missing key returns quietly
                // before DeleteSubKeyTree runs.
                rk = Registry.LocalMachine.OpenSubKey(keyPath, true);
                if (rk == null)
                    return;

                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
            else
            {
                if (keyPath.StartsWith("SOFTWARE", StringComparison.OrdinalIgnoreCase))
                {
                    var updatedPath = "SOFTWARE\\wow6432node" + keyPath.Substring("SOFTWARE".Length);
                    rk = Registry.LocalMachine.OpenSubKey(updatedPath, true);
                    if (rk == null)
                        return;
                    Registry.LocalMachine.DeleteSubKeyTree(updatedPath);
                }
            }
        }

        public static void CreateDirIfDoesntExist(string dir)
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        public static void EnforceSignleInstance(string processName)
        {
            // Both counts include the current process, so two or more means another copy is
            // running; this process then exits with code -1.
            if (Process.GetProcessesByName(processName).Length >=2 || MonoCopies() >= 2)
                Environment.Exit(-1); 
        }

        /// <summary>
        /// Under Mono every managed program's process carries the runtime's name (mono-sgen,
        /// mono-service), so the copies of this program are the runtime's processes whose command
        /// line names its assembly; 0 elsewhere.
        /// </summary>
        private static int MonoCopies()
        {
            // Mono is detected by its runtime type being present; without it, or without /proc, no
            // copies are counted.
            if (Type.GetType("Mono.Runtime") == null || !Directory.Exists("/proc"))
                return 0;
            string program = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
            int copies = 0;
            // Only numeric /proc entries are processes, and each process's cmdline holds its
            // arguments separated by NUL characters.
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    string[] args = System.IO.File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    // Counts a process whose first argument is a runtime starting with "mono" and
                    // any of whose arguments names this assembly's file, ignoring case; the
                    // current process is counted as well.
                    if (Path.GetFileName(args[0]).StartsWith("mono") && args.Any(arg => string.Equals(Path.GetFileName(arg), program, StringComparison.OrdinalIgnoreCase)))
                        copies++;
                }
                catch (Exception)
                {
                    // Not a process, or it ended meanwhile.
                }
            }
            return copies;
        }

        public static T[] ConcatArrays<T>(T[] x, T[] y)
        {
            // Array.Resize allocates a new array, so the caller's x keeps its old length; for
            // example [1,2] and [3] return a new [1,2,3].
            int oldLen = x.Length;
                        Array.Resize<T>(ref x, x.Length + y.Length);
                        Array.Copy(y, 0, x, oldLen, y.Length);
            return x;
        }

        public static T ParseEnum<T>(int value)
         where T : struct, IConvertible //would have been so trivial in a later version of c#... :|
        {
            // The constraint cannot require an enum in this language version, so the check happens
            // at run time.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }
            // The number is parsed as text, so a value with no defined name still converts to that
            // numeric member, for example 7 becomes (T)7.
            return (T)Enum.Parse(typeof(T), value.ToString(), true);
        }

        public static T ParseEnum<T>(string value)
         where T : struct, IConvertible //would have been so trivial in a later version of c#... :|
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }
            // Names match without regard to case, and numeric text is accepted as well; unknown
            // names throw ArgumentException.
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// TE now has telemetry using the central telemetry object. Still, EPNET can only send data with up to 5000 bytes (give or take), so we
        /// need to split up a large message into several sessions.
        /// x = string longer than 5000 (give or take)
        /// ti - your telemetry information
        /// </summary>
        public static void AggregateTelemetry(string x, TelemetryInformation ti)
        {
            //up to safety
            List<string> y = StringHelper.SplitBySize(x, 3990).ToList(); 
            // Logs the full message length before the split so that any dropped tail can be
            // noticed.
            CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Error,  "*** Debug: CPEPMON AggregateTelemetry message size({0})", x.Length);
            // Only the first seven pieces are sent: pieces 5 and 6 go into the first two string
            // slots and pieces 0 to 4 into the next five, missing pieces become empty strings, and
            // anything beyond piece 6 is dropped.
            DataAggregator.Instance.PostTelemetry(ti, y.Count > 5 ? y[5] : string.Empty, y.Count > 6 ? y[6] : string.Empty,
                y.Count > 0 ? y[0] : string.Empty,  y.Count > 1 ? y[1] : string.Empty, y.Count > 2 ? y[2] : string.Empty, 
                    y.Count > 3 ? y[3] : string.Empty, y.Count > 4 ? y[4] : string.Empty, 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
        }

        public static bool ReadXMLNode(string xmlPath, string nodeName, out string nodeInnerXml)
        {
            //false = found, true = not found
            Boolean empty = true;
            // Null unless a matching node is found.
            nodeInnerXml = null;

            try
            {
                // A null, empty or missing path returns false without opening anything.
                if (string.IsNullOrEmpty(xmlPath) || !File.Exists(xmlPath))
                    return false;

                using (XmlReader reader = XmlReader.Create(xmlPath))
                {
                    // Stops at the first match because the flag is cleared; only that node's
                    // content is returned.
                    while (empty && reader.Read())
                    {
                        // get to the required node.
                        reader.MoveToContent();
                        // Element names are compared with current-culture rules, ignoring case.
                        if (reader.Name.Equals(nodeName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // ReadInnerXml returns the element's content without its own tags and
                            // moves the reader past the element.
                            nodeInnerXml = reader.ReadInnerXml();
                            empty = false;
                        }
                    }
                }
            }
            catch
            {
            }

            //return true - found
            return !empty;
        }

        #endregion

        #region Private Helper Methods

        // return a network path if path is a mappped drive letter. exaple:
        // input:   z:\subdir
        // output:  \\network\subdir
        private static string FromMappedDriveLetterToNetworkPath(string path)
        {
            // Only a path with a drive letter can start with a mapped drive's DeviceID ("Z:"); other
            // paths skip the WMI query (which Mono does not implement).
            if (path == null || path.Length < 2 || path[1] != ':')
                return path;
            // The WMI query runs inside the impersonation scope, and the scope is disposed when
            // the block ends, on both return paths.
            using (var impersonator = ImpersonatorHelper.Impersonate())
            {
                try
                {
                    var searcher = new ManagementObjectSearcher("root\\CIMV2",
                        "SELECT * FROM Win32_MappedLogicalDisk");
                    searcher.Scope.Options.Impersonation = ImpersonationLevel.Impersonate;

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // DeviceID has the form "Z:"; for "z:\subdir" with provider
                        // "\\server\share", the result is "\\server\share\subdir".
                        if (path.StartsWith(queryObj["DeviceID"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return queryObj["ProviderName"].ToString() + path.Substring(2);
                        }
                    }
                }
                catch (ManagementException e)
                {
                    // Only WMI errors are caught and logged; the original path is then returned
                    // unchanged.
                    CallbackLogManager.Instance.Error(_source, e);
                }
            }

            return path;
        }

        /// <summary>
        /// FromDevicePath does not work with network paths, only local drives and substed drives
        /// </summary>
        public static string GlorifyCpepmonPath(string path)
        {
            // Device paths are turned into drive or UNC paths first, and a resulting mapped drive
            // letter is then replaced by its network path.
            return FromMappedDriveLetterToNetworkPath(GlorifyCpepmonPathInternal(path));
        }

        /// <summary>
        /// http://stackoverflow.com/questions/8384939/c-sharp-equivalent-of-qt-directoryqueryfilepath
        /// CPEPMON output paths are highly difficult to query from the OS, so we need to convert them to user-readable paths:
        /// Needed conversions are from:
        /// 1. UNC device paths
        /// 2. \??\ paths
        /// 
        /// For example:  
        /// Given:  \Device\HarddiskVolume1\Users\SomeUser\Documents
        /// Convert to: C:\Users\SomeUser\Documents
        ///
        /// Carefull: can return UPPER CASE DRIVE!!!
        /// </summary>
        private static string GlorifyCpepmonPathInternal(string path)
        {
            //UNC devices are not mapped by QueryDosDevice!d
            //        
            //QueryDosDevice does not support network drives
            //if path starts with \Network\;\Device\LanmanRedirector\;\Device\Mup\
            //from present it to user as:
            //\\??\\UNC\\computer-name\\path

            // Only drives with letters have DOS device names (Mono on Linux gives "/" and the like).
            foreach (var di in DriveInfo.GetDrives().Where(d => d.Name.Length > 1 && d.Name[1] == ':'))
            {
                // Each lettered drive's DOS device target is checked as a possible prefix of the
                // path.
                var targetPath = new StringBuilder(1024);

                string driveLetter = di.Name.Substring(0, 2);
                // "C:" is passed without a trailing backslash, as DOS device names have none.
                if (NativeMethods.QueryDosDevice(driveLetter, targetPath, targetPath.Capacity) == 0)
                {
                    CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Error, "QueryDosDevice failed for: '{0}', GetLastError={1}", path, Marshal.GetLastWin32Error());
                    // A failed query stops the drive loop altogether; the remaining drives are not
                    // tried, and the prefix rules below still apply.
                    break;
                }

                // Each piece split on ';' is tried as a case-sensitive prefix.
                var mappings = targetPath.ToString().Split(';');
                foreach (var mapping in mappings)
                {
                    if (path.StartsWith(mapping))
                    {
                        // "\Device\HarddiskVolume1\Users" with target "\Device\HarddiskVolume1" on
                        // C: gives "C:\Users".
                        var result = driveLetter + path.Substring(mapping.Length);

                        CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Error, "FromDevicePath found match: {0} = {1}", path, result);
                        return result;
                    }
                }
            }

            //try other options
            if (path.StartsWith(@"\??\UNC\")) //seems like network path (other option is: /Device/Mup)
                return @"\\" + path.Substring(8);
            else if (path.StartsWith(@"\??\"))
                return path.Substring(4);
            else if (_deviceMupExtractor.IsMatch(path))
            {
                // Group 2 holds the text after "\Device\Mup\" up to the first colon, so
                // "\Device\Mup\srv\share\f.txt" becomes "\\srv\share\f.txt", and anything from a
                // colon onward is lost.
                string s = @"\\" + _deviceMupExtractor.Match(path).Groups[2].Value;
                CallbackLogManager.Instance.WriteLog(_source, Core.LogLevel.Info, @"\Device\Mup name conversion from: '{0}' to '{1}'", path, s);
                return s;
            }

            // A path that no rule matched is returned unchanged.
            return path;
        }

        /// <summary>
        /// Compiled once for the type and matched without regard to case, so "\device\mup\" is
        /// converted as well.
        /// </summary>
        private static Regex _deviceMupExtractor = new Regex(@"(\\Device\\Mup\\)([^:]+)(?:.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        #endregion
    }
}
