/*
 * Holds the parsed source tables and the derived id lists in static fields shared by every caller.
 * GetFreshData reloads five tables and then builds PatientIdList and ApptIdList from the
 * appointments and patients tables. If either of those two tables is null it returns before
 * rebuilding, so both id lists keep their values from any earlier run. The Populate methods read
 * the static tables directly and so need appointments and patients filled first.
 */
using MySql.Data.MySqlClient;
using DrameTia.Jobs;
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
    public class DataQuickStore
    {
        /// <summary>
        /// Each table starts empty so that Rows.Count can be read before the first load; a failed
        /// ParseTable later leaves null in its field.
        /// </summary>
        public static DataTable
            appointments = new DataTable(),
            patients = new DataTable(),
            address = new DataTable(),
            aging = new DataTable(),
            proclog = new DataTable(),
            ApptIdList = new DataTable(),
            ShortApptList = new DataTable(),
            PatientIdList = new DataTable(),
            ShortPatientIdList = new DataTable();

        public static void GetFreshData()
        {
            proclog = ParseFile.ETL.ParseTable("PROC_LOG", false);
            appointments = ParseFile.ETL.ParseTable("APPT", false);
            patients = ParseFile.ETL.ParseTable("PAT_DAT", false);
            address = ParseFile.ETL.ParseTable("ADDRESS", false);
            aging = ParseFile.ETL.ParseTable("AGING_DA", false);
            // Without these two tables there is nothing to populate; the jobs' tasks check for them.
            if (appointments == null || patients == null)
                return;

            PopulatePatients();
            PopulateAppointments();

            // These counts are logged only after both lists have been rebuilt in this run.
            Program.WriteLine("Population Done: " + ApptIdList.Rows.Count, false);
            Program.WriteLine("Population PatientIdList Done: " + PatientIdList.Rows.Count, false);
        }

        /// <summary>
        /// Builds the list of patient ids for every family with an appointment in the last 36 months
        /// </summary>
        public static void PopulatePatients()
        {
            // Runs in three stages, each made distinct: patient ids with a non-empty appointment
            // Date in the window, then the FamilyId of each via the patients table, then every
            // patient in those families. So if one family member had a visit, the whole family is
            // listed. Empty dates are filtered out before ParseExact, which would throw on them.
            PatientIdList = appointments.AsEnumerable().Where(t0 => string.IsNullOrEmpty(((string)t0["Date"]))
            != true).Where(t1 => DateTime.ParseExact(((string)t1["Date"]).ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            > DateTime.Now.AddMonths(-36)).Select(t0 => new
            {
                PatientId = t0["PatientId"],
            }).Distinct().ToDataTable().AsEnumerable().Join(patients.AsEnumerable(),
            t1 => (string)t1["PatientId"],
            t2 => (string)t2["PatientId"],
            (t1, t2) =>
            new
            {
                FamilyId = t2["FamilyId"],
            })
            .Distinct().ToDataTable().AsEnumerable().Join(patients.AsEnumerable(),
            t1 => (string)t1["FamilyId"],
            t2 => (string)t2["FamilyId"],
            (t1, t2) =>
            new
            {
                PatientId = t2["PatientId"],
            })
            .Distinct().ToDataTable();
            // Appointments booked under PatientId "0" and created within 5 months get a made-up id
            // of "NP." plus the trimmed AppointmentId. For example, appointment " 1234" becomes
            // "NP.1234".
            DataTable newPatients = appointments.AsEnumerable().Where(t1 => (string)t1["PatientId"] == "0").Where(t1 => !string.IsNullOrEmpty(((string)t1["CreatedDate"]))).Where(t1 => DateTime.ParseExact(((string)t1["CreatedDate"]).ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) > DateTime.Now.AddMonths(-5)).Select(t1 => new
            {
                PatientId = "NP." + t1["AppointmentId"].ToString().Trim()
            }).Distinct().ToDataTable();
            // Both tables have only a PatientId column, so the merge appends the new ids; any
            // column missing from PatientIdList would be ignored rather than added.
            PatientIdList.Merge(newPatients, true, MissingSchemaAction.Ignore);
        }

        /// <summary>
        /// Eliminates unnecessary data from the appointments table
        /// </summary>
        public static void PopulateAppointments()
        {
            // Keeps only appointments dated within the last 3 months that have a CreatedDate,
            // AppointmentId and PatientId, trimmed and made distinct. The emptiness checks must
            // stay ahead of ParseExact, since each row's filters run in order and ParseExact
            // throws on an empty Date.
            ApptIdList = appointments.AsEnumerable().Where(t1 => (string)t1["CreatedDate"] != "")
                .Where(t1 => (string)t1["AppointmentId"] != null)
                .Where(t1 => (string)t1["AppointmentId"] != "")
                .Where(t1 => (string)t1["PatientId"] != null)
                .Where(t1 => (string)t1["PatientId"] != "")
                .Where(t1 => (string)t1["Date"] != "")
                .Where(t1 => (string)t1["Date"] != null)
                .Where(t1 => DateTime.ParseExact(((string)t1["Date"]).ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                > DateTime.Now.AddMonths(-3))
                .Select(t1 => new
                {
                    AppointmentId = t1["AppointmentId"].ToString().Trim()
                }).Distinct().ToDataTable();
        }
    }
}
