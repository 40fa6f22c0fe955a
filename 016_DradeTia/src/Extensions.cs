using System;

namespace DradeTia
{
    public static class Extensions
    {
        public static string ToSafeString(this object obj)
        {
            return (obj ?? string.Empty).ToString();
        }

        public static bool NewerThan(this Version version, Version other)
        {
            if (version.Major > other.Major)
            {
                return true;
            }
            if (version.Major < other.Major)
            {
                return false;
            }

            if (version.Minor > other.Minor)
            {
                return true;
            }
            if (version.Minor < other.Minor)
            {
                return false;
            }

            if (version.Build > other.Build)
            {
                return true;
            }

            return false;
        }

        public static bool Equivalent(this Version version, Version other)
        {
            return (version.Major == other.Major && version.Minor == other.Minor && version.Build == other.Build);
        }

        // The Zaar server stores timestamp values on one table as "seconds since epoch".
        // Epoch is defined as "00:00:00 UTC, 1/1/1970".
        private static readonly DateTime utcEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Turns a "Universal Coordinated Time" (UTC) DateTime into seconds since epoch, which is how we store values in one of the Zaar server tables.
        /// </summary>
        public static long ToUnixTime(this DateTime dt)
        {
            // Unspecified kind is treated as local by ToUniversalTime; fractions are truncated,
            // e.g. 1.9 s after epoch gives 1.
            return (long)((dt.ToUniversalTime() - utcEpoch).TotalSeconds);
        }

        /// <summary>
        /// Takes the Zaar server's storage for a timestamp (integer representing seconds since epoch) and returns a C# object with features that are more helpful.
        /// </summary>
        public static DateTime? ToUtcDateTime(this long? totalSecondsSinceEpoch)
        {
            if (totalSecondsSinceEpoch.HasValue == false)
            {
                return null;
            }

            // Returns a UTC DateTime; 86400 gives 2 January 1970 00:00 UTC.
            return utcEpoch.AddSeconds(totalSecondsSinceEpoch.Value);
        }
    }
}
