using System;
using System.Globalization;

namespace DradeTia
{
public abstract class Store
    {
        public delegate void StoreRefreshEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Static, so one TriggerRefresh reaches every caching store created so far. Subscribing
        /// also keeps each such store reachable through this event.
        /// </summary>
        protected static event StoreRefreshEventHandler OnStoreRefresh;

        /// <summary>
        /// en-US fixes the number and date format regardless of the machine culture. For example,
        /// 1.5 is stored as "1.5" even where the local culture writes "1,5".
        /// </summary>
        protected readonly CultureInfo LOCALE_FORMAT = CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// Sortable pattern yyyy-MM-ddTHH:mm:ss. Fractions of a second and DateTimeKind are not
        /// kept.
        /// </summary>
        protected const String DATETIME_STORE_FORMAT = "s";
        protected const String NullString = null;
        protected const Version NullVersion = null;
        protected readonly DateTime? NullDate;
        protected readonly int? NullInt;
        protected readonly long? NullLong;
        protected readonly double? NullDouble;
        protected readonly bool? NullBool;
        protected const byte[] NullBytes = null;

        protected abstract bool? Get(string keyPath, string keyName, bool? defaultValue);
        protected abstract int? Get(String keyPath, String keyName, int? defaultValue);
        protected abstract long? Get(string keyPath, string keyName, long? defaultValue);
        protected abstract double? Get(string keyPath, String keyName, double? defaultValue);
        protected abstract String Get(string keyPath, String keyName, String defaultValue);
        protected abstract byte[] Get(string keyPath, string keyName, byte[] defaultValue);
        protected abstract DateTime? Get(string keyPath, string keyName, DateTime? defaultValue);
        protected abstract Version Get(string keyPath, string keyName, Version defaultValue);
        protected abstract T Get<T>(string keyPath, string keyName, T defaultValue);

        protected abstract void Set(string keyPath, string keyName, bool? value);
        protected abstract void Set(string keyPath, string keyName, int? value);
        protected abstract void Set(string keyPath, string keyName, long? value);
        protected abstract void Set(string keyPath, String keyName, double? value);
        protected abstract void Set(string keyPath, string keyName, String value);
        protected abstract void Set(string keyPath, string keyName, byte[] value);
        protected abstract void Set(string keyPath, string keyName, DateTime? value);
        protected abstract void Set(string keyPath, string keyName, Version value);
        protected abstract void Set<T>(string keyPath, string keyName, T value);

        protected abstract void ResetCache(Object sender, EventArgs e);

        protected abstract bool DoesCache();

        public Store()
        {
            // DoesCache is called from the base constructor, so a derived override runs before the
            // derived constructor body. It must not depend on derived fields.
            if (DoesCache())
            {
                OnStoreRefresh += ResetCache;
            }
        }

        public static void TriggerRefresh(Object sender)
        {
            if (OnStoreRefresh != null)
            {
                // Handlers run synchronously on the caller's thread.
                OnStoreRefresh.Invoke(sender, new EventArgs());
            }
        }

        /// <summary>
        /// Serialize a given value as a datetime into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(DateTime? value)
        {
            return value?.ToString(DATETIME_STORE_FORMAT, LOCALE_FORMAT);
        }

        /// <summary>
        /// Deserialize a datetime value from any datatype
        /// </summary>
        /// <param name="value">Value to extract datetime from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected DateTime? Deserialize(object value, DateTime? defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            DateTime dt;
            // The exact stored format is tried first. Any other string falls back to
            // Convert.ToDateTime with en-US rules, so month comes before day.
            if (value.GetType() == typeof(String) && DateTime.TryParseExact((String)value, DATETIME_STORE_FORMAT, LOCALE_FORMAT, DateTimeStyles.None, out dt))
            {
                return dt;
            }
            try
            {
                return Convert.ToDateTime(value, LOCALE_FORMAT);
            }
            catch (FormatException fe)
            {
                Logger.Warning("DeserializeDateTime had an error: {0}", fe.Message);
            }
            catch (InvalidCastException e)
            {
                Logger.Warning("DeserializeDateTime could not cast object: {0}", e.Message);
            }
            return defaultValue;
        }


        /// <summary>
        /// Serialize a given value as an version into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(Version value)
        {
            if (value == NullVersion)
            {
                return NullString;
            }
            // Unset Version components are -1, and ToString(fieldCount) throws if asked for more
            // components than are set. For example, new Version(1, 2) has Build -1, so the count
            // is 2 and the result is "1.2".
            int fieldCount = 4;
            if (value.Minor == -1)
            {
                fieldCount = 1;
            }
            else if (value.Build == -1)
            {
                fieldCount = 2;
            }
            else if (value.Revision == -1)
            {
                fieldCount = 3;
            }
            return (value?.ToString(fieldCount));
        }

