using System;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Schema changes for the LINQ to SQL entity T, for database upgrades.
    /// </summary>
    public static class SQLDBHelper
    {
        public static bool TableExists<T>(DbConnection connection)
        {
            try
            {
                Execute(connection, string.Format("SELECT COUNT(*) FROM [{0}] WHERE 1 = 0", GetTable<T>().TableName));
                return true;
            }
            catch (DbException)
            {
                return false;
            }
        }

        public static void CreateTable<T>(DbConnection connection)
        {
            MetaTable table = GetTable<T>();
            var columns = table.RowType.PersistentDataMembers.Select(m =>
                string.Format("[{0}] {1}{2}", m.MappedName, m.DbType ?? GetSqlType(m.Type), m.CanBeNull ? "" : " NOT NULL"));
            var keys = table.RowType.IdentityMembers.Select(m => "[" + m.MappedName + "]");
            Execute(connection, string.Format("CREATE TABLE [{0}] ({1}, CONSTRAINT [PK_{0}] PRIMARY KEY ({2}))",
                table.TableName, string.Join(", ", columns), string.Join(", ", keys)));
        }

        public static void AddColumn<T>(DbConnection connection, string columnName, string sqlType)
        {
            Execute(connection, string.Format("ALTER TABLE [{0}] ADD [{1}] {2}", GetTable<T>().TableName, columnName, sqlType));
        }

        private static MetaTable GetTable<T>()
        {
            return new AttributeMappingSource().GetModel(typeof(DataContext)).GetTable(typeof(T));
        }

        private static string GetSqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum || type == typeof(int)) return "Int";
            if (type == typeof(long)) return "BigInt";
            if (type == typeof(bool)) return "Bit";
            if (type == typeof(DateTime)) return "DateTime";
            if (type == typeof(ulong)) return "Decimal(20)";
            if (type == typeof(Binary) || type == typeof(byte[])) return "VarBinary(8000)";
            return "NVarChar(4000)";
        }

        private static void Execute(DbConnection connection, string sql)
        {
            bool opened = connection.State == ConnectionState.Closed;
            if (opened)
            {
                connection.Open();
            }
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
    }
}
