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
            return IsOS(OS_ANYSERVER);
        }

    }
}
