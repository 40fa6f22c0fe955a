using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.IO;
using System.Text;
using System.Security;

namespace DradeTia
{
    /**
     * DB manager to abstract sqlite access and initial setup
     */
    public class DatastoreManager
    {
        KeyManager _KeyManager = null;

        /**
         * Singleton object
         **/
        public static DatastoreManager Instance
        {
            get
            {
                return SingletonImpl.instance;
            }
        }

        /**
         * Set up the location, name and key manager of the DB.
         * This function only acts if DatabasePath is null otherwise it returns silently.
         */
        public void Setup(string path, string dbname, KeyManager km)
        {
            // Only the first call takes effect. Later calls, even with a different path or key
            // manager, are ignored, so the location and encryption are fixed for the life of the
            // process. Use ChangeKeyManager to switch encryption.
            if (DatabasePath != null) return;

            DatabasePath = path;
            DatabaseName = dbname;
            _KeyManager = km;
        }

        /**
         * Initialize the DB manager
         * @param scripts collection of scripts to run to ensure DB mantains ddl
         * @return true if the DB is ready for use false otherwise
         * */
        public bool Initialize(Dictionary<string, string> scripts)
        {
            // The mutex is named, so it is shared by every process that opens this database, not
            // just this one. A .NET Mutex can be re-entered by the thread that owns it, so the
            // nested WaitOne calls in the private helpers do not deadlock here.
            try
            {
                SingletonMutex.WaitOne();

                // A null key manager means the database is opened with an empty password.
                Logger.Info("Ensuring {0} DB.", (null == _KeyManager) ? "unencrypted" : "encrypted");
                return EnsureDBSetup(scripts);
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }
        }

        /**
         * Disposes of any resources held by the datastore manager. This will leave
         * the datastore manager in an unusable state.
         */
        public void Dispose()
        {
            // After this call the Password property returns null, so later connections are opened
            // as unencrypted.
            try
            {
                SingletonMutex.WaitOne();
                if (null != _KeyManager)
                    _KeyManager.Dispose();

                _KeyManager = null;
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }
        }

        /**
         * The connection string for this db
         */
        public string ConnectionString
        {
            get
            {
                // The password slot is left as a literal "{0}" for callers to fill with
                // String.Format. For example, path C:\data and name s.db give "Data
                // Source=C:\data\s.db;Version=3;Password={0};".
                return String.Format("Data Source={0};Version=3;Password={1};", DatabaseFile, "{0}");
            }
        }

        /// <summary>
        /// Returns the password used to open the database
        /// </summary>
        public SecureString Password
        {
            get
            {
                return KeyManager?.Password;
            }
        }

        /**
         * Changes the key manager, deletes the DB and recreates it
         * @param key the key for the new key manager, null for an unencrypted DB
         * @param salt the salt for the new key manager
         * @param scripts collection of scripts to run to ensure DB mantains ddl
         * @return whether the switch and recreation of DB is successfull
         */
        public bool ChangeKeyManager(string key, string salt, Dictionary<string, string> scripts)
        {
            try
            {
                SingletonMutex.WaitOne();

                // The old file is deleted before the key changes, because a file encrypted with
                // the old key could not be opened with the new one.
                DeleteDB();
                if (null != key)
                {
                    _KeyManager = new KeyManager(key, salt);
                }
                else
                {
                    _KeyManager = null;
                }

                // Any exception from here on, including UnrecoverableException, is logged and
                // reported as false rather than thrown.
                if(!EnsureDBSetup(scripts))
                {
                    Logger.Fatal("[ChangeKeyManager] Could not remake db using new oem");
                    return false;
                }
            }
            catch(Exception e)
            {
                Logger.Fatal("[ChangeKeyManager] Unable to switch oems in db", e);
                return false;
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }

            return true;
        }

        /// <summary>
        /// Acquires an exclusive lock on the DB. Must call unlock to release.
        /// </summary>
        public void Lock()
        {
            // Callers must pair every Lock with an Unlock on the same thread. Mutex ownership is
            // per thread, and ReleaseMutex from another thread throws.
            SingletonMutex.WaitOne();
        }

