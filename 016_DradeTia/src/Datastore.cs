using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security;

namespace DradeTia
{
    /// <summary>
    /// Settings store over the SQLite database named by DatastoreManager. Every value is kept as
    /// text in a name/value table, and each call opens its own connection while holding the
    /// manager's lock.
    /// </summary>
    public abstract class Datastore : Store
    {
        /// <summary>
        /// SQL per table name. Only tables registered through InitializeSettingsTable are usable.
        /// Any other name throws KeyNotFoundException, which GetStringValue and SetStringValue
        /// catch and log.
        /// </summary>
        private Dictionary<string, string> SettingsSelect = new Dictionary<string, string>();
        private Dictionary<string, string> SettingsUpdate = new Dictionary<string, string>();
        public Datastore(String settings)
        {
            InitializeSettingsTable(settings, "settingName", "settingValue");
        }

        #region Getters
        /// <summary>
        /// Extract a boolean value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override bool? Get(string table, string key, bool? defaultValue)
        {
            // A missing row, a database error and unparsable text all give defaultValue.
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract an integer value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override int? Get(string table, string key, int? defaultValue)
        {
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract a long value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override long? Get(String table, String key, long? defaultValue)
        {
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract a double value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override double? Get(String table, String key, double? defaultValue)
        {
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract a string value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override String Get(String table, String key, String defaultValue)
        {
            // Only null falls back to defaultValue; any other stored text is returned unchanged.
            String value = GetStringValue(table, key);
            return value == null ? defaultValue : value;
        }

        /// <summary>
        /// Datastore does not support store of binaries at this time.
        /// </summary>
        /// <param name="assemblyName">Unused</param>
        /// <param name="resourceName">Unused</param>
        /// <param name="defaultValue">Unused</param>
        /// <returns></returns>
        protected override byte[] Get(String assemblyName, String resourceName, byte[] defaultValue)
        {
            // Byte arrays are not supported by this store; both Get and Set throw.
            throw new NotImplementedException("This is a read only store.");
        }

        /// <summary>
        /// Extract a datetime value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override DateTime? Get(String table, String key, DateTime? defaultValue)
        {
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract a version value from a string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns></returns>
        protected override Version Get(String table, String key, Version defaultValue)
        {
            return Deserialize(GetStringValue(table, key), defaultValue);
        }

        /// <summary>
        /// Extract a type from a JSON serialized string
        /// </summary>
        /// <param name="table">Table name in which to retrieve the value from DB</param>
        /// <param name="key">Setting name to retrieve essentially the key</param>
        /// <param name="defaultValue">Default value to return if the key is not found and we fail to get it from the setting storage</param>
        /// <returns>Null or default value if setting not found otherwise the proper value</returns>
        protected override T Get<T>(String table, String key, T defaultValue)
        {
            String strValue = GetStringValue(table, key);
            Logger.Debug("Datastore get {0} retreived value: {1}.", key, strValue);
            if (strValue == null)
            {
                return defaultValue;
            }
            try
            {
                // For a reference type T, stored JSON null deserializes to null, not to
                // defaultValue.
                return JsonConvert.DeserializeObject<T>(strValue);
            }
            catch (Exception e)
            {
                Logger.Warning("JsonConvert.DeserializeObject: Unable deserialize value {0} for key {1}, reverting to default value {2} because {3}.", strValue, key, defaultValue, e?.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// Runs a caller-supplied scalar query. Unlike GetStringValue, exceptions reach the caller,
        /// including InvalidCastException when the first column is not text or is NULL. The lock is
        /// still released.
        /// </summary>
        protected string GetCustomString(string dbQuery, SQLiteParameter [] parameters)
        {
            string retVal = null;
            try
            {
                DatastoreManager.Instance.Lock();
                SecureString password = DatastoreManager.Instance.Password;
                // ConnectionString is a format string whose {0} receives the plain-text password,
                // or an empty string when none is set.
                using (SQLiteConnection conn = new SQLiteConnection(String.Format(DatastoreManager.Instance.ConnectionString, password != null ? KeyManager.ConvertToUnsecureString(password) : "")))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(dbQuery, conn))
                    {
                        cmd.Parameters.AddRange(parameters);
                        retVal = (String)cmd.ExecuteScalar();
                    }
                }
            }
            finally
            {
                DatastoreManager.Instance.Unlock();
            }
            return retVal;
        }

        /// <summary>
        /// Returns the affected row count. Exceptions reach the caller after the lock is released.
        /// </summary>
        protected int UpdateCustom(string dbQuery, SQLiteParameter[] parameters)
        {
            try
            {
                DatastoreManager.Instance.Lock();
                SecureString password = DatastoreManager.Instance.Password;
                using (SQLiteConnection conn = new SQLiteConnection(String.Format(DatastoreManager.Instance.ConnectionString, password != null ? KeyManager.ConvertToUnsecureString(password) : "")))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(dbQuery, conn))
                    {
                        cmd.Parameters.AddRange(parameters);
                        // Returning inside the using blocks still disposes the connection, and the
                        // finally still unlocks.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                DatastoreManager.Instance.Unlock();
            }
        }

        /// <summary>
        /// convert gets a live reader and must read everything it needs before returning, because
        /// the connection closes right after. Any error returns null, not an empty list.
        /// </summary>
        protected List<T> GetSelection<T>(string dbQuery, Func<SQLiteDataReader, List<T>> convert)
        {
            try
            {
                DatastoreManager.Instance.Lock();
                SecureString password = DatastoreManager.Instance.Password;
                using (SQLiteConnection conn = new SQLiteConnection(String.Format(DatastoreManager.Instance.ConnectionString, password != null ? KeyManager.ConvertToUnsecureString(password) : "")))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(dbQuery, conn))
                    {
                        return convert(cmd.ExecuteReader());
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to get false positive list", e);
            }
            finally
            {
                DatastoreManager.Instance.Unlock();
            }
            return null;
        }
        #endregion
        #region Setters
        /// <summary>
        /// Store a boolean value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(string table, string key, bool? value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store an integer value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(string table, string key, int? value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store a long value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(String table, String key, long? value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store a double value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(String table, String key, double? value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store a string value
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(String table, String key, String value)
        {
            SetStringValue(table, key, value);
        }

        /// <summary>
        /// Datastore does not support store of binaries at this time.
        /// </summary>
        /// <param name="assemblyName">Unused</param>
        /// <param name="resourceName">Unused</param>
        /// <param name="value">Unused</param>
        protected override void Set(String assemblyName, String resourceName, byte[] value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        /// <summary>
        /// Store a datetime value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(String table, String key, DateTime? value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store a version value as a string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set(String table, String key, Version value)
        {
            SetStringValue(table, key, Serialize(value));
        }

        /// <summary>
        /// Store a type as a JSON serialized string
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        protected override void Set<T>(String table, String key, T value)
        {
            // Formatting.None keeps the JSON on one line.
            String strValue = JsonConvert.SerializeObject(value, Formatting.None);
            Logger.Debug("Datastore set {0} to value: {1}.", key, strValue);
            SetStringValue(table, key, strValue);
        }

        /// <summary>
        /// Retrieve the value of a setting in the database referenced by the key as "settingName"
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns>Null on failure or the setting found otherwise the proper value</returns>
        private String GetStringValue(String table, String key)
        {
            try
            {
                DatastoreManager.Instance.Lock();
                SecureString password = DatastoreManager.Instance.Password;
                using (SQLiteConnection conn = new SQLiteConnection(String.Format(DatastoreManager.Instance.ConnectionString, password != null ? KeyManager.ConvertToUnsecureString(password) : "")))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(SettingsSelect[table], conn))
                    {
                        cmd.Parameters.AddWithValue("SettingName", key);
                        var result = cmd.ExecuteScalar();
                        // DBNull means the row exists but its value is NULL. That case and a
                        // missing row both return null, so the caller falls back to its default.
                        if (result != null && !DBNull.Value.Equals(result))
                        {
                            // The cast throws InvalidCastException if the stored value is not
                            // text. It is caught below, logged, and null is returned.
                            return (String)result;
                        }
                        Logger.Info("GetSetting returned null for: {0}.{1}", table, key);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Caught exception trying to get setting: {0}.{1}", table, key), e);
            }
            finally
            {
                DatastoreManager.Instance.Unlock();
            }
            // Every failure ends here. Callers cannot tell a missing key from a database error.
            return null;
        }

        /// <summary>
        /// Update a setting in the database referenced by the key as "settingName" assigning it the value as "settingValue"
        /// </summary>
        /// <param name="table">Table name in which to store the value</param>
        /// <param name="key">Setting name to update essentially the key</param>
        /// <param name="value">The value to set the setting to</param>
        private bool SetStringValue(String table, String key, Object value)
        {
            // False on failure. Exceptions are logged rather than thrown, so a failed write shows
            // only in the log and in this result.
            bool bRetVal = false;
            try
            {
                DatastoreManager.Instance.Lock();
                SecureString password = DatastoreManager.Instance.Password;
                using (SQLiteConnection conn = new SQLiteConnection(String.Format(DatastoreManager.Instance.ConnectionString, password != null ? KeyManager.ConvertToUnsecureString(password) : "")))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(SettingsUpdate[table], conn))
                    {
                        cmd.Parameters.AddWithValue("SettingName", key);
                        cmd.Parameters.AddWithValue("SettingValue", value);
                        int rows = cmd.ExecuteNonQuery();
                        if (rows > 0)
                        {
                            Logger.Info("Updated {0} rows for setting {1}.{2} to value: {3}", rows, table, key, value);
                            bRetVal = true;
                        }
                        else
                        {
                            Logger.Error("Failed to update setting: {0}.{1} to value: {2}", table, key, value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Exception caught trying to set setting: {0}.{1} to value: {2}", table, key, value), e);
            }
            finally
            {
                DatastoreManager.Instance.Unlock();
            }
            return bRetVal;
        }

        /// <summary>
        /// Set the table structure to be usable for setting and getting config.
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Column name of the key</param>
        /// <param name="value">Column name of the value</param>
        private void InitializeSettingsTable(String table, String key, String value)
        {
            // Table and column names are formatted into the SQL text; only the setting name and
            // value are bound. For example, table "settings" gives: SELECT settingValue from
            // settings where settingName = @SettingName;
            String sqlQuery = String.Format("SELECT {2} from {0} where {1} = @SettingName;", table, key, value);
            // Registering the same table again replaces its queries instead of throwing.
            if (SettingsSelect.ContainsKey(table))
            {
                SettingsSelect[table] = sqlQuery;
            }
            else
            {
                SettingsSelect.Add(table, sqlQuery);
            }
            // INSERT OR REPLACE overwrites an existing row only if the key column has a unique
            // constraint. Without one, every Set adds a row, and the select's ExecuteScalar
            // returns whichever row comes first.
            sqlQuery = String.Format("INSERT OR REPLACE INTO {0} ({1}, {2}) values (@SettingName , @SettingValue);", table, key, value);
            if (SettingsUpdate.ContainsKey(table))
            {
                SettingsUpdate[table] = sqlQuery;
            }
            else
            {
                SettingsUpdate.Add(table, sqlQuery);
            }
        }
        #endregion
    }
}
