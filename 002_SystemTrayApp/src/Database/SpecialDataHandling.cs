/*
 * Turns a DataRow into a dictionary of column name to string value, first rewriting certain
 * columns in place by a rule chosen through a flag. ManipulateData walks the columns in ordinal
 * order and uses the GetColumn extension to turn each ordinal into a name. When a column is
 * reached, the flag's rule for it is applied and the column's current value is then recorded. The
 * row itself is modified, so the caller's DataRow also holds the rewritten values, and an
 * unrecognised flag yields an unchanged copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace SystemTrayApp.Database
{
    public class SpecialDataHandling
    {
        /// <summary>
        /// Each column's value is added after its rule runs, even when the rule throws. The
        /// exception is only logged, so the dictionary then holds the value as it was before the
        /// rule.
        /// </summary>
        public static Dictionary<string, string> ManipulateData(DataRow row, string specialFlags)
        {
            Dictionary<string, string> newData = new Dictionary<string, string>();

            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                try
                {
                    if (specialFlags == "opendentalAppointments")
                    {
                        if (row.GetColumn(i) == "end_at")
                        {
                            // Both times are rewritten only when end_at is reached. The end time
                            // is start_at plus five minutes per character of the end_at text, so a
                            // six-character value gives start plus 30 minutes.
                            DateTime d = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = d.ToString("yyyy-MM-dd HH:mm:ss");
                            row["end_at"] = d.AddMinutes(row["end_at"].ToString().Length * 5).ToString("yyyy-MM-dd HH:mm:ss");
                            // start_at is already recorded if its column comes before end_at, so
                            // its entry is refreshed here. If it comes later, the loop records the
                            // new value when it gets there.
                            if (newData.ContainsKey("start_at")) newData["start_at"] = row["start_at"].ToString();
                        }
                    }
                    else if (specialFlags == "pelneroProviders")
                    {
                        if (row.GetColumn(i) == "color")
                        {
                            if (row["color"].ToString().Length > 0)
                            {
                                // Keeps the first six characters. A non-empty value shorter than
                                // six makes Substring throw, and the outer catch leaves the colour
                                // unchanged.
                                string d = row["color"].ToString().Substring(0, 6);
                                row["color"] = d;
                            }
                        }
                    }
                    else if (specialFlags == "pelneroNewPatients")
                    {
                        try
                        {
                            if (row.GetColumn(i) == "phone")
                            {
                                string pattern = @"(.*)\n(.*)";
                                Match m = Regex.Match(row["phone"].ToString(), pattern);
                                // Keeps the text before the first newline. With no newline the
                                // match fails and the phone stays as it is.
                                if (m.Success) row["phone"] = m.Groups[1].Value;
                            }
                        }
                        catch (Exception e)
                        {
                            Program.WriteLine("Error matching new patient phone: " + e.Message, false, 1);
                        }
                        try
                        {
                            if (row.GetColumn(i) == "email")
                            {
                                string pattern = @"(.*)\n(.*)";
                                Match m = Regex.Match(row["email"].ToString(), pattern);
                                // Keeps the text after the first newline. A single-line value
                                // stays as it is.
                                if (m.Success) row["email"] = m.Groups[2].Value;
                            }
                        }
                        catch (Exception e)
                        {
                            Program.WriteLine("Error matching new patient email: " + e.Message, false, 1);
                        }
                    }
                    else if (specialFlags == "practiceworksAppointments")
                    {
                        if (row.GetColumn(i) == "end_at")
                        {
                            // Each date column is normalised only on its own iteration. A value
                            // that DateTime.Parse rejects, including an empty or null cell, is
                            // logged and kept as it is.
                            DateTime d = DateTime.Parse(row["end_at"].ToString());
                            row["end_at"] = d.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else if (row.GetColumn(i) == "start_at")
                        {
                            DateTime d = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = d.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else if (row.GetColumn(i) == "scheduled_at")
                        {
                            DateTime d = DateTime.Parse(row["scheduled_at"].ToString());
                            row["scheduled_at"] = d.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                }
                catch (Exception e)
                {
                    Program.WriteLine("Error practiceworksAppointments: " + e.Message, false, 1);
                }
                newData.Add(row.GetColumn(i), row.ItemArray[i].ToString());
            }

            return newData;
        }
    }

    static class DataRowExtensions
    {
        /// <summary>
        /// Maps an ordinal to its column name through the row's table. ManipulateData uses the name
        /// both to match the flag's rules and as the dictionary key.
        /// </summary>
        public static string GetColumn(this DataRow Row, int Ordinal)
        {
            return Row.Table.Columns[Ordinal].ColumnName;
        }
    }
}
