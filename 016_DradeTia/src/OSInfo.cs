/*
 * Reports the Windows version, OS bitness and current culture name, reading them fresh on every
 * property access, and serialises them to JSON with Json.NET.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DradeTia
{
    public class OSInfo
    {
        private const string OSKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string PRODUCT = "ProductName";
        private const string BUILD = "CurrentBuildNumber";
        private const string SP = "CSDVersion";

        [DataMember]
        public string version
        {
            get 
            {
                // A registry value that is missing is replaced by its default, so missing
                // ProductName and CurrentBuildNumber give "none build none ", and an absent
                // CSDVersion leaves a trailing space.
                return string.Format
                (
                    "{0} build {1} {2}",
                    Registry.GetValue(OSKEY, PRODUCT, "none"),
                    Registry.GetValue(OSKEY, BUILD, "none"),
                    Registry.GetValue(OSKEY, SP, "")
                );
            }
        }

        [DataMember]
        public string bitness
        {
            get 
            {
                return Environment.Is64BitOperatingSystem ? "64" : "32";
            }
        }
        [DataMember]
        public string language
        {
            get 
            {
                return CultureInfo.CurrentCulture?.Name;
            }
        }

        public string Serialize()
        {
            // Json.NET serialises the public properties, so the JSON has version, bitness and
            // language keys.
            return JsonConvert.SerializeObject(this);
        }
    }
}
