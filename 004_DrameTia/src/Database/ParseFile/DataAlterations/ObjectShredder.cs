/*
 * Shred builds or extends a DataTable from a sequence. Items of a DataRow type are imported into a
 * clone of the first row's table, scalar items fill one Value column, and other items fill one
 * column per member, with the member list gathered once per closed type. Columns already in a
 * passed table are reused by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace DrameTia.Database.ParseFile.DataAlterations
{
    /// <summary>
    /// Turns a sequence of objects into a DataTable: a column for each public property and field
    /// of T (a scalar T gives one column named Value). DataRows are copied with their own columns.
    /// </summary>
    public class ObjectShredder<T>
    {
        /// <summary>
        /// Indexed properties are left out, since reading them needs index arguments.
        /// </summary>
        private readonly MemberInfo[] members = typeof(T).GetProperties().Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>().Concat(typeof(T).GetFields()).ToArray();

        public DataTable Shred(IEnumerable<T> source, DataTable table, LoadOption? options)
        {
            if (typeof(DataRow).IsAssignableFrom(typeof(T)))
            {
                foreach (DataRow row in source.Cast<DataRow>())
                {
                    table = table ?? row.Table.Clone();
                    table.ImportRow(row);
                }
                // An empty source with no table given yields a new empty DataTable, not null.
                return table ?? new DataTable();
            }
            table = table ?? new DataTable(typeof(T).Name);
            // A type with no public properties or fields is also treated as scalar, so it still
            // gets a column.
            bool scalar = typeof(T).IsPrimitive || typeof(T) == typeof(string) || members.Length == 0;
            if (scalar && !table.Columns.Contains("Value"))
            {
                // DataColumn takes no Nullable types, so a T of int? gives an Int32 column.
                table.Columns.Add("Value", Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }
            foreach (MemberInfo member in scalar ? new MemberInfo[0] : members)
            {
                if (!table.Columns.Contains(member.Name))
                {
                    Type type = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
                    table.Columns.Add(member.Name, Nullable.GetUnderlyingType(type) ?? type);
                }
            }
            table.BeginLoadData();
            foreach (T item in source)
            {
                // The array matches the table's full width, so columns that belong to no member
                // are left null.
                object[] values = new object[table.Columns.Count];
                if (scalar)
                {
                    values[table.Columns["Value"].Ordinal] = item;
                }
                else
                {
                    foreach (MemberInfo member in members)
                    {
                        object value = member is PropertyInfo p ? p.GetValue(item) : ((FieldInfo)member).GetValue(item);
                        values[table.Columns[member.Name].Ordinal] = value ?? DBNull.Value;
                    }
                }
                if (options.HasValue)
                {
                    table.LoadDataRow(values, options.Value);
                }
                else
                {
                    // Without a LoadOption the row is loaded with its changes accepted.
                    table.LoadDataRow(values, true);
                }
            }
            table.EndLoadData();
            return table;
        }
    }
}
