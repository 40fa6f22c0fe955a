// Stand-in for System.Data.SqlServerCe.SqlCeCommand (SQL Server Compact 4.0): runs the command on
// SQLite after turning the SQL CE forms that LINQ to SQL writes into SQLite's.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqlCeConnection _connection;
        private readonly SqliteCommand _command;

        internal SqlCeCommand(SqlCeConnection connection, SqliteCommand command)
        {
            _connection = connection;
            _command = command;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get { return _command.CommandTimeout; }
            set { _command.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _command.UpdatedRowSource; }
            set { _command.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _command.Parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
            _command.Cancel();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _command.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            return SqlCeException.Wrap(() => Ready().ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            return SqlCeException.Wrap(() => Ready().ExecuteScalar());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return SqlCeException.Wrap(() => new SqlCeDataReader(Ready().ExecuteReader(behavior)));
        }

        private SqliteCommand Ready()
        {
            _command.Transaction = (DbTransaction as SqlCeTransaction)?.Inner;
            _command.CommandText = ToSqlite(CommandText);
            return _command;
        }

        /// <summary>
        /// "SELECT TOP (n) ..." becomes "SELECT ... LIMIT n"; CONVERT(type, x) becomes (x), since
        /// SQLite keeps any value in any column; @@IDENTITY becomes last_insert_rowid(); an
        /// IDENTITY column of a new table becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT (the
        /// table's own PRIMARY KEY constraint then goes).
        /// </summary>
        private static string ToSqlite(string sql)
        {
            if (sql.StartsWith("CREATE TABLE") && Regex.IsMatch(sql, @"\bInt NOT NULL IDENTITY\b", RegexOptions.IgnoreCase))
            {
                sql = Regex.Replace(sql, @"\bInt NOT NULL IDENTITY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @",\s*CONSTRAINT \[\w+\] PRIMARY KEY \([^)]*\)", "");
            }
            sql = Regex.Replace(sql, @"^SELECT TOP \((\d+)\) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"CONVERT\(\w+(\(\d+\))?,", "(");
            return sql.Replace("@@IDENTITY", "last_insert_rowid()");
        }
    }
}
