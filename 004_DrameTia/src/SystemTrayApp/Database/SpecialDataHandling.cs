/*
 * Rewrites selected columns of one DataRow in place according to a mode string, then copies every
 * column into a name-to-text dictionary. Appointment modes put times in "yyyy-MM-dd HH:mm:ss"
 * form, the provider mode shortens the colour to six characters, and the new-patient mode splits
 * two-line text into phone and email. A failure in one column is logged and the loop goes on.
 */
using DrameTia;
using DrameTia.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime;
using System.Text.RegularExpressions;

namespace SystemTrayApp.Database { 
    public class SpecialDataHandling {

		/// <summary>
		/// The row passed in is modified as well as read, so callers see the rewritten values in
		/// both the row and the result.
		/// </summary>
		public static Dictionary<string,string> ManipulateData(DataRow row, string specialFlags) {
			Dictionary<string, string> result = new Dictionary<string, string>();
			for (int i = 0; i < row.ItemArray.Length; i++) {
                try {
                    if (specialFlags == "opendentalAppointments") {
                        // start_at is rewritten only when the loop reaches end_at, because the new
                        // end time is computed from the original start.
                        if (DataRowExtensions.GetColumn(row,i) == "end_at" ) {
                            DateTime date = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = date.ToString("yyyy-MM-dd HH:mm:ss");
                            // The end time is derived from the length of the end_at text, at five
                            // minutes per character: a four-character value gives start plus 20
                            // minutes.
                            row["end_at"] = date.AddMinutes(row["end_at"].ToString().Length*5).ToString("yyyy-MM-dd HH:mm:ss");
                            // If start_at came before end_at, its raw value is already in the
                            // result, so it is overwritten here; if it comes later, the loop adds
                            // the rewritten value itself.
                            if (result.ContainsKey("start_at")) result["start_at"] = row["start_at"].ToString();
                        }
                    } else if (specialFlags == "pelneroProviders") {
                        if (DataRowExtensions.GetColumn(row, i) == "color" && row["color"].ToString().Length > 0) {
                            // Text shorter than six characters makes Substring throw; the outer
                            // catch logs it and leaves the colour unchanged.
                            string color = row["color"].ToString().Substring(0,6);
                            row["color"] = color;
                        }
                    } else if (specialFlags == "pelneroNewPatients") {
                        try {
                            if (DataRowExtensions.GetColumn(row, i) == "phone") {
                                Regex digitsOnly = new Regex(@"(.*)\n(.*)");
                                Match matches = Regex.Match(row["phone"].ToString(), digitsOnly.ToString());
                                if (matches.Success) row["phone"] = matches.Groups[1].Value;
                            }
                        } catch (Exception e) {
                            Program.WriteLine("Error matching new patient phone: " + e.Message);
                        }
                        try {
                            if (DataRowExtensions.GetColumn(row, i) == "email") {
                                Regex digitsOnly = new Regex(@"(.*)\n(.*)");
                                Match matches = Regex.Match(row["email"].ToString(), digitsOnly.ToString());
                                if (matches.Success) row["email"] = matches.Groups[2].Value;
                            }
                        } catch(Exception e) {
                                Program.WriteLine("Error matching new patient email: " + e.Message);
                        }
                    } else if (specialFlags == "practiceworksAppointments") {
                        if (DataRowExtensions.GetColumn(row, i) == "end_at") {
                            DateTime date = DateTime.Parse(row["end_at"].ToString());
                            row["end_at"] = date.ToString("yyyy-MM-dd HH:mm:ss");
                        } else if (DataRowExtensions.GetColumn(row, i) == "start_at") {
                            DateTime date = DateTime.Parse(row["start_at"].ToString());
                            row["start_at"] = date.ToString("yyyy-MM-dd HH:mm:ss");
                        } else if (DataRowExtensions.GetColumn(row, i) == "scheduled_at") {
                            DateTime date = DateTime.Parse(row["scheduled_at"].ToString());
                            row["scheduled_at"] = date.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                } catch (Exception e) {
                    Program.WriteLine("Error practiceworksAppointments: " + e.Message);
                }

                // Runs even after a caught error, so a column that fails still lands in the result
                // with its unchanged text.
                result.Add(DataRowExtensions.GetColumn(row, i),row.ItemArray[i].ToString());
            }
            return result;
        }
    }
}
