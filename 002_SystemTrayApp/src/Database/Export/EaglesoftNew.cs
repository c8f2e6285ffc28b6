/*
 * Copies every table whose SYSTABLE creator is not 0, minus a fixed skip list, from a SQL Anywhere
 * database into SQLite, then writes a _Table_Structure table that describes the columns, keys and
 * indexes of those same tables. ExportDB lists the tables and pulls each one with SELECT * through
 * DataConnectionNew.ExecuteQuery. DatabaseTools.ToDataTable turns each returned string into a
 * DataTable, and non-empty tables go to SaveDataTableToSQLite. When every table is done,
 * DumpTableStructure lists the tables again. For each one, AppendTableStructure runs four catalog
 * queries and adds the rows to a single shared DataTable made by BuildStructureTable. That table
 * is sorted on two hidden integer columns, those columns are removed, and the result is saved the
 * same way as the data tables.
 */
using PridaNor;
using PridaNor.Helpers;

using SystemTrayApp.Database.Eaglesoft;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SystemTrayApp.Database.Export
{
    /// <summary>
    /// Holds only static methods and no fields, so each run starts fresh. The two passes share
    /// nothing except the skip list, which is written out in both loops.
    /// </summary>
    class EaglesoftNew
    {
        /// <summary>
        /// Method to export Eaglesoft database
        /// </summary>
        public static void ExportDB(bool individualFiles = false)
        {            
            // DumpTableStructure uses the same creator filter, so both passes start from the same
            // table list.
            string strQuery = "SELECT table_name FROM SYSTABLE WHERE creator !=0 ORDER BY table_name";          
            // With a page size of 500, returnResults true and postResults false, the rows come
            // back as a string instead of being posted, and the next lines parse that string.
            string strTables = Eaglesoft.DataConnectionNew.ExecuteQuery(strQuery, 500, "TABLELIST", null, true, false);

            // The value is read from the registry key API/OfficeID. A null value converts to 0,
            // while non-numeric text throws and stops the export before any table is read.
            var OfficeID = Convert.ToInt32(RegistryUtils.GetValue("API", "OfficeID"));
            
            var tableCount = 0;
            System.Data.DataTable dtResults = SystemTrayApp.Database.DatabaseTools.ToDataTable(strTables);

            // This is the integer half of the listed rows, so 301 tables gives 150. tableCount
            // counts only tables that pass the skip filter, so the halfway post fires once 150
            // tables have been handled. If fewer than 151 tables survive the skip filter, it is
            // never posted.
            var dumpMiddle = dtResults.Rows.Count / 2;
            
            //Cycle through each table, query it and save the rows
            foreach (DataRow drTable in dtResults.Rows)
            {
                //Skip tables causing issues
                if (drTable["table_name"].ToString().Contains("daily_") || new[] { "patient_computed", "insurance_claim_answers_detail", "patperio", "operatory_notes", "transactions_header", "accounts_debit_credit_balances", "free_ids", "image_device_settings", "insurance_claim", "insurance_claim_answers", "provider_std_fees", "syscomments", "walkout_patient", "payment_provider", "walkout_statement", "custhrs_chairsandpractices", "satmp_request_profile", "watch_teeth", "payment_patient", "insurance_estimations", "images", "appointment_merge_data", "clinical_exam" }.Contains(drTable["table_name"].ToString()))
                    continue;
                                                                                              
                // Skipped tables never reach this line. The first number therefore counts
                // processed tables only, while the second is the full SYSTABLE count including
                // skipped tables.
                Program.WriteLine($"Processing: '{drTable["table_name"]}'.Table {tableCount.ToString()} of {dtResults.Rows.Count.ToString()}", true, 1);

                if (tableCount == dumpMiddle)
                {
                    // This is posted at most once, because tableCount only grows and equals
                    // dumpMiddle in a single iteration.
                    PridaNor.Http.Post.PostString($"Halfway done with dumping database. Doing {tableCount.ToString()} of {dtResults.Rows.Count.ToString()}");
                }

                // The table name is joined straight into the SQL and is also passed as the result
                // name. 100000 is the page size.
                string tableResults = Eaglesoft.DataConnectionNew.ExecuteQuery("SELECT * FROM " + drTable["table_name"], 100000, drTable["table_name"].ToString(), null, true, false);

                Program.WriteLine($"DEBUG: ExecuteQuery returned. String length: {(tableResults != null ? tableResults.Length.ToString() : "NULL")}", false, 10);
                Program.WriteLine($"DEBUG: tableResults is empty: {string.IsNullOrEmpty(tableResults).ToString()}", false, 10);
                Program.WriteLine($"DEBUG: tableResults equals 'Error': {(tableResults == "Error").ToString()}", false, 10);

                // An empty string and the literal Error status are both treated as failure; any
                // other string is parsed as table data.
                if (!string.IsNullOrEmpty(tableResults) && tableResults != "Error")
                {
                    Program.WriteLine("DEBUG: Attempting ToDataTable conversion...", false, 10);
                    System.Data.DataTable temp = SystemTrayApp.Database.DatabaseTools.ToDataTable(tableResults);
                    
                    if (temp != null)
                    {
                        Program.WriteLine($"DEBUG: ToDataTable succeeded. Rows: {temp.Rows.Count.ToString()}, Columns: {temp.Columns.Count.ToString()}", false, 10);
                    }
                    else
                    {
                        Program.WriteLine($"WARNING: ToDataTable returned null for table: {drTable["table_name"]}", false, 5);
                    }
                    
                    // Tables that parse but have zero rows are not saved, so no SQLite table is
                    // created for them.
                    if (temp != null && temp.Rows.Count > 0)
                    {
                        Program.WriteLine($"DEBUG: Calling SaveDataTableToSQLite for {drTable["table_name"]}", false, 10);
                        SaveDataTableToSQLite(temp, drTable["table_name"].ToString(), individualFiles, OfficeID);
                    }
                    else if (temp != null)
                    {
                        Program.WriteLine($"WARNING: ToDataTable returned empty for table: {drTable["table_name"]}", false, 5);
                    }
                }
                else
                {
                    Program.WriteLine($"WARNING: ExecuteQuery returned empty or error for table: {drTable["table_name"]}. Result: {tableResults ?? "NULL"}", false, 5);
                }
                // This increments even when the query or parse failed, so failed tables still
                // count toward the halfway point.
                tableCount++;
            }
            // The structure pass runs only after the data loop finishes. It queries SYSTABLE again
            // instead of reusing dtResults.
            DumpTableStructure(individualFiles);
        }

        /// <summary>
        /// Method to execute query
        /// </summary>
        /// <param name="conn">SAConnection fed in for execution</param>
        /// <param name="strQuery">String query to feed the Connection</param>
        public static DataTable SybaseExecuteQuery(Sap.Data.SQLAnywhere.SAConnection conn, string strQuery, string tableName, bool saveResults = false, bool individualFiles = false, int OfficeID = 0)
        {
            // Runs one statement on a connection the caller supplies, and
            // DatabaseTools.GenericReader builds the DataTable. tableName, saveResults and
            // individualFiles are passed through to GenericReader.
            try
            {   
                using (DbCommand dbSelectCmd = new Sap.Data.SQLAnywhere.SACommand(strQuery, conn))
                {
                    // Returning inside the using block disposes the command but leaves the
                    // connection open for the caller.
                    return DatabaseTools.GenericReader(dbSelectCmd, tableName, saveResults, null, individualFiles);
                }
            }
            catch (Exception ex)
            {
                // Any failure closes the connection and logs only the message, then falls through
                // to return null, so callers must check for null.
                conn.Close();
                Program.WriteLine(ex.Message, false, 1);
            }
            conn.Close();
            return null;
        }

        /// <summary>
        /// Rebuilds the _Table_Structure sheet on demand to avoid expensive repeated column lookups during table export.
        /// </summary>
        public static void DumpTableStructure(bool individualFiles = false)
        {
            // This uses the same filter as ExportDB, but reads through the private ExecuteQuery,
            // so the result arrives as a DataTable.
            const string tableListSql = "SELECT table_name FROM SYSTABLE WHERE creator != 0 ORDER BY table_name";
            DataTable tableList = ExecuteQuery(tableListSql, "TABLELIST");

            // With no table list nothing is written, not even an empty _Table_Structure.
            if (tableList == null || tableList.Rows.Count == 0)
            {
                Program.WriteLine("No tables returned from SYSTABLE.");
                return;
            }

            var OfficeID = Convert.ToInt32(RegistryUtils.GetValue("API", "OfficeID"));

            int tableCount = 0;
            int dumpMiddle = tableList.Rows.Count / 2;
            // A single table collects rows for every source table, and AppendTableStructure adds
            // to it in place.
            DataTable structureTable = BuildStructureTable();

            foreach (DataRow drTable in tableList.Rows)
            {
                string tableName = drTable["table_name"].ToString();
                if (string.IsNullOrWhiteSpace(tableName))
                    continue;

                // This must match the skip list in ExportDB so the structure rows describe the
                // same tables whose data was saved.
                if (tableName.Contains("daily_") || new[] { "patient_computed", "insurance_claim_answers_detail", "patperio", "operatory_notes", "transactions_header", "accounts_debit_credit_balances", "free_ids", "image_device_settings", "insurance_claim", "insurance_claim_answers", "provider_std_fees", "syscomments", "walkout_patient", "payment_provider", "walkout_statement", "custhrs_chairsandpractices", "satmp_request_profile", "watch_teeth", "payment_patient", "insurance_estimations", "images", "appointment_merge_data", "clinical_exam" }.Contains(tableName))
                    continue;

                Program.WriteLine($"Processing structure for: '{tableName}'. Table {tableCount.ToString()} of {tableList.Rows.Count.ToString()}", true, 1);

                if (tableCount == dumpMiddle)
                {
                    // As in ExportDB, the count covers only non-skipped tables, so this fires at
                    // most once and only if enough tables pass the filter.
                    PridaNor.Http.Post.PostString($"Halfway done with dumping database structure. Doing {tableCount.ToString()} of {tableList.Rows.Count.ToString()}");
                }
                 
                AppendTableStructure(tableName, structureTable);

                tableCount++;
            }

            DataView structureView = structureTable.DefaultView;
            // sort_order orders the rows within each table as TABLE (1), COLUMN (2), PRIMARY_KEY
            // (3), INDEX (4) and FOREIGN_KEY (5). The integer ordinal keeps position 10 after
            // position 2, which the string ordinal_position column would put first.
            structureView.Sort = "table_name ASC, sort_order ASC, ordinal_position_int ASC, record_name ASC";
            // ToTable copies the rows in view order into a new DataTable, which replaces the
            // unsorted one.
            structureTable = structureView.ToTable();

            // The two helper columns exist only for sorting. Dropping them leaves the saved table
            // with the 15 string columns.
            if (structureTable.Columns.Contains("sort_order"))
                structureTable.Columns.Remove("sort_order");

            if (structureTable.Columns.Contains("ordinal_position_int"))
                structureTable.Columns.Remove("ordinal_position_int");

            Program.WriteLine($"Finished building _Table_Structure with {structureTable.Rows.Count.ToString()} rows.");
            // The structure table is saved through the same path as the data tables, so a save
            // error is only logged.
            SaveDataTableToSQLite(structureTable, "_Table_Structure", individualFiles, OfficeID);
        }

        /// <summary>
        /// Creates the standard Eaglesoft table-structure audit table shape.
        /// </summary>
        private static DataTable BuildStructureTable()
        {
            // Each record type fills only its own fields, and the fields it leaves unset stay
            // DBNull. For example, a TABLE row has no column_name or data_type.
            var structureTable = new DataTable("_Table_Structure");
            structureTable.Columns.Add("table_name", typeof(string));
            structureTable.Columns.Add("record_type", typeof(string));
            structureTable.Columns.Add("record_name", typeof(string));
            structureTable.Columns.Add("ordinal_position", typeof(string));
            structureTable.Columns.Add("column_name", typeof(string));
            structureTable.Columns.Add("data_type", typeof(string));
            structureTable.Columns.Add("width", typeof(string));
            structureTable.Columns.Add("scale", typeof(string));
            structureTable.Columns.Add("nulls", typeof(string));
            structureTable.Columns.Add("default_value", typeof(string));
            structureTable.Columns.Add("is_unique", typeof(string));
            structureTable.Columns.Add("index_category", typeof(string));
            structureTable.Columns.Add("referenced_table", typeof(string));
            structureTable.Columns.Add("referenced_column", typeof(string));
            structureTable.Columns.Add("definition", typeof(string));
            structureTable.Columns.Add("sort_order", typeof(int));
            structureTable.Columns.Add("ordinal_position_int", typeof(int));

            return structureTable;
        }

        /// <summary>
        /// Gathers all key metadata for a single table and appends the normalized rows
        /// to the shared structure table.
        /// </summary>
        private static void AppendTableStructure(string tableName, DataTable structureTable)
        {
            // Doubling single quotes lets a name that contains a quote sit inside the quoted SQL
            // literals below.
            string escapedTableName = tableName.Replace("'", "''");
            // The TABLE row is added first, so it is present even if all four queries below return
            // null.
            AddTableRecord(structureTable, tableName);

            // default is quoted because it is a keyword. Columns come back in column_id order.
            string columnsSql = $@"SELECT 
                    t.table_name,
                    c.column_id,
                    c.column_name,
                    c.domain_name AS data_type,
                    c.width,
                    c.scale,
                    c.nulls,
                    c.""default"" AS default_value
                  FROM systable t
                  JOIN syscolumn c
                    ON t.table_id = c.table_id
                  WHERE t.table_name = '{escapedTableName}'
                  ORDER BY c.column_id";

            // A null result skips the COLUMN rows without any log message; the other three queries
            // still run.
            DataTable columnsTable = ExecuteQuery(columnsSql, $"STRUCT_COLUMNS_{tableName}");
            if (columnsTable != null)
            {
                foreach (DataRow rowValue in columnsTable.Rows)
                {
                    DataRow row = structureTable.NewRow();
                    row["table_name"] = tableName;
                    row["record_type"] = "COLUMN";
                    row["record_name"] = rowValue["column_name"].ToString();
                    row["ordinal_position"] = rowValue["column_id"].ToString();
                    // SafeInt turns a missing or non-numeric id into 0, so the later sort never
                    // fails on this column.
                    row["ordinal_position_int"] = SafeInt(rowValue["column_id"]);
                    row["sort_order"] = 2;
                    row["column_name"] = rowValue["column_name"].ToString();
                    row["data_type"] = rowValue["data_type"].ToString();
                    row["width"] = rowValue["width"].ToString();
                    row["scale"] = rowValue["scale"].ToString();
                    row["nulls"] = rowValue["nulls"].ToString();
                    row["default_value"] = rowValue["default_value"].ToString();
                    row["definition"] = BuildColumnDefinition(rowValue);
                    structureTable.Rows.Add(row);
                }
            }

            // Only index_category 1 entries are read here, and they are recorded as PRIMARY_KEY. A
            // multi-column key gives one row per column, in sequence order.
            string primaryKeySql = $@"SELECT 
                    t.table_name,
                    i.index_name AS primary_key_name,
                    c.column_name,
                    ic.sequence
                  FROM systable t
                  JOIN sysindex i
                    ON t.table_id = i.table_id
                  JOIN sysidxcol ic
                    ON i.table_id = ic.table_id
                   AND i.index_id = ic.index_id
                  JOIN syscolumn c
                    ON ic.table_id = c.table_id
                   AND ic.column_id = c.column_id
                  WHERE t.table_name = '{escapedTableName}'
                    AND i.index_category = 1
                  ORDER BY i.index_name, ic.sequence";

            DataTable primaryKeyTable = ExecuteQuery(primaryKeySql, $"STRUCT_PK_{tableName}");
            if (primaryKeyTable != null)
            {
                foreach (DataRow rowValue in primaryKeyTable.Rows)
                {
                    DataRow row = structureTable.NewRow();
                    row["table_name"] = tableName;
                    row["record_type"] = "PRIMARY_KEY";
                    row["record_name"] = rowValue["primary_key_name"].ToString();
                    row["ordinal_position"] = rowValue["sequence"].ToString();
                    row["ordinal_position_int"] = SafeInt(rowValue["sequence"]);
                    row["sort_order"] = 3;
                    row["column_name"] = rowValue["column_name"].ToString();
                    // For example, key pk_x over column id gives PRIMARY KEY pk_x (id). Each
                    // column of a composite key gets its own definition row.
                    row["definition"] = $"PRIMARY KEY {rowValue["primary_key_name"]} ({rowValue["column_name"]})";
                    structureTable.Rows.Add(row);
                }
            }

            // This query has no index_category filter, so every index of the table is listed,
            // including the one already recorded as PRIMARY_KEY.
            string indexSql = $@"SELECT 
                    t.table_name,
                    i.index_name,
                    i.""unique"" AS is_unique,
                    i.index_category,
                    c.column_name,
                    ic.sequence
                  FROM systable t
                  JOIN sysindex i
                    ON t.table_id = i.table_id
                  JOIN sysidxcol ic
                    ON i.table_id = ic.table_id
                   AND i.index_id = ic.index_id
                  JOIN syscolumn c
                    ON ic.table_id = c.table_id
                   AND ic.column_id = c.column_id
                  WHERE t.table_name = '{escapedTableName}'
                  ORDER BY i.index_name, ic.sequence";

            DataTable indexTable = ExecuteQuery(indexSql, $"STRUCT_IDX_{tableName}");
            if (indexTable != null)
            {
                foreach (DataRow rowValue in indexTable.Rows)
                {
                    DataRow row = structureTable.NewRow();
                    row["table_name"] = tableName;
                    row["record_type"] = "INDEX";
                    row["record_name"] = rowValue["index_name"].ToString();
                    row["ordinal_position"] = rowValue["sequence"].ToString();
                    row["ordinal_position_int"] = SafeInt(rowValue["sequence"]);
                    row["sort_order"] = 4;
                    row["column_name"] = rowValue["column_name"].ToString();
                    row["is_unique"] = rowValue["is_unique"].ToString();
                    row["index_category"] = rowValue["index_category"].ToString();
                    // An is_unique value of Y or 1 adds the UNIQUE prefix, as in UNIQUE INDEX
                    // ix_name (name). Any other value gives a plain INDEX.
                    row["definition"] = ((rowValue["is_unique"].ToString() == "Y" || rowValue["is_unique"].ToString() == "1" ? "UNIQUE " : "") + $"INDEX {rowValue["index_name"]} ({rowValue["column_name"]})");
                    structureTable.Rows.Add(row);
                }
            }

            // The filter is on the referencing table, so each table lists only the keys it holds
            // toward other tables, not keys other tables hold toward it. role is used as the key
            // name.
            string foreignKeySql = $@"SELECT
                    ft.table_name AS foreign_table_name,
                    fk.role AS foreign_key_name,
                    fc.column_name AS foreign_column_name,
                    pt.table_name AS primary_table_name,
                    pc.column_name AS primary_column_name,
                    fkc.sequence
                  FROM sysforeignkey fk
                  JOIN systable ft
                    ON fk.foreign_table_id = ft.table_id
                  JOIN systable pt
                    ON fk.primary_table_id = pt.table_id
                  JOIN sysfkey fkc
                    ON fk.foreign_table_id = fkc.foreign_table_id
                   AND fk.primary_table_id = fkc.primary_table_id
                   AND fk.foreign_key_id = fkc.foreign_key_id
                  JOIN syscolumn fc
                    ON fkc.foreign_table_id = fc.table_id
                   AND fkc.foreign_column_id = fc.column_id
                  JOIN syscolumn pc
                    ON fkc.primary_table_id = pc.table_id
                   AND fkc.primary_column_id = pc.column_id
                  WHERE ft.table_name = '{escapedTableName}'
                  ORDER BY fk.role, fkc.sequence";

            DataTable foreignKeyTable = ExecuteQuery(foreignKeySql, $"STRUCT_FK_{tableName}");
            if (foreignKeyTable != null)
            {
                foreach (DataRow rowValue in foreignKeyTable.Rows)
                {
                    DataRow row = structureTable.NewRow();
                    row["table_name"] = tableName;
                    row["record_type"] = "FOREIGN_KEY";
                    row["record_name"] = rowValue["foreign_key_name"].ToString();
                    row["ordinal_position"] = rowValue["sequence"].ToString();
                    row["ordinal_position_int"] = SafeInt(rowValue["sequence"]);
                    row["sort_order"] = 5;
                    row["column_name"] = rowValue["foreign_column_name"].ToString();
                    row["referenced_table"] = rowValue["primary_table_name"].ToString();
                    row["referenced_column"] = rowValue["primary_column_name"].ToString();
                    // For example, column pat_id referencing patient.id gives FOREIGN KEY role
                    // (pat_id) REFERENCES patient (id), with one row per column pair.
                    row["definition"] = $"FOREIGN KEY {rowValue["foreign_key_name"]} ({rowValue["foreign_column_name"]}) REFERENCES {rowValue["primary_table_name"]} ({rowValue["primary_column_name"]})";
                    structureTable.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Adds the table-level summary row for a single Eaglesoft table.
        /// </summary>
        private static void AddTableRecord(DataTable structureTable, string tableName)
        {
            // sort_order 1 and ordinal_position_int 0 keep this row ahead of every other row of
            // the same table after sorting.
            var row = structureTable.NewRow();
            row["table_name"] = tableName;
            row["record_type"] = "TABLE";
            row["record_name"] = tableName;
            row["sort_order"] = 1;
            row["ordinal_position_int"] = 0;
            row["definition"] = $"TABLE {tableName}";
            structureTable.Rows.Add(row);
        }

        /// <summary>
        /// Converts a syscolumn row into a readable column definition string.
        /// </summary>
        private static string BuildColumnDefinition(DataRow row)
        {
            string columnName = row["column_name"].ToString();
            string dataType = row["data_type"].ToString();
            string width = row["width"].ToString();
            string scale = row["scale"].ToString();
            string nulls = row["nulls"].ToString();
            string defaultValue = row["default_value"].ToString();

            string typeDefinition = dataType;
            // Width is appended whenever it is non-blank, whatever the data type.
            if (!string.IsNullOrWhiteSpace(width))
            {
                typeDefinition += $"({width}";
                // A scale of 0 is left out, so width 20 with scale 0 gives (20), and width 10 with
                // scale 2 gives (10,2).
                if (!string.IsNullOrWhiteSpace(scale) && scale != "0")
                    typeDefinition += $",{scale}";
                typeDefinition += ")";
            }

            // Any nulls value other than Y is written as NOT NULL, and a blank default adds
            // nothing. For example, amount, numeric, 10, 2, N with an empty default gives amount
            // numeric(10,2) NOT NULL.
            return $"{columnName} {typeDefinition}{(nulls == "Y" ? " NULL" : " NOT NULL")}{(string.IsNullOrWhiteSpace(defaultValue) ? "" : $" DEFAULT {defaultValue}")}";
        }

        /// <summary>
        /// Safely parses numeric metadata values returned as strings from Eaglesoft.
        /// </summary>
        private static int SafeInt(object value)
        {
            // Convert.ToString turns null or DBNull into an empty string, which fails TryParse
            // like any non-numeric text and yields 0. The string "12" yields 12.
            return int.TryParse(Convert.ToString(value), out int parsed) ? parsed : 0;
        }

        /// <summary>
        /// Saves table to sqlite database
        /// </summary>
        private static void SaveDataTableToSQLite(DataTable dt, string tableName, bool individualFiles, int officeId)
        {            
            Program.WriteLine($"Saving {tableName} with {dt.Rows.Count.ToString()} rows.");
            Program.WriteLine($"DEBUG: individualFiles={individualFiles.ToString()}, Config.InstallPath={Config.InstallPath}, Config.DbBackupType={Config.DbBackupType}", false, 10);
            
            try
            {
                // replaceIfExists is false, and individualFiles decides whether the table goes to
                // its own file. The returned flag is only logged.
                bool result = SQLiteStorage.ImportDataToSQLiteDatabase(tableName, dt, replaceIfExists: false, saveToIndividualFile: individualFiles);
                Program.WriteLine($"DEBUG: ImportDataToSQLiteDatabase returned: {result.ToString()}", false, 10);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so one failed table does not stop the
                // remaining tables or the structure pass.
                Program.WriteLine($"Error saving {tableName} to SQLite: {ex.Message}");
                Program.WriteLine($"DEBUG: Stack trace: {ex.StackTrace}", false, 5);
            }
        }

        /// <summary>
        /// Method to execute query
        /// </summary>
        /// <param name="strQuery">String query to run against the Eaglesoft database</param>
        /// <param name="tableName">Name of the table the results are returned in</param>
        private static DataTable ExecuteQuery(string strQuery, string tableName, bool saveResults = false,  bool nonQuery = false, bool individualFiles = false, int OfficeID = 0)
        {
            // Asks for the results as a string with page size 100000, passes nonQuery through, and
            // parses the string into a DataTable.
            return SystemTrayApp.Database.DatabaseTools.ToDataTable(Eaglesoft.DataConnectionNew.ExecuteQuery(strQuery,100000, tableName, null, true, false, nonQuery));
        }
    }
}
