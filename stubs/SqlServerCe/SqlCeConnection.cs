// Stand-in for System.Data.SqlServerCe.SqlCeConnection (SQL Server Compact 4.0): a connection to a
// database file, kept by SQLite. LINQ to SQL knows it by this type name and then speaks SQL CE's
// dialect, which SqlCeCommand turns into SQLite's.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _connection;
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
            _connection = new SqliteConnection(connectionString);
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; _connection.ConnectionString = value; }
        }

        /// <summary>
        /// The database file, as SQL CE gives it.
        /// </summary>
        public override string Database
        {
            get { return new DbConnectionStringBuilder { ConnectionString = _connectionString }["Data Source"] as string; }
        }

        public override string DataSource
        {
            get { return Database; }
        }

        public override string ServerVersion
        {
            get { return "4.0.0.0"; }
        }

        public override ConnectionState State
        {
            get { return _connection.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("A SQL CE connection has one database file");
        }

        public override void Close()
        {
            _connection.Close();
        }

        public override void Open()
        {
            SqlCeException.Wrap(() => { _connection.Open(); return 0; });
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, _connection.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(this, _connection.CreateCommand());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connection.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
