using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace DrameTia.Database.ParseFile
{
    /// <summary>
    /// Keeps tables in the local SQLite store, Database.sqlite in the working folder (the file ETL
    /// reads its resume offsets from). Every column is stored as text.
    /// </summary>
    public static class SQLiteStorage
    {
        public static string DatabaseFile = "Database.sqlite";

        /// <summary>
        /// Saves the rows as the table of that name. With replaceIfExists an existing table is
        /// replaced, else the rows are added to it. individualFiles keeps the table in a file of
        /// its own, tableName.sqlite. A table without columns (an empty result) stores nothing.
        /// </summary>
        public static void ImportDataToSQLiteDatabase(string tableName, DataTable data, bool replaceIfExists = true, bool individualFiles = false)
        {
            if (data == null || data.Columns.Count == 0) return;
            string file = individualFiles ? tableName + ".sqlite" : DatabaseFile;
            using (var conn = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    string table = Quote(tableName);
                    string[] columns = data.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName)).ToArray();
                    if (replaceIfExists)
                    {
                        Run(conn, "DROP TABLE IF EXISTS " + table);
                    }
                    Run(conn, "CREATE TABLE IF NOT EXISTS " + table + " (" + string.Join(", ", columns.Select(c => c + " TEXT")) + ")");
                    using (var insert = new SQLiteCommand("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES ("
                        + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", conn))
                    {
                        for (int i = 0; i < columns.Length; i++)
                        {
                            insert.Parameters.Add(new SQLiteParameter("@p" + i));
                        }
                        foreach (DataRow row in data.Rows)
                        {
                            for (int i = 0; i < columns.Length; i++)
                            {
                                insert.Parameters[i].Value = row[i] == DBNull.Value ? null : row[i].ToString();
                            }
                            insert.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Saves the key columns of the rows, with their OffsetValue where the rows have one, as the
        /// index table indexName, replacing the last one.
        /// </summary>
        public static void SaveIndex(DataTable data, string indexName, params string[] keys)
        {
            string[] columns = keys.Concat(data.Columns.Contains("OffsetValue") && !keys.Contains("OffsetValue") ? new[] { "OffsetValue" } : new string[0]).ToArray();
            ImportDataToSQLiteDatabase(indexName, new DataView(data).ToTable(false, columns), true);
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static void Run(SQLiteConnection conn, string sql)
        {
            using (var command = new SQLiteCommand(sql, conn))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