        /// <summary>
        /// Releases the lock held on the DB.
        /// </summary>
        public void Unlock()
        {
            SingletonMutex.ReleaseMutex();
        }

        /// <summary>
        /// Test if the DB can be written to.
        /// First check if the DB file permissions only make it readonly and immediately return false.
        /// Then create a dummy table, and insert a row into it. This is executed inside
        /// a mutex to check for readonly mode in the DB.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                // This check runs outside the mutex, so a file marked read-only fails fast without
                // waiting for other processes.
                if (IsDBReadOnly())
                    return false;

                try
                {
                    SingletonMutex.WaitOne();
                    SecureString password = Instance.Password;
                    // Missing encryption is passed as an empty password, which opens the file
                    // unencrypted.
                    using (SQLiteConnection connect = new SQLiteConnection(String.Format(Instance.ConnectionString, password == null ? "" : KeyManager.ConvertToUnsecureString(password))))
                    {
                        connect.Open();
                        // The primary key plus INSERT OR REPLACE keeps the test table at a single
                        // row no matter how often this runs.
                        string writeTestScript = "CREATE TABLE IF NOT EXISTS SMWriteTest(columnOne TEXT, PRIMARY KEY(columnOne));";
                        string writeInsertTestScript = "INSERT OR REPLACE INTO SMWriteTest values (@TestValue);";
                        using (SQLiteCommand command = new SQLiteCommand(writeTestScript, connect))
                        {
                            command.ExecuteNonQuery();
                        }
                        using (SQLiteCommand command = new SQLiteCommand(writeInsertTestScript, connect))
                        {
                            command.Parameters.AddWithValue("TestValue", TestValue);
                            var numRows = command.ExecuteNonQuery();

                            // A write that changes no rows is treated as a lock held by another
                            // process, so the lockers are logged.
                            if (numRows <= 0)
                            {
                                LogLockProcesses();
                            }

                            return (numRows > 0);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Info("Failed to get scripts executed", e);
                    LogLockProcesses();
                    return false;
                }
                finally
                {
                    SingletonMutex.ReleaseMutex();
                }
            }
        }

        /**
         * Deletes the database file
         */
        public bool DeleteDB()
        {
            try
            {
                SingletonMutex.WaitOne();

                Logger.Info("Deleting DB {0}", DatabaseFile);
                File.Delete(DatabaseFile);

                // wait for file deletion
                var i = 5;
                while (File.Exists(DatabaseFile) && i-- > 0)
                {
                    Thread.Sleep(1000);
                }

                if (File.Exists(DatabaseFile))
                {
                    Logger.Fatal("Deleting DB timed out, file is still present.");
                }
                else
                {
                    Logger.Fatal("Deleting DB succeeded.");
                }
            }
            catch (Exception e)
            {
                Logger.Fatal("Deleting DB failed with exception.", e);
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }

            // The result depends only on whether the file is gone. Exceptions during the delete
            // are logged, not thrown.
            return !File.Exists(DatabaseFile);
        }

        /*****  Private Properties  *********************************/
        /**
         * Mutex to ensure that the DB is single-thread only
         */
        Mutex SingletonMutex { get; set; }

        /**
         * The name of the singleton mutex
         */
        string SingletonMutexName
        {
            get
            {
                return "ZAARDB{f0e29fc5-65d9-42aa-8ce2-0a95f574fef8}";
            }
        }

        /**
         * The password to open the db
         */
        private KeyManager KeyManager
        {
            get
            {
                return this._KeyManager;
            }
        }

        /**
         * The location of the db file
         */
        string DatabaseFile
        {
            get
            {
                return Path.Combine(DatabasePath, DatabaseName);
            }
        }

        string DatabaseFileBackup
        {
            get
            {
                return Path.Combine(DatabasePath, DatabaseName + ".bak");
            }
        }

        /**
         * Current path of the db
         */
        string DatabasePath;

        /**
         * Current name of the db to use
         **/
        string DatabaseName;

        private const string TestValue = "test";

