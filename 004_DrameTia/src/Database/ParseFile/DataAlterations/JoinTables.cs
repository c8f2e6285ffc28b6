/*
 * Builds ADO.NET DataTables in memory. JoinDataTables forms an inner join of two tables from
 * caller-supplied row predicates. ToDataTable turns a list of objects into a table with one column
 * per public instance property, and BaseType unwraps Nullable types so DataColumn can accept them.
 * Errors in ToDataTable and BaseType are logged through Program.WriteLine rather than thrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace DrameTia.Database.ParseFile.DataAlterations
{

    public static class JoinTables
    {
        /// <summary>
        /// A nested-loop inner join: each t1 row is paired with every t2 row for which all
        /// predicates return true. With no predicates every pair matches, giving a cross product,
        /// and t1 rows with no match are dropped. The predicates run once per pair of rows.
        /// </summary>
        public static DataTable JoinDataTables(DataTable t1, DataTable t2, params Func<DataRow, DataRow, bool>[] joinOn)
        {
           

            DataTable result = new DataTable();
            foreach (DataColumn col in t1.Columns)
            {
                // This sets AllowDBNull on the input tables' own columns, not only on the
                // result's.
                col.AllowDBNull = true;
                // Columns are matched by name, and t1's columns come first. A name shared by both
                // tables keeps t1's type and gets a single column.
                if (result.Columns[col.ColumnName] == null)
                    result.Columns.Add(col.ColumnName, col.DataType);
            }
            foreach (DataColumn col in t2.Columns)
            {
                col.AllowDBNull = true;
                if (result.Columns[col.ColumnName] == null)
                    result.Columns.Add(col.ColumnName, col.DataType);
            }

            foreach (DataRow row1 in t1.Rows)
            {



                // Where is lazy, so the predicates run only as the loop below enumerates the
                // matches.
                var joinRows = t2.AsEnumerable().Where(row2 =>
                {
                    foreach (var parameter in joinOn)
                    {
                        if (!parameter(row1, row2)) return false;
                    }
                    return true;
                });



                foreach (DataRow fromRow in joinRows)
                {
                    DataRow insertRow = result.NewRow();
                    foreach (DataColumn col1 in t1.Columns)
                    {
                        col1.AllowDBNull = true;
                        insertRow[col1.ColumnName] = row1[col1.ColumnName];
                    }
                    // The t2 columns are copied after the t1 columns, so for a shared column name
                    // the t2 value replaces the t1 value.
                    foreach (DataColumn col2 in t2.Columns)
                    {
                        col2.AllowDBNull = true;
                        insertRow[col2.ColumnName] = fromRow[col2.ColumnName];
                    }
                    result.Rows.Add(insertRow);
                }
            }
            return result;
        }


        /// <summary>
        /// The table is named after T. Column order and value order both follow the same
        /// GetProperties array, so each value lands in the column for its property.
        /// </summary>
        public static DataTable ToDataTable<T>(List<T> l_oItems)
        {

            try
            {
                DataTable oDataTable = new DataTable(typeof(T).Name);
                object[] a_oValues;
                int i;

                //#### Collect the a_oProperties of the passed T list
                PropertyInfo[] a_oProperties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                //#### Bulid up the columns of the DataTable
                foreach (PropertyInfo oProperty in a_oProperties)
                {
                    // A property whose column cannot be added is logged and gets no column.
                    try { oDataTable.Columns.Add(oProperty.Name, BaseType(oProperty.PropertyType)); }
                    catch (Exception ex)
					{
						Program.WriteLine(ex.Message, false);
					}
				}

                //#### Traverse the l_oItems
                foreach (T oItem in l_oItems)
                {
                    try
                    {
                        // Each item gets a new array with one slot per property. A row that fails
                        // to read or add is logged and skipped, and the loop goes on.
                        a_oValues = new object[a_oProperties.Length];
                        for (i = 0; i < a_oProperties.Length; i++)
                        {
                            a_oValues[i] = a_oProperties[i].GetValue(oItem, null);
                        }

                        oDataTable.Rows.Add(a_oValues);
                    }
                    catch (Exception ex)
					{
						Program.WriteLine(ex.Message, false);
					}
				}
                //#### Return the table

				
                return oDataTable;
            }
            catch (Exception ex)
			{
				// Failures outside the per-column and per-row handlers, such as a null list, end
				// here and give null.
				Program.WriteLine(ex.Message, false);
				return null;
            }
        }

        /// <summary>
        /// Returns the underlying type for a Nullable value type, such as int for int?, because
        /// DataColumn does not accept Nullable types. Any other type, or null, comes back
        /// unchanged.
        /// </summary>
        public static Type BaseType(Type oType)
        {
            try
            {
                if (oType != null && oType.IsValueType && oType.IsGenericType && (oType.GetGenericTypeDefinition() == typeof(Nullable<>)))
                {
                    return Nullable.GetUnderlyingType(oType);
                }
                return oType;
            }
            catch (Exception ex)
            {
				Program.WriteLine(ex.Message, false);
				return oType;
            }
        }
    }

}
