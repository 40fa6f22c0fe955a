using System;
using System.Collections.Generic;
using System.IO;
using BackupAndRestoration.Globals.Constants;
using Mono.Data.Sqlite;

namespace BackupAndRestoration.DataLayer
{
    /// <summary>
    /// One connection to the service's SQLite database; the tables are made on first use.
    /// </summary>
    public class SQLiteAccess : IDisposable
    {
        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public SQLiteAccess()
        {
            this._connection = new SqliteConnection("Data Source=" + DatabasePath);
            this._connection.Open();
            this.ExecuteNonQuery(SQLCommands.CreateInternalUsedDirectories);
        }

        /// <summary>
        /// The database file; by default beside the service.
        /// </summary>
        public static string DatabasePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupAndRestoration.db");

        /// <summary>
        /// Each row as column name to text.
        /// </summary>
        public List<Dictionary<string, string>> ExecuteReader(string sql)
        {
            var rows = new List<Dictionary<string, string>>();
            using (SqliteCommand command = this.CreateCommand(sql))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
                    }

                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// values are bound to @p0, @p1, ... in order.
        /// </summary>
        public int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = this.CreateCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }

                return command.ExecuteNonQuery();
            }
        }

        public void BeginTransaction()
        {
            this._transaction = this._connection.BeginTransaction();
        }

        /// <summary>
        /// Does nothing when no transaction is open, e.g. after RollbackTransaction.
        /// </summary>
        public void CommitTransaction()
        {
            this._transaction?.Commit();
            this._transaction = null;
        }

        public void RollbackTransaction()
        {
            this._transaction?.Rollback();
            this._transaction = null;
        }

        public void Dispose()
        {
            this._transaction?.Dispose();
            this._connection.Dispose();
        }

        private SqliteCommand CreateCommand(string sql)
        {
            return new SqliteCommand(sql, this._connection, this._transaction);
        }
    }
}
