using System;

namespace BackupAndRestoration.Helpers
{
    /// <summary>
    /// Times as Unix epoch milliseconds.
    /// </summary>
    public static class EpochConverter
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ConvertDateTimeToLong(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        public static DateTime ConvertLongToDateTime(long time)
        {
            return Epoch.AddMilliseconds(time);
        }
    }
}
