/*
 * Turns query results into DataTables with all-string columns and turns DataRows into
 * name-to-string dictionaries. GenericReader runs the command, hands the open reader and its
 * schema to QueryToDataTable, can save the result to SQLite, and returns null after logging any
 * failure. QueryToDataTable makes one string column per schema row and copies each record, writing
 * byte arrays as hex text. ArrayToDictionary uses the GetColumn extension to key each cell by its
 * column name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DrameTia.Database.ParseFile;

namespace DrameTia.Database.Export
{
    public class DatabaseTools
    {
        /// <summary>
        /// Helper function to open database, query then close datafile
        /// SHOULD ONLY BE USED WHEN EXPORTING DATA FROM SPECIFIC PMS'S
        /// </summary>
        public static DataTable GenericReader(DbCommand com, string tableName, bool saveResults = false, DataTable rawData = null, bool individualFiles = false)
        {
            IDataReader reader = null;
            try
            {
                if (rawData == null)
                {
                    // A timeout of 0 lets the command wait with no time limit.
                    com.CommandTimeout = 0;
                    using (DbDataReader rdr = com.ExecuteReader())
                    {
                        // The whole result set is read inside the using block, before the reader
                        // is disposed.
                        reader = rdr;
                        var schemaTable = reader.GetSchemaTable();
                        rawData = QueryToDataTable(reader, schemaTable);
                    }
                    // Saving happens only after the full read succeeds, so a failed query writes
                    // nothing.
                    if (saveResults)
                    {
                        SQLiteStorage.ImportDataToSQLiteDatabase(tableName, rawData, false, individualFiles);
                    }
                }

                return rawData;
            }
            catch (iAnywhere.Data.SQLAnywhere.SAException e)
            {
                Program.WriteLine("Problem with GenericReader for " + tableName + ", Message:  " + e.Message, true, 2);
                Program.WriteLine("Problem with GenericReader, StackTrace: " + e.StackTrace, true, 2);
            }
            catch (Exception e)
            {
                Program.WriteLine("Problem with GenericReader for " + tableName + ", Message:  " + e.Message, true, 2);
                Program.WriteLine("Problem with GenericReader, StackTrace: " + e.StackTrace, true, 2);
            }
            return null;
        }

        /// <summary>
        /// Convert raw database rows to a datatable
        /// </summary>
        public static DataTable QueryToDataTable(IDataReader reader, DataTable dtSchema)
        {
            List<DataColumn> listCols = new List<DataColumn>();
            DataTable tbl = new DataTable();

            // With a null schema no columns are created, so each record read becomes an empty row.
            if (dtSchema != null)
            {
                foreach (DataRow drow in dtSchema.Rows)
                {
                    string columnName = Convert.ToString(drow["ColumnName"]);
                    DataColumn column = new DataColumn(columnName, typeof(string));

                    column.Unique = false;
                    // AllowDBNull lets DBNull cells from the reader be stored.
                    column.AllowDBNull = true;// allow NULL so reader won't throw conversion error
                    column.AutoIncrement = false;

                    listCols.Add(column);
                    tbl.Columns.Add(column);
                }
            }
            while (reader.Read())
            {
                DataRow dataRow = tbl.NewRow();

                for (int i = 0, l = listCols.Count; i < l; i++)
                {
                    if (reader[i].GetType() == typeof(byte[]))
                    {
                        // For example, the bytes 0x0A and 0xFF become "0A-FF" from BitConverter
                        // and then "0AFF".
                        dataRow[listCols[i]] = BitConverter.ToString((byte[])reader[i]).Replace("-", "");
                    }
                    else
                    {
                        dataRow[listCols[i]] = reader[i];
                    }
                }

                tbl.Rows.Add(dataRow);
            }

            return tbl;
        }
        /// <summary>
        /// Each row in pageData must be a DataRow. Column names in a DataTable are unique, so Add
        /// does not throw on duplicates, and DBNull cells turn into empty strings through ToString.
        /// </summary>
        public static ArrayList ArrayToDictionary(IEnumerable pageData, int currentIndex, int pageSize, string specialFlags)
        {
            ArrayList resultList = new ArrayList();
            foreach (DataRow row in pageData)
            {
                Dictionary<string, string> preparedRow = new Dictionary<string, string>();
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    preparedRow.Add(row.GetColumn(i), row.ItemArray[i].ToString());
                }
                resultList.Add(preparedRow);
            }
            return resultList;
        }

    }
    internal static class DataRowExtensions
    {
        /// <summary>
        /// Looks up the name of the column at this ordinal in the row's own table.
        /// </summary>
        public static string GetColumn(this DataRow Row, int Ordinal)
        {
            return Row.Table.Columns[Ordinal].ColumnName;
        }
    }
}
