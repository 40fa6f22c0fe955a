using System.Runtime.InteropServices;

namespace NGAV.Helpers
{
    public class HelperEnvironment
    {
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        public static bool IsWindowsServer()
        {
            const int OS_ANYSERVER = 29;
            // shlwapi.dll is Windows's own: elsewhere there is no Windows Server.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
            {
                return false;
            }
            return IsOS(OS_ANYSERVER);
        }

    }
}
