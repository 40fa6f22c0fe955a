/*
 * Reads one registry value by key path and value name through EPNetUtils.Helper.RegistryHelper and
 * casts it to string, so a non-string value throws.
 */
using Microsoft.Win32;
using System;

namespace NGAV.Helpers
{
    public class HelperRegistry
    {
        private static Type _source = typeof(HelperRegistry);

        public static string ReadSoftwareRegistryKeyValue(string keyPath, string valueName)
        {
            return (string)EPNetUtils.Helper.RegistryHelper.GetValueByPath(EPNetUtils.Helper.RegistryHelper.OpenKey_Software_x86(false), keyPath, valueName);
        }

    }
}
