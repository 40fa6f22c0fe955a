using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    public static class RegistryHelper
    {
        /// <summary>
        /// HKEY_LOCAL_MACHINE\SOFTWARE in the 32-bit view; null when it can't be opened.
        /// </summary>
        public static RegistryKey OpenKey_Software_x86(bool writable)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                return hklm.OpenSubKey("SOFTWARE", writable);
            }
        }

        /// <summary>
        /// The value under root\subKey; null when the root, the key or the value is missing.
        /// </summary>
        public static object GetValueByPath(RegistryKey root, string subKey, string valueName)
        {
            if (root == null)
            {
                return null;
            }
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        /// <summary>
        /// Writes the value under root\subKey, creating the keys on the way. root is a key under
        /// HKEY_LOCAL_MACHINE (32-bit view) and may be read-only; null stands for SOFTWARE, which a
        /// fresh registry lacks.
        /// </summary>
        public static void SetValueByPath(RegistryKey root, string subKey, string valueName, object value)
        {
            string rootPath = root == null ? "SOFTWARE" : root.Name.Substring(root.Name.IndexOf('\\') + 1);
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = hklm.CreateSubKey(rootPath + "\\" + subKey))
            {
                key.SetValue(valueName, value);
            }
        }
    }
}
