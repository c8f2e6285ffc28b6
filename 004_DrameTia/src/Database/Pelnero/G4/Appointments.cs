/*
 * Turns the cached appointments table into records for the appointments endpoint and posts them.
 * Rows go through three stages. First, raw columns are mapped to output fields with state codes
 * and formatted times. Second, an inner join keeps only rows whose id is in the cached appointment
 * id list. Third, a start-time cut is applied that depends on whether the run is an initial sync.
 * Both source tables come from DataQuickStore and must be filled before the call.
 */
using System;
using System.Data;
using System.Linq;
using System.Globalization;
using DrameTia.Database;
using DrameTia.JSONDataOutput;
using DrameTia.Properties;
using PridaNor;
using DrameTia.Settings;
using DrameTia.Jobs;

namespace DrameTia.Database.Pelnero.G4
{
    class Appointments
    {
        /// <summary>
        /// Returns false only when the cached appointments table is null. Otherwise it returns true
        /// whatever the upload reports, so the result does not show an upload failure.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false)
        {
            if (DataQuickStore.appointments == null)
            {
                return false;
            }

            // Taken before any rows are read, so the time passed to SyncSuccess marks the start of
            // this run.
            string refreshTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Program.WriteLine("Total Rows: " + DataQuickStore.appointments.Rows.Count);

            // Drops rows with a null or empty AppointmentId or PatientId. Status, Flag and
            // AppointLen go through Convert.ToInt32, which throws on DBNull or non-numeric text,
            // and nothing in this method catches that.
            DataTable ApptList = CustomLINQtoDataSetMethods.ToDataTable(
                    (from t1 in DataQuickStore.appointments.AsEnumerable()
                     where t1.Field<string>("AppointmentId") != null
                     where (string)t1["AppointmentId"] != ""
                     where t1.Field<string>("PatientId") != null
                     where (string)t1["PatientId"] != ""
                     select new
                     {
                         // reference_state is chosen in order: Status 150 or -106 gives "236".
                         // Next, for Status below 11, Flag 0, 1 or 2 gives "253", "255" or "238".
                         // Then Status 100 gives "239", 101 gives "237", and anything else "248".
                         // So Flag 1 with Status 5 gives "255", but Flag 3 with Status 5 gives
                         // "248". Times are filled only when Date, a space and Time exceed 15
                         // characters. A Time of 9:30:00 AM becomes 09:30:00, and AppointLen 45
                         // gives an end_at of 10:15:00.
                         reference_id = t1["AppointmentId"].ToString().Trim(),
                         patient_reference_id = t1["PatientId"].ToString().Trim(),
                         reference_state = (Convert.ToInt32(t1["Status"]) == 150 || Convert.ToInt32(t1["Status"]) == -106) ? "236" : (Convert.ToInt32(t1["Flag"]) == 0 && Convert.ToInt32(t1["Status"]) < 11 && Convert.ToInt32(t1["Status"]) != -106) ? "253" : (Convert.ToInt32(t1["Flag"]) == 1 && Convert.ToInt32(t1["Status"]) < 11 && Convert.ToInt32(t1["Status"]) != -106) ? "255" : (Convert.ToInt32(t1["Flag"]) == 2 && Convert.ToInt32(t1["Status"]) < 11 && Convert.ToInt32(t1["Status"]) != -106) ? "238" : (Convert.ToInt32(t1["Status"]) == 100) ? "239" : (Convert.ToInt32(t1["Status"]) == 101) ? "237" : "248",
                         provider_reference_id = t1["ProviderId"].ToString().Trim(),
                         start_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15) ? DateTime.ParseExact((string)t1["Date"] + " " + (string)t1["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                         end_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15) ? DateTime.ParseExact((string)t1["Date"] + " " + (string)t1["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).AddMinutes(Convert.ToInt32(t1["AppointLen"])).ToString("yyyy-MM-dd HH:mm:ss") : "",
                         scheduled_at = t1["CreatedDate"],
                         location_reference_id = (string)t1["OperatoryId"],
                         reference_status = (Convert.ToInt32(t1["Status"]) == 150 || Convert.ToInt32(t1["Status"]) == -106) ? "150" : t1["Status"]
                     }).Distinct());

            // An id listed twice in ApptIdList joins to the same DataRow twice, and Distinct
            // removes the repeat because it compares row references.
            DataTable tempApptList = CustomLINQtoDataSetMethods.ToDataTable(
                (from t1 in DataQuickStore.ApptIdList.AsEnumerable()
                 join t2 in ApptList.AsEnumerable() on (string)t1["AppointmentId"] equals (string)t2["reference_id"]
                 select t2).Distinct());
            Program.WriteLine("Appointments first data set created: " + tempApptList.Rows.Count);
            //  Limit appointments to those starting after the date limit
            DataTable etlAppts = null;
            string dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
            {
                try
                {
                    // LastUpdate is parsed here only to prove it is in yyyy-MM-dd HH:mm:ss form.
                    // The filter below reparses dateLimit in that format and would throw inside
                    // the query on bad text.
                    DateTime changedAfter = DateTime.ParseExact(Scheduling.LastUpdate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    dateLimit = Scheduling.LastUpdate;
                }
                catch (Exception e)
                {
                    Program.WriteLine("Error converting: " + Scheduling.LastUpdate + " to a date for: UpdateAppointments. Error: " + e.Message);
                    // Falls back to the minimum record date.
                    dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
                }
            }

            // Keeps appointments that start later than one day before dateLimit. A limit of 08:00
            // on some day therefore admits appointments from 08:00 on the previous day.
            etlAppts = CustomLINQtoDataSetMethods.ToDataTable(
                (from t1 in tempApptList.AsEnumerable()
                 where (string)t1["start_at"] != ""
                 where ((string)t1["start_at"]) != null
                 where DateTime.ParseExact((string)t1["start_at"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).AddDays(-1)
                 select new
                 {
                     // A patient id of "0" becomes "NP." plus the appointment id, so appointment
                     // 812 is sent with patient NP.812.
                     reference_id = t1["reference_id"],
                     patient_reference_id = ((string)t1["patient_reference_id"] == "0") ? "NP." + (string)t1["reference_id"] : (string)t1["patient_reference_id"],
                     reference_state = t1["reference_state"].ToString().Trim(),
                     provider_reference_id = t1["provider_reference_id"].ToString().Trim(),
                     start_at = ((string)t1["start_at"] != "") ? t1["start_at"].ToString().Trim() : "2000-01-01 01:00:00",
                     end_at = ((string)t1["end_at"] != "") ? t1["end_at"].ToString().Trim() : "2000-01-01 01:00:00",
                     scheduled_at = (string)t1["scheduled_at"],
                     location_reference_id = (string)t1["location_reference_id"],
                     reference_status = t1["reference_status"].ToString().Trim()
                 }).Distinct());

            string returnMess = null;
            if (etlAppts != null)
            {
                Program.WriteLine("Finished appointments: " + etlAppts.Rows.Count, true);
                returnMess = DatabaseTools.GenericReader(null, 500, "/api/pelnero/appointments", 0, false, true, "", etlAppts, "finalAppointments", null, null, "NA");
            }
            // A null message counts as success along with "Success" and "No Results", so the sync
            // time is recorded in all three cases.
            if (returnMess == "Success" || returnMess == "No Results" || returnMess == null)
            {
                SyncSuccess.Sync("appointments", refreshTime);
            }
            return true;
        }
        public static DataTable ApptList = new DataTable();
        public static DataTable ShortApptList = new DataTable();
    }
}
