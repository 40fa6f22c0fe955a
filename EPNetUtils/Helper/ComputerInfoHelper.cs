using System;

namespace EPNetUtils.Helper
{
    public static class ComputerInfoHelper
    {
        public static OperatingSystem GetOSVersion()
        {
            return Environment.OSVersion;
        }

        public static string ToString(OperatingSystem os)
        {
            return os.VersionString;
        }
    }
}
