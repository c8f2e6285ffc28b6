/*
 * Renders each table of a DataSet as text: a "--name--" header, a line of its columns, one line
 * per row, and a blank line. The ToList helpers copy the untyped table and column collections into
 * typed lists for those loops and joins.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace DrameTia.Formatters
{
    internal static class ExtensionMethods
    {
        public static string ToPrettyString(this DataSet ds)
        {
            var sb = new StringBuilder();

            foreach (var dt in ds.Tables.ToList())
            {
                sb.AppendLine("--" + dt.TableName + "--");
                // string.Join calls ToString on each DataColumn, so this line shows what that
                // returns, normally the column name.
                sb.AppendLine(string.Join(" | ", dt.Columns.ToList()));

                foreach (DataRow row in dt.Rows)
                {
                    // A row holding "a" and 3 prints as "a | 3"; DBNull values print as empty
                    // text.
                    sb.AppendLine(string.Join(" | ", row.ItemArray));
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        public static void AddRange(this DataColumnCollection collection, params string[] columns)
        {
            foreach (var column in columns)
            {
                // Columns are added in argument order as string-typed columns; a name already in
                // the collection makes Add throw.
                collection.Add(column);
            }
        }

        public static List<DataTable> ToList(this DataTableCollection collection)
        {
            var list = new List<DataTable>();
            foreach (var element in collection)
            {
                list.Add((DataTable)element);
            }
            return list;
        }

        public static List<DataColumn> ToList(this DataColumnCollection collection)
        {
            var list = new List<DataColumn>();
            foreach (var element in collection)
            {
                list.Add((DataColumn)element);
            }
            return list;
        }
    }
}