        /// <summary>
        /// Deserialize a version value from any datatype
        /// </summary>
        /// <param name="value">Value to extract version from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected Version Deserialize(object value, Version defaultValue)
        {
            // Only strings are parsed; any other type returns defaultValue. Parse errors are not
            // caught here: a non-numeric token throws FormatException to the caller.
            if (value == null || typeof(string) != value?.GetType())
            {
                return defaultValue;
            }
            String[] tokens = ((String)value).Split('.');
            switch (tokens.Length)
            {
                case 1:
                    return new Version(tokens[0]);
                case 2:
                    return new Version(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]));
                case 3:
                    return new Version(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]), Convert.ToInt32(tokens[2]));
                // Tokens after the fourth are ignored, so "1.2.3.4.5" reads as 1.2.3.4.
                default:
                    return new Version(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]), Convert.ToInt32(tokens[2]), Convert.ToInt32(tokens[3]));
            }
        }

        /// <summary>
        /// Serialize a given value as a double into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(double? value)
        {
            // G17 prints enough digits to round-trip any double. For example, 0.1 is stored as
            // "0.10000000000000001".
            return value?.ToString("G17", LOCALE_FORMAT);
        }

        /// <summary>
        /// Deserialize a double value from any datatype
        /// </summary>
        /// <param name="value">Value to extract double from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected double? Deserialize(object value, double? defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                if (value.GetType() == typeof(String))
                {
                    return Double.Parse((String)value, LOCALE_FORMAT);
                }
                return Convert.ToDouble(value, LOCALE_FORMAT);
            }
            catch (FormatException fe)
            {
                Logger.Warning("DeserializeDouble had an error: {0}", fe.Message);
            }
            catch (InvalidCastException e)
            {
                Logger.Warning("DeserializeDouble could not cast object: {0}", e.Message);
            }
            catch (Exception e)
            {
                // Any other failure, such as overflow, also falls back to defaultValue.
                Logger.Warning("DeserializeDouble had an error: {0}", e.Message);
            }
            return defaultValue;
        }

        /// <summary>
        /// Serialize a given value as an integer into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(int? value)
        {
            return Convert.ToString(value, LOCALE_FORMAT);
        }

        /// <summary>
        /// Deserialize an integer value from any datatype
        /// </summary>
        /// <param name="value">Value to extract integer from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected int? Deserialize(object value, int? defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                // Only format and cast errors fall back to defaultValue. An out-of-range value
                // such as "3000000000" raises OverflowException to the caller.
                return Convert.ToInt32(value, LOCALE_FORMAT);
            }
            catch (FormatException fe)
            {
                Logger.Warning("DeserializeInt had an error: {0}", fe.Message);
            }
            catch (InvalidCastException e)
            {
                Logger.Warning("DeserializeInt could not cast object: {0}", e.Message);
            }
            return defaultValue;
        }

        /// <summary>
        /// Serialize a given value as a long into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(long? value)
        {
            return Convert.ToString(value, LOCALE_FORMAT);
        }

        /// <summary>
        /// Deserialize a long value from any datatype
        /// </summary>
        /// <param name="value">Value to extract long from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected long? Deserialize(object value, long? defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToInt64(value, LOCALE_FORMAT);
            }
            catch (FormatException fe)
            {
                Logger.Warning("DeserializeLong had an error: {0}", fe.Message);
            }
            catch (InvalidCastException e)
            {
                Logger.Warning("DeserializeLong could not cast object: {0}", e.Message);
            }
            return defaultValue;
        }

        /// <summary>
        /// Serialize a given value as a bool into a string
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>String value of input param</returns>
        protected String Serialize(bool? value)
        {
            // Writes "True" or "False", which Deserialize reads back.
            return Convert.ToString(value, LOCALE_FORMAT);
        }

        /// <summary>
        /// Deserialize an boolean value from any datatype
        /// </summary>
        /// <param name="value">Value to extract bool from</param>
        /// <param name="defaultValue">Default value to return should the conversion fail</param>
        /// <returns>value extracted from value or defaultValue if it failed</returns>
        protected bool? Deserialize(object value, bool? defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                // Strings are accepted only as true or false, in any case and with surrounding
                // whitespace. "1" or "yes" give defaultValue.
                return Convert.ToBoolean(value);
            }
            catch (FormatException fe)
            {
                Logger.Warning("DeserializeBool had an error: {0}", fe.Message);
            }
            catch (InvalidCastException e)
            {
                Logger.Warning("DeserializeBool could not cast object: {0}", e.Message);
            }
            return defaultValue;
        }
    }
}
