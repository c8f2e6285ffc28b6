/*
 * Builds the list of recent appointments from the APPT table and posts it to the appointment sync
 * endpoint, then records the sync time. One LINQ pass filters and normalizes the rows, a second
 * keeps only the last three months, and DatabaseTools.GenericReader sends the resulting table of
 * reference ids.
 */
using DrameTia.Database.ParseFile;
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace DrameTia.Database.EzDental
{
    class CleanOld
    {
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            // Taken before any work, so the recorded sync time marks the start of this run.
            string tz;
            tz = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Program.WriteLine("Cleaning Appointments", true);

            var appointments = ParseFile.ETL.ParseTable("APPT");
            // Only a missing APPT table makes the method return false; a failed post still returns
            // true.
            if (appointments == null)
            {
                return false;
            }

            // Rows need an appointment id, patient id and date, and rows whose ApptDeleted is 255
            // are dropped. When Date, a space and Time together exceed 15 characters, they are
            // parsed as a 12-hour time and rewritten in 24-hour form. For example, a Time of
            // 9:05:00 PM gives 21 characters and becomes 21:05:00. A blank Time gives 11
            // characters, so that row gets the current moment instead.
            var dataTemp = appointments.AsEnumerable()
                .Where(t1 => (string)t1["AppointmentId"] != null)
                .Where(t1 => (string)t1["AppointmentId"] != "")
                .Where(t1 => (string)t1["PatientId"] != null)
                .Where(t1 => (string)t1["PatientId"] != "")
                .Where(t1 => (string)t1["Date"] != null)
                .Where(t1 => (string)t1["Date"] != "")
                .Where(t1 => (string)t1["ApptDeleted"] != "255")
                .Select(t1 => new { reference_id = t1["AppointmentId"].ToString().Trim(), start_at = (((string)t1["Date"]) + " " + (string)t1["Time"]).Length > 15 ?
                DateTime.ParseExact((string)t1["Date"] + " " + (string)t1["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss")
                : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                })
                .Distinct()
                .ToDataTable();

            DataTable dataTore = null;
            var today = DateTime.Now;
            today = today.AddMonths(-3);
            var dateLimit = today.ToString("yyyy-MM-dd HH:mm:ss");

            // Rows that were given the current time always pass this three-month cutoff; only the
            // reference id is kept for the post.
            dataTore = dataTemp.AsEnumerable()
                .Where(t1 => DateTime.ParseExact((string)t1["start_at"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) >
                DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Select(t1 => new { reference_id = t1["reference_id"] })
                .Distinct()
                .ToDataTable();

            var dataOd = dataTore;
            var response = "";
            if (dataOd != null)
            {
                Program.WriteLine("Finished CleanAppointments: " + dataOd.Rows.Count, true);

                response = DatabaseTools.GenericReader(null, 500000, "/api/practicemanagement/sync/appointments", 0, false, true, "", dataOd, "CleanEzAppointments" + CurrentClinic.ToString(), null, null, "NA");
            }

            // response stays empty when no table was built, so the sync time is still recorded. It is
            // always recorded under clinic 1.
            if (response != "Error")
            {
                Jobs.SyncSuccess.Sync("clean_appointments", tz, 0, 0, 1);
            }
            return true;
        }
    }
}
