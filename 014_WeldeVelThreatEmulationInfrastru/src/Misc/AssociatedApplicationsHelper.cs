/*
 * Collects the executable paths that can open a file extension, for every user hive loaded under
 * HKEY_USERS. For each user, registry sources are walked in turn: Explorer's OpenWithProgids and
 * OpenWithList, the classes OpenWithProgids key, and packaged-app entries read from each package's
 * ActivationStore.dat. Command lines are split, their variables expanded, and only candidates that
 * exist on disk are kept. The merged set then loses browsers and, for archives, explorer.exe.
 * Errors are swallowed step by step, so a bad entry only drops that entry.
 */
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    public class AssociatedApplicationsHelper
    {
        private static readonly Type _source = typeof(AssociatedApplicationsHelper);

        /// <summary>
        /// Only the file name of each candidate is compared against these, ignoring case, so a
        /// matching name in any folder counts as a browser.
        /// </summary>
        private static readonly List<string> BrowsersList = new List<string> { "chrome.exe", "iexplore.exe", "MicrosoftEdgeCP.exe", "browser_broker.exe", "MicrosoftPdfReader.exe", "firefox.exe" };
        /// <summary>
        /// Each HKEY_USERS subkey ending in _Classes is a user's classes hive, and stripping the
        /// suffix gives that user's main hive name, so X_Classes pairs with X. The per-user results
        /// are merged into one set, so a path found for several users appears once. With no
        /// matching subkeys the set is empty.
        /// </summary>
        public static HashSet<string> GetAssociationsRegistry(string ext, bool archive)
        {
            HashSet<string> finalResult = new HashSet<string>();
           

            foreach (var sidClass in Registry.Users.GetSubKeyNames().Where(x => x.EndsWith("_Classes")))
            {
                
                var sidUser = sidClass.Substring(0, sidClass.Length - "_Classes".Length);
                var result = ParseRegistry(ext, archive, sidUser, sidClass);
                result.ToList().ForEach(x => finalResult.Add(x));
            }

            return finalResult;

            
        }

        private static HashSet<string> ParseRegistry(string ext, bool archive, string sidUser, string sidClass)
        {
            // Accepts the extension with or without its dot: "docx" and ".docx" both become
            // ".docx".
            string fileExt = ext.StartsWith(".") ? ext : "." + ext;

            
            var result = new HashSet<string>();

            // Source one is the per-user Explorer list of ProgIDs for the extension. Each value
            // name is a ProgID whose shell\open\command default value is looked up in both classes
            // roots. A missing key makes OpenSubKey return null, so the next call throws and this
            // catch skips the whole source.
            try
            {
                foreach (var openWithProg in Registry.Users.OpenSubKey(
                    String.Format(@"{0}\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{1}\OpenWithProgids\",sidUser, fileExt)).GetValueNames())
                {
                    foreach (var cmdLine in GetClassesRootKeyValues(String.Format(@"{0}\shell\open\command\", openWithProg), null,sidClass))
                    {
                        try
                        {
                            AddAssociatedApp(cmdLine, result);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Source two is OpenWithProgids under the extension itself in both classes roots.
            // GetClassesRootKeyValues adds null when a key exists but lacks the value, hence the
            // empty check.
            foreach (var openWithProg in GetClassesRootKeyValueNames(String.Format(@"{0}\OpenWithProgids\", fileExt),sidClass))
            {
                foreach (var cmdLine in GetClassesRootKeyValues(String.Format(@"{0}\shell\open\command\", openWithProg), null,sidClass))
                {
                    if (String.IsNullOrEmpty(cmdLine))
                    {
                        continue;
                    }

                    try
                    {
                        AddAssociatedApp(cmdLine, result);
                    }
                    catch { }
                }
            }

            // Source three: each character of MRUList names another value in the same key, and
            // that value holds an application name. Every verb under Applications\<name>\shell\ is
            // tried, not only open. For MRUList "ba", values b and then a are read.
            try
            {
                var MRUlist = (string)Registry.Users.OpenSubKey(String.Format(@"{0}\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{1}\OpenWithList\",sidUser, fileExt)).GetValue("MRUList");

                // A missing MRUList value leaves the string null, so reading Length throws and the
                // outer catch skips this source.
                for (int mruIndex = 0; mruIndex < MRUlist.Length; mruIndex++)
                {
                    var item = MRUlist[mruIndex];
                    // Each character gets its own try, so one unreadable entry does not stop the
                    // rest.
                    try
                    {
                        var progId = (string)Registry.Users.OpenSubKey(String.Format(@"{0}\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{1}\OpenWithList\", sidUser, fileExt)).GetValue(item.ToString());

                        foreach (var subKey in GetClassesRootKeySubKeyNames(String.Format(@"Applications\{0}\shell\", progId),sidClass))
                        {
                            foreach (var cmdLine in GetClassesRootKeyValues(String.Format(@"Applications\{0}\shell\{1}\command\", progId, subKey), null,sidClass))
                            {
                                try
                                {
                                    AddAssociatedApp(cmdLine, result);
                                }
                                catch { }
                            }
                        }
                    }
                    catch {}
                }
            }
            catch { }

            // Source four is packaged-app handlers; these paths were already checked for existence
            // and skip command-line parsing.
            foreach (var assoc in GetAssociationsFromWindowsRepository(fileExt,sidClass))
            {
                result.Add(assoc);
            }

            // When ISWMGR.EXE is installed and any collected path names Word, Excel or PowerPoint,
            // that executable is added once as well.
            var pathToRealProcess = GetISWMGRPath();
            foreach (var processPath in result)
            {
                if (!String.IsNullOrEmpty(pathToRealProcess) &&
                    (processPath.ToUpper().Contains("WINWORD.EXE") ||
                    processPath.ToUpper().Contains("EXCEL.EXE") ||
                    processPath.ToUpper().Contains("POWERPNT.EXE")))
                {
                    result.Add(pathToRealProcess);
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, "Adding Capsule Docs '{0}' as assosiated application for ext: {1}", pathToRealProcess, ext);
                    // Leaving the loop right after the Add matters: the set has just changed, and
                    // moving the enumerator on would throw InvalidOperationException.
                    break;
                }
            }

            // For archives, explorer.exe in the parent of the system directory is dropped,
            // ignoring case: C:\Windows\System32 gives C:\Windows\explorer.exe.
            if (archive)
            {
                try
                {
                    var explorerPath = Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "explorer.exe");
                    result.RemoveWhere(x => x.Equals(explorerPath, StringComparison.InvariantCultureIgnoreCase));
               }
                catch { }
            }

            try
            {
                // Browsers are removed for every extension, archive or not.
                result.RemoveWhere(x => IsBrowserProcess(x));
            }
            catch { }
            
            return result;
        }
        /// <summary>
        /// Returns true when the file name of s equals an entry of BrowsersList, ignoring case, and
        /// logs the match. An exception while taking the file name yields false.
        /// </summary>
        public static bool IsBrowserProcess(string s)
        {
            try
            {
                foreach (string wProcess in BrowsersList)
                {
                    if (String.Compare(Path.GetFileName(s), wProcess, true) == 0)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, "### Browser process: {0}", s);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Reads InstallRoot from the 32-bit registry view of the client key and appends
        /// Neon\ISWMGR.EXE. It returns null when the key, the value or the file is missing, so a
        /// non-null result is a path that existed when checked.
        /// </summary>
        private static string GetISWMGRPath()
        {
            String res = null;
            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey("Software\\WeldeVel\\Document Security\\Client"))
            {
                if (registryKey == null)
                    return null;
                string path = registryKey.GetValue("InstallRoot") as string;
                if (path == null)
                    return null;
                res = Path.Combine(path, "Neon\\ISWMGR.EXE");
            }
            if (System.IO.File.Exists(res))
                return res;
                        

            return null;
        }
        /// <summary>
        /// Turns a verb command line into candidate executable paths, using its first argument
        /// only. A null input is logged and gives an empty list. A command line CommandLineToArgs
        /// cannot split returns null, so indexing throws, and every caller catches that.
        /// </summary>
        private static List<string> ParseCommandLine(string cmdLine)
        {
            var filenameCmdLine = new List<string>();

            if(cmdLine == null)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_WARNNING, "Error: command line is null.");
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_ERROR, "Error: command line is null.");
                return filenameCmdLine;
            }

            var filenameExe = CommandLineToArgs(cmdLine)[0];

            // Values are read with DoNotExpandEnvironmentNames, so the raw %...% prefix is still
            // here to test. Both the 64-bit and the x86 folders are tried whatever this process's
            // bitness: "%ProgramFiles%\App\a.exe" yields the %ProgramW6432% form, the
            // %ProgramFiles(x86)% form and the plain expansion, in that order.
            string programFiles = @"%ProgramFiles%";
            string programFilesW6432 = @"%ProgramW6432%";
            string programFilesX86 = @"%ProgramFiles(x86)%";
            string commonFiles = @"%CommonProgramFiles%";
            string commonFilesW6432 = @"%CommonProgramW6432%";
            string commonFilesX86 = @"%CommonProgramFiles(x86)%";

            // "%ProgramFiles(x86)%" does not start with "%ProgramFiles%" because the character
            // after "Files" differs, so only the exact variable matches here.
            if (filenameExe.StartsWith(programFiles, StringComparison.InvariantCultureIgnoreCase))
            {
                filenameCmdLine.Add(Environment.ExpandEnvironmentVariables(programFilesW6432 + filenameExe.Substring(programFiles.Length)));
                filenameCmdLine.Add(Environment.ExpandEnvironmentVariables(programFilesX86 + filenameExe.Substring(programFiles.Length)));
            }

            if (filenameExe.StartsWith(commonFiles, StringComparison.InvariantCultureIgnoreCase))
            {
                filenameCmdLine.Add(Environment.ExpandEnvironmentVariables(commonFilesW6432 + filenameExe.Substring(commonFiles.Length)));
                filenameCmdLine.Add(Environment.ExpandEnvironmentVariables(commonFilesX86 + filenameExe.Substring(commonFiles.Length)));
                
            }

            // The plain expansion is always added last; any duplicate of a variant above is
            // dropped later by the HashSet.
            filenameCmdLine.Add(Environment.ExpandEnvironmentVariables(filenameExe));

            return filenameCmdLine;
        }

        /// <summary>
        /// Splits by the Windows CommandLineToArgvW rules, so a quoted path with spaces stays one
        /// argument. The native result is an array of argc pointers to UTF-16 strings, read one
        /// pointer width apart. Returns null when the native call fails.
        /// </summary>
        private static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            var argv = NativeMethods.CommandLineToArgvW(commandLine, out argc);
            if (argv == IntPtr.Zero)
                return null;
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    var p = Marshal.ReadIntPtr(argv, i*IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                // Freed in finally, so the native block is released even if reading a string
                // throws.
                Marshal.FreeHGlobal(argv);
            }
        }

        /// <summary>
        /// Subkey names under the extension's fileTypeAssociation key lead to classes keys whose
        /// Shell\Open holds a PackageId and an ActivatableClassId. Only the first value of each is
        /// used, which is the per-user one when present.
        /// </summary>
        private static List<string> GetAssociationsFromWindowsRepository(string ext, string sidClass)
        {
            var result = new List<string>();
            var exts = GetClassesRootKeySubKeyNames(String.Format(@"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Extensions\windows.fileTypeAssociation\{0}", ext),sidClass);
           
            string windowsPackagesRepository = null;
            try
            {
                // The Appx root is read from the 64-bit view. Without it no package file can be
                // located, and the result is empty.
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    windowsPackagesRepository = (string) localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx").GetValue("PackageRepositoryRoot");
                }
            }
            catch{}
            if (String.IsNullOrEmpty(windowsPackagesRepository))
                return result;

            // foreach ext:
            foreach (var extName in exts)
            {
                var packageIds = GetClassesRootKeyValues(String.Format(@"{0}\Shell\Open", extName), "PackageId", sidClass);
                var classIds = GetClassesRootKeyValues(String.Format(@"{0}\Shell\Open", extName), "ActivatableClassId", sidClass);
                if (packageIds.Count == 0 || classIds.Count == 0)
                {
                    continue;
                }

                
                IntPtr handle = IntPtr.Zero;
                // Loads the package's ActivationStore.dat as a private hive; any nonzero status
                // skips this entry.
                var res = NativeMethods.RegLoadAppKey(Path.Combine(windowsPackagesRepository, "Packages", packageIds[0], "ActivationStore.dat"), out handle, 0x20019, 0, 0); // 0x20019 is KEY_READ
                
                if (res != 0)
                {
                    continue;
                }


                // The SafeRegistryHandle owns the loaded handle, so it is closed when the usings
                // end, including on each continue.
                using (var key = new SafeRegistryHandle(handle, true))
                using (var appModel = RegistryKey.FromHandle(key))
                {
                    string serverName = null;
                    try
                    {
                        // Resolves the class id to a server name, then the server to ExePath. A
                        // missing key throws inside the try and leaves the value null, which skips
                        // the entry.
                        serverName = (string) appModel.OpenSubKey(String.Format(@"ActivatableClassId\{0}", classIds[0])).GetValue("Server");
                    }
                    catch { }
                    if (String.IsNullOrEmpty(serverName))
                    {
                        continue;
                    }

                    string association = null;
                    try
                    {
                        association = (string) appModel.OpenSubKey(String.Format(@"Server\{0}", serverName)).GetValue("ExePath");
                    }
                    catch { }
                    if (String.IsNullOrEmpty(association))
                    {
                        continue;
                    }

                    try
                    {
                        // Only paths that exist on disk are returned.
                        if (System.IO.File.Exists(association))
                            result.Add(association);
                    }
                    catch { }
                }
            }

            return result;
        }

  

        /// <summary>
        /// Reads one value from the user's classes hive and then from HKLM SOFTWARE\Classes, the
        /// two layers behind HKEY_CLASSES_ROOT, so the user entry comes first. A null value name
        /// reads the default value. A missing key throws and adds nothing; an existing key without
        /// the value adds null.
        /// </summary>
        private static List<string> GetClassesRootKeyValues(string classesRootSubkey, string value, string sidClass)
        {
            var result = new List<string>();
            string val;
            //HKEY_CLASSES_ROOT
            //HKEY_CURRENT_USER\Software\Classes

            try
            {
                val =
                (string)
                    Registry.Users.OpenSubKey(sidClass+@"\" + classesRootSubkey)
                        .GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                result.Add(val);
            }
            catch { }

            try
            {
                val =
                (string)
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + classesRootSubkey)
                        .GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                result.Add(val);
            }
            catch { }

            return result;
        }
        

        /// <summary>
        /// Reads the same two layers, user first, and concatenates them, so a name present in both
        /// appears twice. A missing key contributes nothing.
        /// </summary>
        private static List<string> GetClassesRootKeyValueNames(string classesRootSubkey, string sidClass)
        {
            var result = new List<string>();

            //HKEY_CLASSES_ROOT
            //HKEY_CURRENT_USER\Software\Classes
            try
            {
                Registry.Users.OpenSubKey(sidClass+@"\" + classesRootSubkey).GetValueNames().ToList()
                    .ForEach(name => result.Add(name));
            }
            catch { }
            try
            {
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + classesRootSubkey).GetValueNames().ToList()
                    .ForEach(name => result.Add(name));
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Subkey names from both layers, user first; null keys are checked here instead of relying
        /// on the catch.
        /// </summary>
        private static List<string> GetClassesRootKeySubKeyNames(string classesRootSubkey, string sidClass)
        {
            var result = new List<string>();

            //HKEY_CLASSES_ROOT
            //HKEY_CURRENT_USER\Software\Classes
            try
            {
                var userKey = Registry.Users.OpenSubKey(sidClass+@"\" + classesRootSubkey);
                if (null != userKey)
                {
                    userKey.GetSubKeyNames().ToList().ForEach(name => result.Add(name));
                }
            }
            catch { }
            try
            {
                var lmKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + classesRootSubkey);
                if (null != lmKey)
                {
                    lmKey.GetSubKeyNames().ToList().ForEach(name => result.Add(name));
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Adds every candidate from ParseCommandLine that exists. A System32 path is checked with
        /// redirection off, so a 32-bit process on 64-bit Windows tests the real System32. Its
        /// SysWOW64 twin is also tried: C:\Windows\System32\x.exe also tests
        /// C:\Windows\SysWOW64\x.exe.
        /// </summary>
        private static void AddAssociatedApp(string cmdLine, HashSet<string> result)
        {
            var system32Dir = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "System32");
            var sysWow64Dir = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "SysWOW64");
            foreach (var cL in ParseCommandLine(cmdLine))
            {
                if (cL.StartsWith(system32Dir, StringComparison.InvariantCultureIgnoreCase))
                {
                    using (new PathAwareWow64RedirectionHelper(cL))
                    {
                        if (System.IO.File.Exists(cL))
                            result.Add(cL);
                    }
                    // This check runs after the using block, with redirection restored.
                    var wow64Path = sysWow64Dir + cL.Substring(system32Dir.Length);
                    if (System.IO.File.Exists(wow64Path))
                        result.Add(wow64Path);
                }
                else if (System.IO.File.Exists(cL))
                    result.Add(cL);
            }

        }
    }
}
