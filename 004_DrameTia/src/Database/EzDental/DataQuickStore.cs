/*
 * Holds the practice's parsed tables and derived id lists in static fields shared by the sync
 * jobs, and refreshes them from the ETL parser. GetFreshData reloads the tables, then derives
 * PatientIdList and ApptIdList from the appointments and patients tables it just stored. Both
 * populate methods read those static fields, so those fields must already be filled when the
 * methods run.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace DrameTia.Database.EzDental
{
    public class DataQuickStore
    {
        public static DataTable appointments = new DataTable();
        public static DataTable patients = new DataTable();
        public static DataTable address = new DataTable();
        public static DataTable aging = new DataTable();
        public static DataTable proclog = new DataTable();
        public static DataTable ApptIdList = new DataTable();
        public static DataTable ShortApptList = new DataTable();
        public static DataTable PatientIdList = new DataTable();
        public static DataTable ShortPatientIdList = new DataTable();
        public static DataSet DataSetTableInfo = new DataSet();
        /// <summary>
        /// Starts false, so the first refresh parses the full tables. GetFreshData then sets it
        /// true, so every later refresh passes true for PROC_LOG, APPT and PAT_DAT. ADDRESS and
        /// AGING_DA are always parsed without the flag.
        /// </summary>
        public static bool UpdateOnly = false;

        public static void GetFreshData()
        {
            proclog = ParseFile.ETL.ParseTable("PROC_LOG", UpdateOnly);
            appointments = ParseFile.ETL.ParseTable("APPT", UpdateOnly);
            patients = ParseFile.ETL.ParseTable("PAT_DAT", UpdateOnly);
            address = ParseFile.ETL.ParseTable("ADDRESS");
            aging = ParseFile.ETL.ParseTable("AGING_DA");
            UpdateOnly = true;
            // Without these two tables there is nothing to populate; the jobs' tasks check for them.
            if (appointments == null || patients == null)
                return;

            PopulatePatients();
            PopulateAppointments();
            Program.WriteLine("Population Done: " + ApptIdList.Rows.Count);
            Program.WriteLine("Population PatientIdList Done: " + PatientIdList.Rows.Count);
        }

        public static void PopulatePatients()
        {
            // Expands recent patients to whole families. Patients with an appointment dated within
            // the last 36 months give their FamilyId, and every patient sharing one of those
            // FamilyIds is listed, so a family member with no appointment of their own is still
            // included. Each Distinct removes repeats before the next join. A Date not in
            // yyyy-MM-dd form throws here, outside the try below, so the exception reaches the
            // caller.
            PatientIdList = appointments.AsEnumerable()
                    .Where(t1 => !string.IsNullOrEmpty((string) t1["Date"]))
                    .Where(t1 => DateTime.ParseExact((string) t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >
                                 DateTime.Now.AddMonths(-36))
                    .Select(t1 => new {PatientId = t1["PatientId"]})
                    .Distinct()
                    .ToDataTable().AsEnumerable()
                .Join(patients.AsEnumerable(), t1 => (string) t1["PatientId"], t2 => (string) t2["PatientId"],
                    (t1, t2) => new {FamilyId = t2["FamilyId"]})
                .Distinct().ToDataTable().AsEnumerable()
                .Join(patients.AsEnumerable(), t1 => (string) t1["FamilyId"], t2 => (string) t2["FamilyId"],
                    (t1, t2) => new {PatientId = t2["PatientId"]})
                .Distinct().ToDataTable();

            try
            {
                // Appointments booked with PatientId 0 and created within the last five months
                // stand for new patients. Each gets a synthetic id made of NP. followed by the
                // trimmed AppointmentId, so appointment 42 gives NP.42.
                var newPatientIds = appointments.AsEnumerable()
                    .Where(t1 => (string) t1["PatientId"] == "0")
                    .Where(t1 => !string.IsNullOrEmpty((string) t1["CreatedDate"]))
                    .Where(t1 => DateTime.ParseExact((string) t1["CreatedDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >
                                 DateTime.Now.AddMonths(-5))
                    .Select(t1 => new {PatientId = "NP." + t1["AppointmentId"].ToString().Trim()})
                    .Distinct()
                    .ToDataTable();
                // Both tables have the single PatientId column, so Merge appends these rows. If
                // the query above throws, PatientIdList keeps the family list without them.
                PatientIdList.Merge(newPatientIds, true, MissingSchemaAction.Ignore);
            }
            catch (Exception e)
            {
                Program.WriteLine("Error on PopulatePatients: " + e.Message);
            }
        }

        public static void PopulateAppointments()
        {
            try
            {   
                // Keeps ids of appointments dated later than three months ago, future ones
                // included, that have a created date, appointment id, patient id and date. If any
                // step throws, ApptIdList keeps its previous contents.
                ApptIdList = appointments.AsEnumerable()
                    .Where(t1 => (string)t1["CreatedDate"] != "")
                    .Where(t1 => (string)t1["AppointmentId"] != null)
                    .Where(t1 => (string)t1["AppointmentId"] != "")
                    .Where(t1 => (string)t1["PatientId"] != null)
                    .Where(t1 => (string)t1["PatientId"] != "")
                    .Where(t1 => (string)t1["Date"] != "")
                    .Where(t1 => (string)t1["Date"] != null)
                    .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.Now.AddMonths(-3)) // Limiting table cloning to 3 months
                    .Select(t1 => new { AppointmentId = t1["AppointmentId"].ToString().Trim() })
                    .Distinct()
                    .ToDataTable();
            }
            catch (Exception e)
            {
                Program.WriteLine("Error on PopulateAppointments: " + e.Message);
            }
        }
    }
}
