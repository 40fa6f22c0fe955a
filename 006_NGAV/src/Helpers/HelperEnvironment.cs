/*
 * Reports whether the machine runs a Windows Server edition by calling a shlwapi.dll export that
 * is imported by ordinal, after ruling out non-NT platforms.
 */
using System.Runtime.InteropServices;
using NGAV.Const;

namespace NGAV.Helpers
{
    public class HelperEnvironment
    {
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        public static bool IsWindowsServer()
        {
            // shlwapi.dll is Windows's own: elsewhere there is no Windows Server.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
            {
                return false;
            }
            return IsOS(Constants.OsAnyServer);
        }

    }
}