        /*****  Private Functions  **********************************/
        /**
         * Construct the database manager
         */
        DatastoreManager()
        {
            // Passing false means the constructor does not take ownership. Every method acquires
            // the mutex itself.
            SingletonMutex = new Mutex(false, SingletonMutexName);
        }

        private bool EnsureDBSetup(Dictionary<string, string> scripts)
        {
            // If the first attempt fails, the file is deleted and rebuilt from the scripts. If the
            // rebuild also fails, an UnrecoverableException is thrown.
            bool isSuccess = InitializeDB(scripts);

            // if was not successful ...
            if (!isSuccess)
            {
                Logger.Warning("Unable to initialize DB. Recreating it");

                if (!RecreateDB(scripts))
                {
                    Logger.Fatal("Unable to recreate DB.");

                    throw new UnrecoverableException("Database is unrevoverably corrupted", null);
                }

                isSuccess = true;
            }

            return isSuccess;
        }

        /**
         * Initialize the database needed for internal storage of settings
         * @param scripts collection of scripts to run to ensure DB mantains ddl
         * @return true if the initialization is sucessful false otherwise
         */
        private bool InitializeDB(Dictionary<string, string> scripts)
        {
            // This method can be called both from the locked public entry points and from
            // RecreateDB. It relies on each helper taking the mutex itself.
            bool dbExists = DoesDBExist();
            bool created = false;
            List<string> scriptsExecuted = null;

            if (!dbExists)
            {
                try
                {
                    Logger.Error("[DBManager][Initialize] DB does not exist, attempting to create it.");
                    created = CreateDB();
                    if (!created)
                    {
                        Logger.Error("[DBManager][Initialize] Failed to create DB");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    throw new DBCreationFailedException("CreateDB failed", e);
                }
                
                dbExists = DoesDBExist();
            }

            if (dbExists && !ValidateDB())
            {
                Logger.Fatal("[DBManager][Initialize] Db exists but cannot be openned.");
                return false;
            }

            // A freshly created file has no scripts table yet, so scriptsExecuted stays null and
            // every script runs.
            if (dbExists && !created)
            {
                try
                {
                    scriptsExecuted = GetScriptsExecuted();
                    if (null == scriptsExecuted)
                    {
                        Logger.Fatal("[DBManager][Initialize] Db exists but unable to retrieve scripts");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    throw new ScriptFailedException("GetScriptsExecuted", e);
                }
            }

            // Scripts run in sorted key order, so the names must sort in the intended order. For
            // example, "10_x" sorts before "2_x" unless the numbers are zero-padded, as in "02_x".
            List<string> scriptNames = new List<string>(scripts.Keys);
            scriptNames.Sort();

            foreach(string scriptName in scriptNames)
            {
                // Each script is tracked by its dictionary key, so a key that is already recorded
                // is skipped even if its SQL has changed.
                if (null == scriptsExecuted || !scriptsExecuted.Contains(scriptName))
                {
                    try
                    {
                        if (!RunScript(scripts[scriptName], scriptName))
                        {
                            Logger.Fatal("[DBManager][Initialize] Unable to run script: {0}", scripts[scriptName]);
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        throw new ScriptFailedException("An exception occurred running scripts",e);
                    }
                }
            }

            return true;
        }

        private bool RecreateDB(Dictionary<string, string> scripts)
        {
            try
            {
                DeleteDB();

                if (!InitializeDB(scripts))
                {
                    Logger.Fatal("[DBManager][RecreateDB] Unable to re-initialize");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("[RecreateDB] Failed to recreate DB", e);
                return false;
            }

            return true;
        }

        /**
         * Run a single script and register it
         * @param script the script to run
         * @param scriptName the script to regoster
         * @return true on success, false otherwise
         */
        private bool RunScript(string script, string scriptName)
        {
            // Every script, including the first one, is recorded in a table named scripts. The
            // first script must therefore create that table.
            bool returnValue = false;
            bool backupMade = false;

            try
            {
                SingletonMutex.WaitOne();

                // Backup the existing DB before running a new ddl
                File.Delete(DatabaseFileBackup);
                // The copy is taken before the script runs, so a failure in either the script or
                // its registration can roll the file back to this state.
                File.Copy(DatabaseFile, DatabaseFileBackup);
                backupMade = true;

                SecureString password = Instance.Password;
                using (SQLiteConnection connect = new SQLiteConnection(String.Format(Instance.ConnectionString, password == null ? "" : KeyManager.ConvertToUnsecureString(password))))
                {
                    connect.Open();

                    using (SQLiteCommand command = new SQLiteCommand(script, connect))
                    {
                        command.ExecuteNonQuery();
                    }

                    // The script and its registration run as separate statements. If the insert
                    // fails after the script succeeded, the restore below undoes both.
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO scripts (script) values ( @ScriptName )", connect))
                    {
                        command.Parameters.AddWithValue("ScriptName", scriptName);
                        command.ExecuteNonQuery();
                        Logger.Info("Successfully ran: {0}", scriptName);
                    }
                }

                File.Delete(DatabaseFileBackup); //Delete the existing backup file leave the current one
                returnValue = true;
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("[RunScript] Failed to run script: {0}", scriptName), e);
                try
                {
                    // Attempt to restore the backup
                    if (backupMade)
                    {
                        File.Delete(DatabaseFile);
                        File.Copy(DatabaseFileBackup, DatabaseFile);
                    }
                }
                catch (Exception restoreException)
                {
                    Logger.Error("[RunScript] Failed to restore backup", restoreException);
                }
                // The original error is rethrown even when the restore succeeds, and InitializeDB
                // wraps it as a ScriptFailedException.
                throw;
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }

            return returnValue;
        }

        /**
         * Create the database file and set its password.
         */
        private bool CreateDB()
        {
            bool returnValue = false;

            try
            {
                SingletonMutex.WaitOne();

                // CreateFile makes an empty file, which is why the connection can then be opened
                // with an empty password.
                SQLiteConnection.CreateFile(DatabaseFile);
                Logger.Info("SQLCreateFile: {0}", DatabaseFile);

                SecureString password = Instance.Password;
                using (SQLiteConnection connect = new SQLiteConnection(String.Format(Instance.ConnectionString, password == null ? "" : KeyManager.ConvertToUnsecureString(password))))
                {
                    connect.Open();
                    // The password is set on the new empty file, so that later opens must supply
                    // the key manager's password.
                    connect.ChangePassword(KeyManager.ConvertToUnsecureString(Password));
                    Logger.Info("SQLChangePassword changed DB pw");
                }

                returnValue = true;
            }
            catch (Exception e)
            {
                Logger.Error("CreateDB failed", e);
                throw;
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }

            return returnValue;
        }

        /**
         * Check whether the DB file Exists
         */
        private bool DoesDBExist()
        {
            return File.Exists(DatabaseFile);
        }

        /**
         * Checks whether the DB can be opened
         */
        private bool ValidateDB()
        {
            bool returnValue = false;
            // Only IOException is retried. Any other exception stops validation and is rethrown.
            // For example, a limit of 3 with a wait of 2 seconds allows at most 3 opens and 6
            // seconds of waiting. The wait also happens after the last failed attempt.
            for (int attempt = EnvironmentSettings.Common.DB_WaitForAccess_Limit; !returnValue && attempt > 0; attempt--)
            {
                try
                {
                    // The mutex is taken and released once per attempt, so other processes can use
                    // the database between retries.
                    SingletonMutex.WaitOne();
                    Logger.Info("ValidateDB obtained mutex.");

                    SecureString password = Instance.Password;
                    using (SQLiteConnection connect = new SQLiteConnection(String.Format(Instance.ConnectionString, password == null ? "" : KeyManager.ConvertToUnsecureString(password))))
                    {
                        connect.Open();
                        Logger.Info("DB can be openned.");

                        returnValue = true;
                    }
                }
                catch (IOException e)
                {
                    Logger.Warning("ValidateDB io exception: {0}", e.Message);
                    Logger.Warning("ValidateDB io inner exception: {0}", e.InnerException?.Message);
                }
                catch (Exception e)
                {
                    Logger.Error("ValidateDB unexpected exception", e);
                    throw;
                }
                finally
                {
                    SingletonMutex.ReleaseMutex();
                    Logger.Info("ValidateDB released mutex.");
                }

                if (!returnValue)
                {
                    Logger.Info("ValidateDB waiting {0} seconds for access.", EnvironmentSettings.Common.DB_WaitForAccess_WaitSeconds);
                    Thread.Sleep(EnvironmentSettings.Common.DB_WaitForAccess_WaitSeconds * 1000);
                }
            }

            return returnValue;
        }

        /**
         * Retreives a list of scripts executed to see if a new script needs to be run
         * @return a list of scripts
         */
        private List<string> GetScriptsExecuted()
        {
            List<string> returnValue = null;

            try
            {
                SingletonMutex.WaitOne();

                string sql = "SELECT script from scripts";

                SecureString password = Instance.Password;
                using (SQLiteConnection connect = new SQLiteConnection(String.Format(Instance.ConnectionString, password == null ? "" : KeyManager.ConvertToUnsecureString(password))))
                {
                    connect.Open();

                    using (SQLiteCommand command = new SQLiteCommand(sql, connect))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // The list is created only after the query succeeds, so an empty table
                            // gives an empty list and never null.
                            returnValue = new List<string>();

                            while (reader.Read())
                            {
                                string scriptName = (string)reader["script"];
                                returnValue.Add(scriptName);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Info("Failed to get scripts executed");
                throw;
            }
            finally
            {
                SingletonMutex.ReleaseMutex();
            }

            return returnValue;
        }

        /**
         * Log a list of processes that are locking the file
         */
        private void LogLockProcesses()
        {
            try
            {
                string newLine = Environment.NewLine;
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}List of processes blocking {1}", newLine, DatabaseFile);
                // A null result or an empty list from OSUtils is logged the same way, as no
                // locking process.
                List<System.Diagnostics.Process> locks = OSUtils.FileLockingProcessList(DatabaseFile);

                if (locks == null || locks.Count == 0)
                {
                    sb.AppendFormat("{0}No processes are locking the DB", newLine);
                }
                else
                {
                    foreach (Process process in locks)
                    {
                        sb.AppendFormat("{0} ProcID:{1} ProcName:{2}", newLine, process.Id, process.ProcessName);
                    }
                }

                Logger.Info(sb.ToString());
            }
            catch(Exception e)
            {
                Logger.Warning("Unable to get list of locking processes", e);
            }
        }

        /**
         * IsDBReadOnly returns true if the db file has been set to readonly.
         * If there is a security exception with either permissions to the DB file or the DB directory, then
         * IsDBReadOnly returns true as we can't do anything with the directory.
         * Otherwise we end up with situations where the permissions cannot be changed, because the database
         * will consider itself writable.
         */
        private bool IsDBReadOnly()
        {
            try
            {
                FileInfo info = new FileInfo(DatabaseFile);
                // A missing file reports IsReadOnly as false, so a database that does not exist
                // yet still counts as writable here.
                if (info != null && info.IsReadOnly)
                {
                    Logger.Info("Access to file {0} denied because it is readonly.", DatabaseFile);
                    return true;
                }
                else //Need to give creating a writetest a shot
                {
                    return false;
                }
            }
            catch (SecurityException)
            {
                Logger.Info("Permission to access to DB {0} denied.", DatabaseFile);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Info("Access to DB {0} unauthorized.", DatabaseFile);
                return true;
            }
        }

        /**
         * Singleton Instance to ensure that there is an overarching DatastoreManager
         * object for everything.
         */
        class SingletonImpl
        {
            internal static readonly DatastoreManager instance;

            /// <summary>
            /// A static constructor makes the runtime create the instance once, on first access to
            /// Instance, and in a thread-safe way.
            /// </summary>
            static SingletonImpl()
            {
                instance = new DatastoreManager();
            }
        }
    }
}
