/*
 * Wraps a DataTable as a matrix whose rows are keyed by a value of type T. SetColumnAsPrimaryKey
 * makes a key column, and rows are then added, looked up, updated and removed by key. Every lookup
 * goes through TryFindRowByKey, which turns a missing key, a missing primary key or a thrown
 * exception into false. The key column must be the one named by Constants.MLRootsMatrixColumnName,
 * because AddNewRowToMatrix writes the key there while lookups use the primary key. ToString
 * renders the whole table as fixed-width text.
 */
using NGAV.Const;
using NGAV.Core.Reporting;
using System;
using System.Data;
using System.Text;
using System.Diagnostics;

namespace NGAV.Helpers
{

    public class DataTableMatrix<T> : DataTable
    {
        private static Type _source = typeof(DataTableMatrix<T>);

        public DataTableMatrix(string matrixName) : base(matrixName)
        { }

        public void SetColumnAsPrimaryKey(DataColumn keyColumn)
        {
            // Setting DataType to T lets Rows.Find compare the key argument directly. A column's
            // type cannot be changed once it holds data, so this must run before rows are added.
            keyColumn.DataType=typeof(T);
            keyColumn.Unique = true;
            PrimaryKey = new DataColumn[] { keyColumn };
        }
        public bool TryFindRowByKey(T key, out DataRow rootRow)
        {
            rootRow = null;
            try
            {
                // Rows.Find throws when the table has no primary key, so that case is answered
                // before the call.
                if (PrimaryKey.Length == 0)
                {
                    return false;
                }
                rootRow = Rows.Find(key);
                //if key is not found in matrix function will return null and avoid exception
                return (rootRow != null);
            }
            catch (Exception ex)
            {
                // Any exception is reported to telemetry and ends as false, so callers only ever
                // see a boolean.
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception,
                    string.Format("Failed to find row in matrix. key: {0}",key));
            }
            return false;
        }
        public DataRow AddNewRowToMatrix(T key)
        {
            // With a primary key set, Rows.Add throws when the key already exists, so duplicates
            // are refused rather than merged.
            DataRow newRow = NewRow();
            newRow[Constants.MLRootsMatrixColumnName] = key;
            Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Writes the same value into each named column; an unknown column name throws from the
        /// DataRow indexer.
        /// </summary>
        public void UpdateValuesInRow<V>(DataRow rootRow, System.Collections.Generic.IEnumerable<string> columns,V Value)
        {
            foreach (var columnName in columns)
            {
                rootRow[columnName] = Value;
            }
        }
        public void UpdateValuesInRow<V>(T rowKey, System.Collections.Generic.IEnumerable<string> columns, V Value)
        {
            DataRow rootRow;
            // An absent key makes this a silent no-op rather than an error.
            if (!TryFindRowByKey(rowKey, out rootRow))
                return;
            UpdateValuesInRow(rootRow, columns, Value);
        }
        public void RemoveRowFromMatrix(T rowKeyToRemove)
        {
            DataRow rootRow;
            if (!TryFindRowByKey(rowKeyToRemove, out rootRow))
                return;
            Rows.Remove(rootRow);
        }

        public override string ToString()
        {
            return PrintMatrix();
        }

        private string PrintMatrix()
        {
            StringBuilder sb = new StringBuilder();
            int rows = Rows.Count;
            int cols = Columns.Count;

            sb.AppendLine($"--- ({TableName}) ---");

            // Print header
            for (int i = 0; i < Columns.Count; i++)
            {
                // Truncate column name if needed
                string colName = Columns[i].ToString();
                // Header names are cut to 20 characters with no marker, unlike cells.
                if (colName.Length > 20)
                {
                    colName = colName.Substring(0, 20);
                }
                sb.Append($"{colName,-20} | "); // 20 chars wide
            }
            sb.Append(Environment.NewLine);

            // Print separator
            for (int i = 0; i < Columns.Count; i++)
            {
                // 21 dashes plus "|-" is 23 characters, the same width as a 20-wide field followed
                // by " | ", so separators line up with the columns.
                sb.Append("---------------------|-");
            }
            sb.Append(Environment.NewLine);

            // Print rows
            for (int r = 0; r < rows; r++)
            {
                DataRow row = Rows[r];
                for (int c = 0; c < cols; c++)
                {
                    // Truncate and format cell value
                    string cell = row[c].ToString();
                    if (cell.Length > 20)
                    {
                        // Cells over 20 characters keep 17 plus "...", exactly 20: a 25-character
                        // path prints its first 17 characters and the dots.
                        cell = cell.Substring(0, 17) + "...";
                    }

                    sb.Append($"{cell,-20} | ");
                }
                sb.Append(Environment.NewLine);
            }

            // Print final separator
            for (int i = 0; i < Columns.Count; i++)
            {
                sb.Append("---------------------|-");
            }
            sb.Append(Environment.NewLine);

            // Debug.WriteLine is compiled only into DEBUG builds, so release builds just return
            // the text.
            Debug.WriteLine(sb);

            return sb.ToString();
        }
    }
}
