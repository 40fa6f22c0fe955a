// Stand-in for System.Data.SqlServerCe.SqlCeEngine (SQL Server Compact 4.0): creates, checks and
// repairs the database file, with SQLite's own means.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum VerifyOption
    {
        Default,
        Enhanced
    }

    public enum RepairOption
    {
        DeleteCorruptedRows,
        RecoverAllOrFail,
        RecoverAllPossibleRows,
        RecoverCorruptedRows
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Called by LINQ to SQL's CreateDatabase before it makes the tables.
        /// </summary>
        public void CreateDatabase()
        {
            Execute(_connectionString, "PRAGMA user_version = 0");
        }

        /// <summary>
        /// True when SQLite's integrity check finds the file sound.
        /// </summary>
        public bool Verify(VerifyOption option)
        {
            try
            {
                using (var connection = new SqliteConnection(_connectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "PRAGMA integrity_check";
                    return "ok".Equals(command.ExecuteScalar() as string);
                }
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the indexes and the file from the rows SQLite can still read; throws when the
        /// file is past that.
        /// </summary>
        public void Repair(string connectionString, RepairOption option)
        {
            Execute(connectionString ?? _connectionString, "REINDEX; VACUUM");
        }

        public void Dispose()
        {
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new SqlCeConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
