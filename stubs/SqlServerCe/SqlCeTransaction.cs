// Stand-in for System.Data.SqlServerCe.SqlCeTransaction (SQL Server Compact 4.0): a SQLite
// transaction that names the SqlCeConnection it belongs to.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction transaction)
        {
            _connection = connection;
            Inner = transaction;
        }

        internal SqliteTransaction Inner { get; private set; }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }
    }
}
