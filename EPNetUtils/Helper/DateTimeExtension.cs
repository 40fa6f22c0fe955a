using System;

namespace EPNetUtils.Helper
{
    public static class DateTimeExtension
    {
        public static long ToUnixTimeInMilliseconds(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();
        }
    }
}
