/*
 * Stores and reads back a list of internal paths in an SQLite database. Paths are encrypted before
 * they are written and decrypted when read. Each method opens its own SQLiteAccess in a using
 * block, logs its start and result, and returns a bool instead of letting exceptions escape.
 * GetDummies turns each decrypted row into an InternalFileInformation marked as File or Directory.
 * DeleteDummies clears the stored rows. InsertDummies writes a collection inside one transaction,
 * so a caller can replace the stored set by deleting first and then inserting.
 */
using BackupAndRestoration.DataLayer;
using BackupAndRestoration.Globals.Constants;
using BackupAndRestoration.Helpers;
using BackupAndRestoration.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ARActivityDetection.DAL
{
    public class InternalFileInformationDataAccess
    {
        /// <summary>
        /// Type passed to every Logger call so entries show this class as their source.
        /// </summary>
        private static readonly Type _source = typeof(InternalFileInformationDataAccess);

        /// <summary>
        /// The out list is set to an empty list before any database work, so callers get a non-null
        /// sequence even when the method returns false after an exception.
        /// </summary>
        public static bool GetDummies(out IEnumerable<Entities.InternalFileInformation> dummies)
        {
            Logger.Instance.Log(LogLevel.INFO, _source, "Start GetDummies from DB");
            dummies = new List<Entities.InternalFileInformation>();

            try
            {
                List<Entities.InternalFileInformation> internalFiles = new List<Entities.InternalFileInformation>();
                // Filled through ref by TryDecryptString on each row and read only when that call
                // returns true.
                string path = null;
                using (SQLiteAccess dataAccess = new SQLiteAccess())
                {
                    var data = dataAccess.ExecuteReader(SQLCommands.GetInternalUsedDirectories);
                    foreach (var item in data)
                    {
                        if (EncryptHelper.TryDecryptString(ref path, item["Path"]))
                        {
                            // Rows that decrypt to an empty string are dropped.
                            if (!string.IsNullOrEmpty(path))
                            {
                                // The kind depends only on whether the path ends in an extension:
                                // "C:\data\report.txt" becomes File, "C:\data" becomes Directory.
                                if (Path.HasExtension(path))
                                    internalFiles.Add(new Entities.InternalFileInformation(path, item["SID"], Entities.InternalFileInformationType.File));
                                else
                                    internalFiles.Add(new Entities.InternalFileInformation(path, item["SID"], Entities.InternalFileInformationType.Directory));
                            }
                        }
                    }
                }
                // Assigned only after every row is read, so a failure partway through leaves the
                // empty list set above.
                dummies = internalFiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.ERROR, _source, string.Format("Failed GetDummies, ex  {0} ", ex));
                return false;
            }
            Logger.Instance.Log(LogLevel.INFO, _source, string.Format("Get '{0}' Dummies from DB", dummies.Count()));
            return true;
        }

        public static bool DeleteDummies()
        {
            try
            {
                Logger.Instance.Log(LogLevel.INFO, _source, "Start DeleteDummies from DB");

                int count = 0;
                using (SQLiteAccess dataAccess = new SQLiteAccess())
                {
                    // count is the number of rows the delete reports as affected; it is used only
                    // for the log line.
                    count = dataAccess.ExecuteNonQuery(SQLCommands.DeleteInternalUsedDirectories);
                }
                Logger.Instance.Log(LogLevel.INFO, _source, string.Format("Finish Delete '{0}' Dummies from DB", count));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.ERROR, _source, string.Format("Failed DeleteDummies from DB, ex  {0} ", ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rows whose path fails to encrypt are skipped and do not make the call fail; count adds
        /// up the affected-row totals of the successful inserts.
        /// </summary>
        public static bool InsertDummies(IEnumerable<Entities.InternalFileInformation> dummies)
        {
            bool success = true;
            string encryptPath = null;
            Logger.Instance.Log(LogLevel.INFO, _source, string.Format("Start InsertDummies into DB"));
            using (SQLiteAccess dataAccess = new SQLiteAccess())
            {
                int count = 0;
                try
                {
                    // All inserts go through one transaction on this connection.
                    dataAccess.BeginTransaction();
                    foreach (var item in dummies)
                    {
                        if (EncryptHelper.TryEncryptString(ref encryptPath, item.Path))
                            count += dataAccess.ExecuteNonQuery(SQLCommands.InsertInternalUsedDirectory, encryptPath, item.Sid);
                    }
                    
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(LogLevel.ERROR, _source, "Failed InsertDummies into DB, ex  {0} ", ex);
                    dataAccess.RollbackTransaction();
                    success = false;
                }
                finally
                {
                    dataAccess.CommitTransaction();
                    Logger.Instance.Log(LogLevel.INFO, _source, string.Format("Finish Insert {0} Dummies into DB", count));
                }               
            }

            // False only when an exception was caught inside the insert loop.
            return success;
        }
    }
}
