/*
 * Reads the parsed APPT table and reduces it to distinct appointment ids with a normalised start
 * time. It keeps only the ids that start after SyncSettings.GarleVan.MinimumRecordDate and passes
 * them to DatabaseTools.GenericReader for the appointments sync endpoint, tagged
 * "CleanAppointments". A sync success is recorded when the reader returns "Success", "No Results"
 * or null. The method returns false only when APPT cannot be parsed, and true otherwise.
 */
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
    class CleanOld
    {
        public static bool CleanIt()
        {
            // Captured before any work starts, so the success record carries the time the run
            // began, not the time it finished.
            String sCurrentDateTimeF = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("Cleaning Appointments");
            DataTable dtParseAppt = Database.ParseFile.ETL.ParseTable("APPT", false);
            if (dtParseAppt == null)
            {
                return false;
            }

            DataTable dtQuickLoad = (from t1 in dtParseAppt.AsEnumerable()
                                     where (String)t1["AppointmentId"] != null
                                     where (String)t1["AppointmentId"] != ""
                                     where (String)t1["PatientId"] != null
                                     where (String)t1["PatientId"] != ""
                                     where (String)t1["Date"] != null
                                     where (String)t1["Date"] != ""
                                     select new
                                     {
                                         // start_at is parsed only when Date + " " + Time is
                                         // longer than 15 characters. A 10-character date, a space
                                         // and "9:30:00 AM" make 21 characters, which parse with
                                         // the 12-hour pattern and come out in 24-hour form as
                                         // 09:30:00. An empty Time gives 11 characters and
                                         // start_at "". Distinct then drops rows whose id and
                                         // start both repeat.
                                         reference_id = t1["AppointmentId"].ToString().Trim(),
                                         start_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15 ? DateTime.ParseExact(((string)t1["Date"] + " " + (string)t1["Time"]).ToString(), "yyyy-MM-dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "")
                                     }).Distinct().ToDataTable();

            DataTable dtApptIdList = null;

            // MinimumRecordDate must use the "yyyy-MM-dd HH:mm:ss" format, or ParseExact below
            // throws.
            String dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
            // The empty-start filter has to come before the ParseExact filter, because LINQ checks
            // each row's filters in order and ParseExact throws on "".
            dtApptIdList = (from t1 in dtQuickLoad.AsEnumerable()
                            where (string)t1["start_at"] != ""
                            where DateTime.ParseExact((string)t1["start_at"], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                            select new
                            {
                                appointment_id = t1["reference_id"]
                            }).Distinct().ToDataTable();
            String sResult = null;
            if (dtApptIdList != null)
            {
                Program.WriteLine("Finished CleanAppointments: " + dtApptIdList.Rows.Count.ToString());
                sResult = DatabaseTools.GenericReader(null, 50000, "/api/practicemanagement/sync/appointments", 0, false, true, "", dtApptIdList, "CleanAppointments");
            }
            // sResult also stays null when dtApptIdList is null, so in that case the run is still
            // recorded as a success.
            if (sResult == "Success" || sResult == "No Results" || sResult == null)
            {
                Jobs.SyncSuccess.Sync("cleanappointments", sCurrentDateTimeF, 0, 0, 1);
            }
            return true;
        }
    }
}
