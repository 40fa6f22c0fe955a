/*
 * Reads and writes string values under the data collection registry path through RegistryHelper,
 * covering a per-install user GUID and a debug switch.
 */
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;

namespace DataCollection.Helper
{
    public class RegistrysHelper
    {
        private static Type _source = typeof(RegistrysHelper);

        public static string ReadSoftwareRegistryKeyValue(string keyPath, string valueName)
        {
            return (String)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), keyPath, valueName);
        }

        public static void SetUserGuid()
        {
            // A GUID is written only when none exists, so the same identifier persists across
            // runs; an existing value is left untouched.
            if ((String)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Const.Constants.DataCollectionRegistryPath, Const.Constants.UserGuidRegValue) == null)
            { 
                RegistryHelper.SetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Const.Constants.DataCollectionRegistryPath, Const.Constants.UserGuidRegValue, Guid.NewGuid().ToString());
            }
        }

        public static bool IsDebugMdoe()
        {
            String debugValue = (String)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Const.Constants.DataCollectionRegistryPath, Const.Constants.DebugMode);
            // Only the exact string 1 turns debug mode on. A missing value, 0, or any other text
            // such as true gives false.
            if (debugValue == null || debugValue == "0")
            {
                return false;
            }
            else if (debugValue == "1")
            {
                return true;
            }
            return false;

        }

    }
}
