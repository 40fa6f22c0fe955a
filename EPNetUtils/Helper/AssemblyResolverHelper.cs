using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Lets the process load assemblies from other products' install folders.
    /// </summary>
    public static class AssemblyResolverHelper
    {
        private static readonly List<string> _directories = new List<string>();

        public static void AddDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }
            lock (_directories)
            {
                if (_directories.Count == 0)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                }
                if (!_directories.Contains(directory))
                {
                    _directories.Add(directory);
                }
            }
        }

        /// <summary>
        /// Adds the folder named by a registry value; keyPath is a full key (HKEY_...) or a key
        /// under HKEY_LOCAL_MACHINE\SOFTWARE. Nothing is added when the value is missing.
        /// </summary>
        public static void AddDirectoryFromSoftwareRegistry(string keyPath, string valueName)
        {
            string key = keyPath.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) ? keyPath : @"HKEY_LOCAL_MACHINE\SOFTWARE\" + keyPath;
            string directory = Registry.GetValue(key, valueName, null) as string;
            if (!string.IsNullOrEmpty(directory))
            {
                AddDirectory(directory);
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            lock (_directories)
            {
                foreach (string directory in _directories)
                {
                    string path = Path.Combine(directory, fileName);
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFrom(path);
                    }
                }
            }
            return null;
        }
    }
}
