/*
 * Formats milliseconds as zero-padded days to milliseconds, e.g. 90061001 becomes
 * 01d:01h:01m:01s:001ms.
 */
using System;

namespace WeldeVel.StaticAnalysis.Helper.Extenstions
{
    internal static class LongExtension
    {
        public static string GetReadbleTimeFromMS(this long ms)
        {
            TimeSpan time = TimeSpan.FromMilliseconds((double)ms);
            return string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s:{4:D3}ms", time.Days, time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
        }
    }
}
