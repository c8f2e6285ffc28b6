/*
 * Holds row helpers used when turning query results into output. ManipulateData walks a DataRow
 * column by column, applies a rewrite chosen by a flag string, and gathers each column name with
 * its text value. DataTableToString joins one column of a table into a comma-separated string.
 * GetColumn maps a column position to its name. SqlText.Escape prepares a value to sit inside a
 * single-quoted SQL literal, as the PracticeWorks queries use it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Quartz;
using DrameTia.Jobs;

namespace DrameTia.Database
{
    public class SpecialDataHandling
    {
        /// <summary>
        /// Changes are written back into the row itself, so the caller's DataRow is altered too.
        /// Each column is added to the result after its rewrite, in column order. Column names in a
        /// DataTable are unique, so Add never meets a duplicate key. An unknown flag leaves every
        /// value as it is.
        /// </summary>
        public static Dictionary<string, string> ManipulateData(DataRow row, string specialFlags)
        {
            Dictionary<string, string> rowOutgoing = new Dictionary<string, string>();

            for (int Ordinal = 0; Ordinal < row.ItemArray.Length; Ordinal++)
            {
                try
                {
                    if (specialFlags == "opendentalAppointments")
                    {
                        // Runs only when the loop reaches end_at, and rewrites start_at as well,
                        // in the output too when start_at came first in column order.
                        if (row.GetColumn(Ordinal) == "end_at")
                        {
                            // The end time is derived from the length of the end_at text: each
                            // character adds five minutes to start_at. For example, a start of
                            // 08:00 and an end_at of six characters gives 08:30.
                            var start = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = start.ToString("yyyy-MM-dd HH:mm:ss");
                            row["end_at"] = start.AddMinutes((row["end_at"].ToString().Length * 5)).ToString("yyyy-MM-dd HH:mm:ss");
                            if (rowOutgoing.ContainsKey("start_at")) rowOutgoing["start_at"] = row["start_at"].ToString();
                        }
                    }
                    else if (specialFlags == "pelneroProviders")
                    {
                        // Keeps the first six characters of the color. A value of one to five
                        // characters makes Substring throw; the outer catch logs it and the column
                        // goes out unchanged.
                        if (row.GetColumn(Ordinal) == "color" && row["color"].ToString().Length > 0)
                        {
                            string NewColor = row["color"].ToString().Substring(0, 6);
                            row["color"] = NewColor;
                        }
                    }
                    else if (specialFlags == "pelneroNewPatients")
                    {
                        try
                        {
                            if (row.GetColumn(Ordinal) == "phone")
                            {
                                // The field holds two lines: the first is taken as phone, the
                                // second as email. Without a newline the match fails and the value
                                // stays as it is.
                                string regex = @"(.*)\n(.*)";
                                Match Email = Regex.Match(row["phone"].ToString(), regex);
                                if (Email.Success) row["phone"] = Email.Groups[1].Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.WriteLine("Error matching new patient phone: " + ex.Message);
                        }
                        try
                        {
                            if (row.GetColumn(Ordinal) == "email")
                            {
                                // Same pattern as the phone field, but keeps the second line.
                                // "A\nB" in email becomes "B", just as "A\nB" in phone becomes
                                // "A".
                                string regex = @"(.*)\n(.*)";
                                Match Email = Regex.Match(row["email"].ToString(), regex);
                                if (Email.Success) row["email"] = Email.Groups[2].Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.WriteLine("Error matching new patient email: " + ex.Message);
                        }
                    }
                    else if (specialFlags == "practiceworksAppointments")
                    {
                        if (row.GetColumn(Ordinal) == "end_at")
                        {
                            var end = DateTime.Parse(row["end_at"].ToString());
                            row["end_at"] = end.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else if (row.GetColumn(Ordinal) == "start_at")
                        {
                            var start = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = start.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else if (row.GetColumn(Ordinal) == "scheduled_at")
                        {
                            // The appointment queries give scheduled_at as a date only, so after
                            // parsing it gains a midnight time, 00:00:00.
                            var scheduled = DateTime.Parse(row["scheduled_at"].ToString());
                            row["scheduled_at"] = scheduled.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catches failures from every flag, so a bad value under any flag is
                    // logged with this same message. Its original text is still added below.
                    Program.WriteLine("Error practiceworksAppointments: " + ex.Message);
                }
                // Runs after the rewrite even when it threw, so every column reaches the output
                // exactly once.
                rowOutgoing.Add(row.GetColumn(Ordinal), row.ItemArray[Ordinal].ToString());
            }

            return rowOutgoing;
        }


        /// <summary>
        /// Returns an empty string for a table with no rows. The row counter puts ", " between
        /// values but not after the last, so three rows give "a, b, c". A null field adds nothing
        /// between its separators.
        /// </summary>
        public static String DataTableToString(DataTable IncomingData, string column)
        {
            string strOutput = "";
            int currentRow = 0;
            int totalRow = IncomingData.Rows.Count;
            foreach (DataRow row in IncomingData.AsEnumerable())
            {
                strOutput += row[column];
                currentRow++;
                if (currentRow != totalRow)
                {
                    strOutput += ", ";
                }
                   
            }
                return strOutput;
        }


    }

    static class DataRowExtensions
    {
        public static string GetColumn(this DataRow Row, int Ordinal)
        {
            return Row.Table.Columns[Ordinal].ColumnName;
        }
    }

    static class SqlText
    {
        public static string Escape(object value)
        {
            // Convert.ToString turns null into an empty string. Each single quote becomes two, the
            // SQL form of a literal quote, so "O'Brien" becomes "O''Brien".
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
