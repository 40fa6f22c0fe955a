/*
 * Keeps a local SQL Server Compact database of remediation requests and quarantines through LINQ
 * to SQL. Initialize must run first, because every context is built from the static connection
 * string it sets. ConfigureDB then creates the file, upgrades the schema and grants the Users
 * group access. Reading the stored version can trigger an escalating repair: fix corruption, then
 * recreate, then give up, with the state shared process-wide. Instances hold one context whose
 * queued inserts and edits are written by Submit, while static queries each open and dispose their
 * own context.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon.Misc;
using RemediationServiceContractLib;
using Telemetry;

namespace RemediationDBLib
{
    /// <summary>
    /// Instances wrap one context for a unit of work, while static members manage the database file
    /// and run queries on short-lived contexts of their own.
    /// </summary>
    public class RemediationDB : IDisposable
    {
        #region inner classes
        /// <summary>
        /// The Table fields below are filled in by the DataContext base constructor, one for each
        /// mapped entity type.
        /// </summary>
        [Database]
        class RemediationDBContext : DataContext
        {
            public Table<MetaDataInfo> MetaDataInfo;

            public Table<Request> Requests;

            public Table<Quarantine> Quarantines;

            public Table<ProcessTerminationRequest> TerminationRequests;

            public Table<DeletionRequest> DeletionRequests;

            public Table<QuarantineRequest> QuarantineRequests;

            public Table<RestorationRequest> RestorationRequests;

            public Table<QuarantinedFileDeletionRequest> QuarantinedFileDeletionRequests;

            /// <summary>
            /// Per-type cache of tables, filled lazily by GetTable&lt;T&gt;.
            /// </summary>
            private Dictionary<Type, ITable> Tables;

            public RemediationDBContext (string connection) : base(new SqlCeConnection(connection))
            {
                Tables = new Dictionary<Type, ITable>();
            }

            /// <summary>
            /// Hides the base GetTable&lt;T&gt; with new, so the cache is used only when the call
            /// goes through a RemediationDBContext reference. The first call for a type asks the
            /// base class by Type and stores the result, and later calls return that stored table.
            /// </summary>
            public new Table<T> GetTable<T>() where T : class
            {
                if (Tables.ContainsKey(typeof(T)))
                {
                    return (Table<T>)Tables[typeof(T)];
                }

                Table<T> table = (Table<T>)base.GetTable(typeof(T));
                Tables[typeof(T)] = table;
                return table;
            }
        }
        #endregion

        #region internal utilities

        /// <summary>
        /// Stored as a string under the DbVersion key in MetaDataInfo. The steps in
        /// UpdateDBIfNeeded must cover every version below this one.
        /// </summary>
        const int _currentDbVersion = 2;
        /// <summary>
        /// These paths and the connection string are set only by Initialize, and being static they
        /// are shared by every instance.
        /// </summary>
        static string _dbDirectory;
        static string _dbBackupDirectory;
        static string _dbCorruptedBackupDirectory;
        static string _connection;

        RemediationDBContext _context;
        bool _disposed;

        #endregion

        #region static

        /// <summary>
        /// An existing file is left untouched. A new file gets every mapped table from the entity
        /// mappings plus the current version row, so it never needs upgrade steps.
        /// </summary>
        public static void CreateDbIfNotExist()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                if (!context.DatabaseExists())
                {
                    context.CreateDatabase();
                    SetDbVersion(context);
                }
            }
        }

        /// <summary>
        /// The upgrade steps are cumulative. A version 0 database gets the termination table and
        /// then the two Request columns, while version 1 gets only the columns. Exceptions are
        /// logged and not rethrown, and the file is rolled back only if a backup was actually made.
        /// </summary>
        public static void UpdateDBIfNeeded()
        {
            bool backupMade = false;
            try
            {
                int localVersion;
                if (DbUpdateNeeded(out localVersion))
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Upgrading database from version {0} to {1}", localVersion, _currentDbVersion);
                    // If the copy fails, backupMade stays false and the upgrade still goes ahead,
                    // so a later failure leaves nothing to roll back to.
                    backupMade = Backup();

                    using (RemediationDBContext context = new RemediationDBContext(_connection))
                    {
                        SqlCeConnection conn = new SqlCeConnection(_connection);

                        // The existence check covers a version 0 database that already has the
                        // termination table.
                        if (localVersion == 0 && !SQLDBHelper.TableExists<ProcessTerminationRequest>(conn))
                        {
                            SQLDBHelper.CreateTable<ProcessTerminationRequest>(conn);
                        }

                        if (localVersion <= 1)
                        {
                            SQLDBHelper.AddColumn<Request>(conn, "ReceivedTime", "datetime");
                            SQLDBHelper.AddColumn<Request>(conn, "CompletedTime", "datetime");
                        }

                        // The version is written last, so a failure in any step leaves the old
                        // version stored and the next call repeats the upgrade.
                        SetDbVersion(context);
                    }
                }
            }
            catch (Exception ex)
            {
                Telemetry.LogExceptionTelemetryExtension.Error(
                    CallbackLogManager.Instance,
                    _source,
                    "Failed to update database",
                    ex,
                    TelemetryStability.UpdateLocalDBFailed);
                // Rollback must come before TryDeleteBackup in finally, since it copies from the
                // directory that call removes.
                if (backupMade)
                    TryRollback();
            }
            finally
            {
                // This runs whether or not an update was needed, so the backup directory never
                // outlives this call unless deleting it fails.
                TryDeleteBackup();
            }
        }

        /// <summary>
        /// Reading the version may itself repair or recreate the file. Because dbRepairState is
        /// static, the repair telemetry is posted on this call and on every later call in the
        /// process once any repair has been chosen.
        /// </summary>
        static bool DbUpdateNeeded (out int localVersion)
        {
            localVersion = GetDBVersion();
            
            if (WasDBRepaired())
            {
                Telemetry.EPTelemetry.Instance.PostTelemetry(TelemetryStability.DBRepaired, "", "", dbRepairState.ToString(), "", "", "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0, "");
            }

            return (localVersion < _currentDbVersion);
        }

        /// <summary>
        /// Escalates None, then FixCorruption, then Recreate, then CannotHandle. Only
        /// SetRepairState assigns it, and nothing here sets it back to None.
        /// </summary>
        static DBRepairOperation dbRepairState = DBRepairOperation.None;

        static Type _source = typeof(RemediationDB);

        /// <summary>
        /// Only SqlCeException starts a repair, and each failure moves the state one step before
        /// retrying recursively. For example, the first failure runs a repair and reads again, the
        /// second recreates the file and reads again, and a third rethrows, so there are at most
        /// three reads. Other exceptions, such as SingleOrDefault finding two DbVersion rows, go
        /// straight to the caller.
        /// </summary>
        static int GetDBVersion()
        {
            try
            {
                using (var context = new RemediationDBContext(_connection))
                {
                    var res = context.GetTable<MetaDataInfo>().Where(r => r.Key == MetadataInfoType.DbVersion).Select(r => r.Value).SingleOrDefault();
                    return StringHelper.ToSafeInt(res);
                }
            }
            catch (SqlCeException ex)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "SQL CE Error querying DB table MetaDataInfo: {0}, Handling phase: {1}", ex, dbRepairState);
                switch (SetRepairState())
                {
                    case DBRepairOperation.FixCorruption:
                        try
                        {
                            // Repair errors are only logged, and the retried read is what decides
                            // whether the repair worked.
                            VerifyAndFixCorruptions();
                        }
                        catch (Exception exc)
                        {
                            CallbackLogManager.Instance.ErrorFormat(_source, "Could not fix corruptions in the DB. {0}", exc);
                        }
                        return GetDBVersion();

                    case DBRepairOperation.Recreate:
                        RecreateDB();
                        return GetDBVersion();

                    default:
                        CallbackLogManager.Instance.ErrorFormat(_source, "Could not repair or recreate the DB ");
                        throw ex;
                }

            }
        }

        /// <summary>
        /// True as soon as any repair step has been chosen, even if that step failed.
        /// </summary>
        public static bool WasDBRepaired()
        {
            return (dbRepairState != DBRepairOperation.None);
        }

        /// <summary>
        /// Instance accessor for the static state, so every instance reports the same value.
        /// </summary>
        public DBRepairOperation GetRepairState()
        {
            return dbRepairState;
        }

        /// <summary>
        /// Moves one step and returns the new state, so both Recreate and CannotHandle lead to
        /// CannotHandle.
        /// </summary>
        static DBRepairOperation SetRepairState()
        {
            switch (dbRepairState)
            {
                case DBRepairOperation.None:
                    dbRepairState = DBRepairOperation.FixCorruption;
                    break;
                case DBRepairOperation.FixCorruption:
                    dbRepairState = DBRepairOperation.Recreate;
                    break;
                default:
                    dbRepairState = DBRepairOperation.CannotHandle;
                    break;
            }

            return dbRepairState;
        }


        /// <summary>
        /// All existing data is lost except for the copy in the corrupted-backup directory. Copy
        /// errors are only logged, so the file is deleted even when no copy was made.
        /// </summary>
        static void RecreateDB()
        {
            //backup
            CallbackLogManager.Instance.ErrorFormat(_source, "Backing up the corrupted DB to {0}",_dbCorruptedBackupDirectory);
            CorruptedBackup();

            // delete and recreate the DB
            CallbackLogManager.Instance.ErrorFormat(_source, "Creating a new DB");
            RemediationDBContext context = new RemediationDBContext(_connection);
            try
            {
                // If the delete throws, the context is still disposed and the exception leaves
                // GetDBVersion.
                context.DeleteDatabase();
            }
            finally
            {
                context.Dispose();
            }
            // This writes the current version into the new file, and the new file then needs its
            // access rules set again.
            CreateDbIfNotExist();

            // set permissions
            SetDbFullControlToUsers();
        }

        /// <summary>
        /// Updates the version row in place, or inserts it if missing, then submits. The caller
        /// owns the context and must keep it open.
        /// </summary>
        static void SetDbVersion(RemediationDBContext context)
        {
            var table = context.GetTable<MetaDataInfo>();

            var metadataInfo = table.Where(r => r.Key == MetadataInfoType.DbVersion).SingleOrDefault();
            if (metadataInfo != null)
            {
                metadataInfo.Value = _currentDbVersion.ToString();
            }
            else
            {
                table.InsertOnSubmit(new MetaDataInfo { Key = MetadataInfoType.DbVersion, Value = _currentDbVersion.ToString() });
            }

            context.SubmitChanges();
        }

        /// <summary>
        /// With no path given, the live database file is used. Inherited and explicit rules are
        /// both examined, and a rule is added only when no Allow FullControl rule for BUILTIN\Users
        /// exists, so repeated calls leave the file unchanged.
        /// </summary>
        internal static void SetDbFullControlToUsers(string path = null)
        {
            // Mono has no Windows ACLs; there the file keeps its owner's rights.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            bool hasFullControl = false;

            if (path == null)
            {
                path = Path.Combine(_dbDirectory, "RemediationDB.sdf");
            }

            FileSecurity fSecurity = File.GetAccessControl(path, AccessControlSections.Access);
            var authRules = fSecurity.GetAccessRules(true, true, typeof(NTAccount));
            foreach (AuthorizationRule ar in authRules)
            {
                // Rules are compared by SID, which does not depend on the account name shown for
                // the group.
                var securityId = ar.IdentityReference.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (securityId != null && securityId.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
                {
                    FileSystemAccessRule fAr = ar as FileSystemAccessRule;
                    // The rights must equal FullControl exactly, so a rule with a subset of rights
                    // does not count.
                    if (fAr != null && fAr.FileSystemRights == FileSystemRights.FullControl && fAr.AccessControlType == AccessControlType.Allow)
                    {
                        hasFullControl = true;
                        break;
                    }
                }
            }

            if (!hasFullControl)
            {
                SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                FileSystemAccessRule fsaBU = new FileSystemAccessRule(si, FileSystemRights.FullControl, AccessControlType.Allow);
                // SetAccessRule replaces any existing Allow rules for the same identity instead of
                // adding a second one.
                fSecurity.SetAccessRule(fsaBU);
                File.SetAccessControl(path, fSecurity);
            }
        }

        #region Backup

        /// <summary>
        /// Backup data before updating or recreating the database.
        /// Only the last backup is kept.
        /// </summary>
        static bool Backup()
        {
            try
            {
                Directory.CreateDirectory(_dbBackupDirectory);
                File.Copy(Path.Combine(_dbDirectory, "RemediationDB.sdf"),
                          Path.Combine(_dbBackupDirectory, "RemediationDB.sdf"),
                          true);
                // The result tells UpdateDBIfNeeded whether rolling back is possible.
                return true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Error creating a backup for {0}", ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Backup the corrupted DB before recreating the DB.
        /// Keep only the last and the orignal corruption backups.
        /// </summary>
        static void CorruptedBackup()
        {
            try
            {
                Directory.CreateDirectory(_dbCorruptedBackupDirectory);
                var firstBackupFileName = Path.Combine(_dbCorruptedBackupDirectory, "OriginalRemediationDB.sdf");
                // if original backup exists, copy this DB to the last backup name
                if (File.Exists(firstBackupFileName))
                {
                    File.Copy(Path.Combine(_dbDirectory, "RemediationDB.sdf"),
                              Path.Combine(_dbCorruptedBackupDirectory, "LastRemediationDB.sdf"),
                              true);
                }
                // not exist, copy this DB to the first backup name
                else
                {
                    File.Copy(Path.Combine(_dbDirectory, "RemediationDB.sdf"),
                              Path.Combine(_dbCorruptedBackupDirectory, "OriginalRemediationDB.sdf"),
                              true);
                }

            }
            catch (Exception ex)
            {
                // Failures are swallowed, and RecreateDB deletes the file regardless.
                CallbackLogManager.Instance.ErrorFormat(_source, "Error creating a corruption backup for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Tries to rollback to the last backuped version of the database
        /// </summary>
        static void TryRollback()
        {
            try
            {
                // Overwrites the live file with the copy made by Backup just before the failed
                // upgrade.
                File.Copy(Path.Combine(_dbBackupDirectory, "RemediationDB.sdf"),
                          Path.Combine(_dbDirectory, "RemediationDB.sdf"),
                          true);
            }
            catch (Exception ex)
            {
                Telemetry.LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, "Failed rolling back database", ex, TelemetryStability.UpdateLocalDBFailed);
            }
        }

        /// <summary>
        /// Errors are only logged, so a leftover backup never makes the update fail.
        /// </summary>
        static void TryDeleteBackup()
        {
            try
            {
                DirectoryHelper.ForceDeleteDirectory(_dbBackupDirectory, false);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Could not delete database backup: {0}", ex.Message);
            }
        }

        #endregion Backup

        #endregion

        #region constructor

        /// <summary>
        /// forceRepair skips verification. DeleteCorruptedRows rewrites the file without unreadable
        /// rows, so data can be lost. The method returns true when a repair was run, and an
        /// exception from Repair goes to the caller.
        /// </summary>
        public static bool VerifyAndFixCorruptions(bool forceRepair = false)
        {
            CallbackLogManager.Instance.WarnFormat(_source, "Verify and fix DB corruptions");
            using (var engine = new SqlCeEngine(_connection))
            {
                if (forceRepair || !engine.Verify(VerifyOption.Enhanced))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "DB needs to be repaired. Repairing...");
                    engine.Repair(_connection, RepairOption.DeleteCorruptedRows);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Paths are stored as given. The connection string and the backup helpers all refer to
        /// RemediationDB.sdf inside dbDirectory.
        /// </summary>
        public static void Initialize(string dbDirectory, string dbBackupDirectory, string dbCorruptedBackupDirectory)
        {
            _connection = string.Format("Data Source = {0}", Path.Combine(dbDirectory, "RemediationDB.sdf"));
            _dbDirectory = dbDirectory;
            _dbBackupDirectory = dbBackupDirectory;
            _dbCorruptedBackupDirectory = dbCorruptedBackupDirectory;
        }

        /// <summary>
        /// Changes queued through AddRequest reach the file only when Submit is called.
        /// </summary>
        public RemediationDB()
        {
            _context = new RemediationDBContext(_connection);
            _disposed = false;
        }

        ~RemediationDB()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A call from the finalizer passes false so the managed context is not touched. _disposed
        /// makes repeated Dispose calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _context.Dispose();
                }
                // Release unmanaged resources. If disposing is false,
                // only the following code is executed.

                _disposed = true;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// The database is created first so the upgrade has a file to read. A new file already
        /// holds the current version, so its upgrade is skipped, and permissions are set last on
        /// whatever file results.
        /// </summary>
        public static void ConfigureDB()
        {
            CreateDbIfNotExist();
            UpdateDBIfNeeded();
            SetDbFullControlToUsers();
        }

        /// <summary>
        /// Writes every insert and tracked change from this instance's context in one SubmitChanges
        /// call.
        /// </summary>
        public void Submit()
        {
            _context.SubmitChanges();
        }

        /// <summary>
        /// T must be a mapped entity type, and the row is only queued until Submit.
        /// </summary>
        public void AddRequest<T> (T request) where T : class
        {
            _context.GetTable<T>().InsertOnSubmit(request);
        }

        /// <summary>
        /// Count and First run two queries. The returned entity is tracked by this instance's
        /// context, so edits to it are saved by Submit.
        /// </summary>
        public void GetRequest(long id, out Request request)
        {
            var result = from r in _context.GetTable<Request>()
                         where r.Id == id
                         select r;

            if (result.Count() == 0)
            {
                throw new Exception("Request not found");
            }

            request = result.First();

        }

        /// <summary>
        /// Reads the quarantine through the Request entity while this instance's context is alive,
        /// and throws like GetRequest when the id is unknown.
        /// </summary>
        public void GetQuarantine(long id, out Quarantine quarantine)
        {
            Request request;
            GetRequest(id, out request);
            quarantine = request.Quarantine;
        }

        /// <summary>
        /// First throws InvalidOperationException when no termination row has this request id.
        /// </summary>
        public void GetProcessTermination(long requestId, out ProcessTerminationRequest termination)
        {
            termination = _context.GetTable<ProcessTerminationRequest>().First(p => p.RequestId == requestId);
        }

        /// <summary>
        /// First throws if the request is unknown. Submitting here also writes any other changes
        /// already pending on this context.
        /// </summary>
        public void UpdateRequestStatusAndSubmit(RequestInfo requestInfo)
        {
            var result = from r in _context.GetTable<Request>()
                         where r.Id == requestInfo.RequestId
                         select r;

            var req = result.First();
            req.Status = requestInfo.Status;
            req.ReceivedTime = requestInfo.ReceivedTime;
            req.CompletedTime = requestInfo.CompletedTime;
            _context.SubmitChanges();
        }

        /// <summary>
        /// The context is disposed before the caller sees the entity, so changes made to it are not
        /// saved through this method.
        /// </summary>
        public static Request GetRequest(long requestId)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var result = from r in context.GetTable<Request>()
                             where r.Id == requestId
                             select r;

                if (result.Count() == 0)
                {
                    throw new Exception("Request not found");
                }

                return result.First();
            }

        }

        /// <summary>
        /// Scheduled, Rebooting and InProgress count as unfinished. The query runs once for Count
        /// to size the list and again for the loop.
        /// </summary>
        public static IList<Request> GetUnfinishedRequests()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var requests = from r in context.GetTable<Request>()
                               where r.Status == RequestStatus.Scheduled || r.Status == RequestStatus.Rebooting || r.Status == RequestStatus.InProgress
                               select r;

                List<Request> reqList = new List<Request>(requests.Count());
                foreach (Request r in requests)
                {
                    reqList.Add(r);
                }

                return reqList;
            }
        }

        /// <summary>
        /// Request ids carry the client id in their upper 32 bits. For client 3, min is 12884901888
        /// and max is 17179869183, and both bounds are strict. The int cast of the largest id keeps
        /// its low 32 bits, so id 12884901893 gives 5, and 0 is returned when the client has no
        /// ids.
        /// </summary>
        public static int GetClientLastRequestId(ClientIdentifier clientId)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                // Widening to long before the shift makes the shift happen in 64 bits.
                long minClientId = (long)(int)clientId << 32;
                long maxClientId = minClientId + 0xFFFFFFFFL;

                var result = from r in context.GetTable<Request>()
                             where r.Id < maxClientId && minClientId < r.Id
                             select r.Id;

                if (result.Count() > 0)
                {
                    return (int)result.Max();
                }

                return 0;
            }
        }

        public static long[] GetRequestsList()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from r in context.GetTable<Request>()
                          select r.Id;
                return res.ToArray<long>();
            }

        }

        /// <summary>
        /// Only requests received strictly after fromTime are returned. Rows with no ReceivedTime,
        /// such as those stored before that column was added, are left out.
        /// </summary>
        public static long[] GetRequestsList(DateTime fromTime)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from r in context.GetTable<Request>() 
                          where r.ReceivedTime.HasValue && r.ReceivedTime.Value > fromTime
                          select r.Id;
                return res.ToArray<long>();
            }
        }
        
        /// <summary>
        /// Returns every quarantine, including ones already deleted.
        /// </summary>
        public static long[] GetQuarantieList()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from q in context.GetTable<Quarantine>()
                          select q.RequestId;
                return res.ToArray<long>();
            }
        }

        /// <summary>
        /// A null DeleteId marks an entry that has not been deleted, the same test the size, expiry
        /// and quota queries use.
        /// </summary>
        public static long[] GetNotDeletedQuarantineList()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from q in context.GetTable<Quarantine>()
                          where q.DeleteId == null
                          select q.RequestId;
                return res.ToArray<long>();
            }
        }

        /// <summary>
        /// The second clause lets a null incidentId select rows whose IncidentId is null, which
        /// plain equality with a null value does not match in SQL.
        /// </summary>
        public static long[] GetQuarantineListByIncidentId(string incidentId)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from q in context.GetTable<Quarantine>()
                          join qr in context.GetTable<QuarantineRequest>() on q.RequestId equals qr.RequestId
                          where ((qr.IncidentId == incidentId) || (qr.IncidentId == null) && (incidentId == null))
                          select q.RequestId;
                return res.ToArray<long>();
            }
        }

        /// <summary>
        /// Every QuarantineRequest is loaded and filtered in memory because PathHelper.IsSame
        /// cannot run in SQL, so the cost grows with the table.
        /// </summary>
        public static long[] GetQuarantieListByPath(string path)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var results = from qr in context.GetTable<QuarantineRequest>()
                              select qr;

                List<long> filteredResults = new List<long>();
                foreach (QuarantineRequest request in results)
                {
                    if (PathHelper.IsSame(path, request.FilePath))
                    {
                        filteredResults.Add(request.RequestId);
                    }
                }

                return filteredResults.ToArray();
            }
        }

        /// <summary>
        /// The Binary value is compared in SQL, so the stored hash must match byte for byte.
        /// </summary>
        public static long[] GetQuarantieListByMD5(Binary md5)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var res = from q in context.GetTable<Quarantine>()
                          where q.MD5 == md5
                          select q.RequestId;
                return res.ToArray<long>();
            }
        }

        /// <summary>
        /// Uses the same null matching as GetQuarantineListByIncidentId.
        /// </summary>
        public static long[] GetProcessTerminations(string incidentId)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                var results = from p in context.GetTable<ProcessTerminationRequest>()
                              where ((p.IncidentId == incidentId) || (p.IncidentId == null) && (incidentId == null))
                              select p.RequestId;
                return results.ToArray();
            }
        }

        /// <summary>
        /// The empty-table check avoids Sum over no rows, which LINQ to SQL reads back as null and
        /// cannot turn into a long. Deleted entries add 0, so live sizes 100 and 40 plus a deleted
        /// 50 give 140.
        /// </summary>
        public static long GetQuarantineSize()
        {
            using (var context = new RemediationDBContext(_connection))
            {
                if (context.GetTable<Quarantine>().Count() == 0)
                {
                    return 0;
                }

                long size = context.GetTable<Quarantine>().Sum(t => t.DeleteId.HasValue ? 0 : (long)t.ArchiveSize);
                return size;
            }
        }

        /// <summary>
        /// Returns undeleted quarantines whose request time is strictly before the cutoff. For
        /// example, 30 means anything older than 30 days from now in UTC.
        /// </summary>
        public static List<long> GetQuarantineExpiredIds(int daysExpirationNumber)
        {
            using (var context = new RemediationDBContext(_connection))
            {
                // The cutoff is worked out here: SQL has no TimeSpan.TotalDays.
                DateTime cutoff = DateTime.UtcNow.AddDays(-daysExpirationNumber);
                var response = from r in context.GetTable<Request>()
                               join q in context.GetTable<Quarantine>() on r.Id equals q.RequestId
                               where r.DateTime < cutoff && q.DeleteId == null
                               select q.RequestId;

                return response.ToList();
            }
        }

        /// <summary>
        /// This is an iterator, so the query runs and the context stays open only while the caller
        /// enumerates. Entries come oldest first, and each id is yielded before its size is added,
        /// so the entry that crosses the quota is included. With a quota of 100 and sizes 60, 50
        /// and 30, two ids are returned, and if the quota is never passed, all undeleted ids are
        /// returned.
        /// </summary>
        public static IEnumerable<long> GetQuarantineListByQuota(long quotaInBytes)
        {
            long size = 0;
            using (var context = new RemediationDBContext(_connection))
            {
                var qFileInfos = from r in context.GetTable<Request>()
                                 join q in context.GetTable<Quarantine>() on r.Id equals q.RequestId
                                 where q.DeleteId == null
                                 orderby r.DateTime
                                 select r;

                foreach (var qfileInfo in qFileInfos)
                {
                    yield return qfileInfo.Quarantine.RequestId;
                    size += (long)qfileInfo.Quarantine.ArchiveSize;
                    if (size > quotaInBytes)
                        break;
                }
            }
        }

        #endregion
    }
}
