/*
 * Holds one shared SqlCeConnection and serializes its use. AcquireContext enters a monitor on
 * _dbSyncObject and wraps the connection in a new DBContext; ReleaseDbContext removes that context
 * from the lent list and exits the monitor. OpenDbConnection must run before any acquire, and each
 * acquire must be paired with a release on the same thread, because Monitor ownership belongs to
 * the thread. SubmitDbChanges turns submit failures into a false result after logging and
 * reporting them.
 */
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using TelemetryTypes = WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;

namespace WeldeVel.ThreatEmulation.Service.Database
{
    internal class LockableDatabaseContext
    {
        private Type _source = typeof(LockableDatabaseContext);

        private SqlCeConnection _dbConnection;

        /// <summary>
        /// Contexts handed out and not yet released; it is only modified while the monitor is held.
        /// </summary>
        private List<DBContext> _lendedContexts = new List<DBContext>();

        private object _dbSyncObject = new object();

        /// <summary>
        /// Finalizer: closes the connection if it is still open and swallows any exception, since
        /// nothing can handle it at that point.
        /// </summary>
        ~LockableDatabaseContext()
        {
            try
            {
                this.CloseDbConnection();
            }
            catch
            {
            }
        }

        public void CloseDbConnection()
        {
            if (this._dbConnection != null)
            {
                try
                {
                    this._dbConnection.Close();
                    this._dbConnection.Dispose();
                    this._dbConnection = null;
                }
                catch (Exception exception)
                {
                    CallbackLogManager.Instance.WriteLog(this._source, EPNetUtils.Core.LogLevel.Error, exception);
                }
            }
        }

        /// <summary>
        /// Monitor.Enter blocks other threads until release, but the same thread can enter again,
        /// so nested acquires on one thread succeed and each needs its own release.
        /// </summary>
        public DBContext AcquireContext()
        {
            Monitor.Enter(this._dbSyncObject);
            DBContext context = new DBContext(this._dbConnection);
            this._lendedContexts.Add(context);
            return context;
        }

        public void OpenDbConnection(string connectionString)
        {
            // Reopening first closes and disposes any earlier connection, so only one is ever
            // held.
            this.CloseDbConnection();
            this._dbConnection = new SqlCeConnection(connectionString);
            this._dbConnection.Open();
        }

        public void ReleaseDbContext(DBContext dbCtx)
        {
            if (dbCtx == null)
            {
                throw new ArgumentNullException("Database context can't be null");
            }
            this._lendedContexts.Remove(dbCtx);
            // Monitor.Exit throws SynchronizationLockException if the calling thread does not hold
            // the monitor.
            Monitor.Exit(this._dbSyncObject);
        }

        /// <summary>
        /// Takes no lock itself; call it with a context obtained from AcquireContext and before
        /// releasing it.
        /// </summary>
        public bool SubmitDbChanges(DBContext dbCtx)
        {
            try
            {
                dbCtx.SubmitChanges();
                return true;
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.WriteLog(this._source, EPNetUtils.Core.LogLevel.Error, exception);
                DataAggregator.Instance.ReportException(exception, TelemetryTypes.TelemetryStability.ServiceWeldevelDatabaseException, string.Empty);
                return false;
            }
        }
    }
}
