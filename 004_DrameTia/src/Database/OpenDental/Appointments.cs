/*
 * Pulls changed or upcoming appointments from the Open Dental database for one clinic and sends
 * them to the appointments endpoint, then records the sync time. One base query is built first,
 * and each version branch reuses it. Any queued missing appointment ids are fetched and sent
 * first, and the queue is cleared. The main result is then reshaped in memory. For databases at
 * 12.0.0 or later, each appointment's scheduled_at is replaced by its earliest matching
 * securitylog entry. On that path the distinct appointment ids are also kept in the static
 * AppointmentIdList. Returns false when a query or send reports an error, and true otherwise,
 * including when processing is stopped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DrameTia.Database.ParseFile;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class Appointments
    {
        /// <summary>
        /// Shared static table of distinct appointment ids from the last full run on the
        /// newer-version path; other runs leave it unchanged, and it is replaced, never appended
        /// to.
        /// </summary>
        public static System.Data.DataTable AppointmentIdList = new System.Data.DataTable();
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {


            // The office supplies the ignored operatories, the clinic reference id and the
            // missing-id queue used below.
            Office office = Office.GetOffice(CurrentClinic);
            // Taken before any query runs, so the time recorded as the last sync is the start of
            // this run.
            String lastUpdateDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // An initial sync starts from the configured minimum record date; later runs start
            // from the last scheduling update.
            String lastAppointmentsUpdate = SyncSettings.GarleVan.MinimumRecordDate;
            string recentUpdate = "";
            if (!initialSync)
            {
                lastAppointmentsUpdate = Scheduling.LastUpdate;
                // On incremental runs this widens the filter: an appointment whose date is older
                // than the cutoff is still fetched if its DateTStamp changed since then.
                recentUpdate =
                    $@" OR DateTStamp >= DATE_FORMAT('{lastAppointmentsUpdate}','%Y-%m-%d %T')";
            }

            bool NewMethod = false;

            string results = "";
            // A requested stop returns true, so stopping is not reported as a failed sync.
            if (Config.stopProcess)
            {
                return true;
            }
            // DISTINCT here and Distinct() later drop duplicate rows; hygiene appointments report
            // the hygienist as provider only when one is set (ProvHyg not 0).
            var baseQuery = $@"SELECT DISTINCT aptnum                                    AS reference_id,
                                        appointment.patnum                                  AS patient_reference_id,
                                        aptstatus                                           AS reference_state,
                                        pattern                                             AS end_at,
                                        confirmed                                           AS reference_status,
                                        CASE
                                            WHEN (IsHygiene = 1 and ProvHyg != 0)
                                            THEN ProvHyg ELSE  provnum
                                        END                                                 AS provider_reference_id,
                                        Date_format(aptdatetime, '%Y-%m-%d %T')             AS start_at,
                                        nextaptnum                                          AS next_apt_id,
                                        unschedstatus                                       AS unscheduled_status_id,
                                        op                                                  AS location_reference_id,
                                        priority                                            AS asap_flag,
                                        Date_format(DateTStamp, '%Y-%m-%d %T')              AS scheduled_at,
                                        clinicnum
                                        FROM   appointment
                                    WHERE  (aptdatetime >= Date_format('{lastAppointmentsUpdate}', '%Y-%m-%d %T') {recentUpdate})
                                    {(String.IsNullOrEmpty(office.IgnoreLocations) ? "" : " AND op NOT IN ( " + office.IgnoreLocations + ")")}
                    {(Config.MultiClinic ? $@" AND ClinicNum = " + office.ReferenceId : "")}";

            // Versions above 5.0.0 and below 17.4.0 select the literal "10" in place of priority.
            // The asap_flag mapping later reads that value; the missing-ids query uses it too.
            if (Config.PMSVersionLong < Version.Parse("17.4.0") && Config.PMSVersionLong > Version.Parse("5.0.0"))
            {
                // String.Replace changes every occurrence of "priority" in the query text; here it
                // appears only as the asap_flag source column.
                baseQuery = baseQuery.Replace("priority", "\"10\"");
            }

            // The missing-id query is the base query plus an aptnum IN list, so it keeps the date,
            // operatory and clinic filters too.
            if (office.MissingAppointmentIds.Count > 0)
            {
                Program.WriteLine("Getting Missing Appointments: " +
                                  String.Join(", ", office.MissingAppointmentIds.ToArray()),false, 8);

                string missingWhere = @" AND aptnum IN(" +
                                      String.Join(", ", office.MissingAppointmentIds.ToArray()) + ")";
                // Skips the query if the joined id list came out empty, which would produce
                // invalid SQL "IN()".
                if (!missingWhere.Contains("()"))
                {
                    DataTable importPatientsPhone =
                        DatabaseTools.ToDataTable(
                            DataConnection.ExecuteQuery(baseQuery + missingWhere,
                                1000000, "MissingODPatients-" + office.id, "/api/opendental/patients", true, false,
                                0, "", 1
                            )
                        );
                    results = DatabaseTools.GenericReader(null, 500, "/api/opendental/appointments", 0,
                        false, true, "", importPatientsPhone, "MissingAppointments" + CurrentClinic, office);
                }

                // The queue is cleared after every attempt, whether or not the fetch or send
                // succeeded.
                office.MissingAppointmentIds = new List<string>();
            }


            // The statistics object returned here is passed back into each later Start call to
            // mark the next phase of the same run.
            var stats = Statistics.Start(null, "database", "patients");
            results = DataConnection.ExecuteQuery(baseQuery, 500000,
                "AppointmentsPrep" + CurrentClinic, "/api/opendental/appointments Prep Appointments", true, false,
                0, "opendentalAppointments", 1);

            // Any result text containing "error", in any letter case, counts as a failure and ends
            // the run.
            if (results.ToLower().Contains("error"))
            {
                return false;
            }
            // Success or No Results comes back in place of row data, so the sync is recorded and
            // the method ends without the in-memory reshaping.
            if (results == "Success" || results == "No Results")
            {
                Jobs.SyncSuccess.Sync("appointments",
                    lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic);
                return true;
            }
            Statistics.Start(stats, "processing");
            DataTable t1 = DatabaseTools.ToDataTable(results);
            if (NewMethod)
            {
                SQLiteStorage.ImportDataToSQLiteDatabase("MissingAppointments", t1);
            }

            // Versions above 5.0.0 and below 12.0.0 skip the securitylog lookup and, with several
            // clinics, filter by clinic in memory.
            if (Config.PMSVersionLong < Version.Parse("12.0.0") && Config.PMSVersionLong > Version.Parse("5.0.0"))
            {
                // An exception anywhere in this branch, such as a non-numeric reference_state
                // failing Convert.ToInt32, is logged and returns false.
                try
                {
                    Program.WriteLine( "Starting Open Dental AppointmentsFinal for older Databases", false);
                    // Only rows with reference_state at most 5 are kept; with several clinics,
                    // rows whose clinicnum differs from CurrentClinic are also dropped.
                    DataTable t1Final = CustomLINQtoDataSetMethods.ToDataTable(
                        (from t1debug in t1.AsEnumerable()
                                .Where(t1debug => Convert.ToInt32((string)t1debug["reference_state"]) <= 5)
                                .Where(t1debug => !Config.MultiClinic || Convert.ToInt32((string)t1debug["clinicnum"]) == CurrentClinic)
                            select new
                            {
                                // Distinct() on these anonymous objects compares every property,
                                // so only rows identical in all fields collapse.
                                reference_id = t1debug["reference_id"],
                                patient_reference_id = t1debug["patient_reference_id"],
                                reference_state = t1debug["reference_state"],
                                end_at = t1debug["end_at"],
                                asap_flag = (string)t1debug["asap_flag"] == "10"
                                    ? ((string)t1debug["reference_state"] == "4" ? 1 : 0)
                                    : t1debug["asap_flag"],
                                reference_status = t1debug["reference_status"],
                                provider_reference_id = t1debug["provider_reference_id"],
                                start_at = t1debug["start_at"],
                                next_apt_id = t1debug["next_apt_id"],
                                unscheduled_status_id = t1debug["unscheduled_status_id"],
                                location_reference_id = t1debug["location_reference_id"],
                                scheduled_at = t1debug["scheduled_at"],
                                clinicnum = t1debug["clinicnum"]
                            }
                        ).Distinct());
                    Program.WriteLine( "AppointmentsFinal for older Databases had " +
                                      t1Final.Rows.Count + " rows", false);
                    results = DatabaseTools.GenericReader(null, 500, "/api/opendental/appointments", 0,
                        false, true, "", t1Final, "Appointments" + CurrentClinic, office);
                    Program.WriteLine( "AppointmentsFinal for older Databases QueryResults " +
                                      results, false);
                    if (results.ToLower().Contains("error"))
                    {
                        return false;
                    }
                    if (results == "Success" || results == "No Results")
                    {
                        Jobs.SyncSuccess.Sync("appointments",
                            lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic);
                    }
                }
                catch (Exception ex)
                {
                    Program.WriteLine( "Appointment Final Error:" + ex.Message, false);
                    return false;
                }
            }
            else
            {
                Statistics.Start(stats, "database");
                // Finds the earliest log time per appointment (FKey) since the cutoff, for
                // permission types 25, 26 and 27 only.
                results = DataConnection.ExecuteQuery($@"SELECT FKey, MIN(Date_format(LogDateTime, '%Y-%m-%d %T')) AS LogDateTime from securitylog
                    WHERE LogDateTime >= Date_format('{lastAppointmentsUpdate}', '%Y-%m-%d %T')
                    AND(PermType = 25 OR PermType = 26 OR PermType = 27)
                    AND fkey> 0 GROUP BY FKey", 500000,
                    "ApptPatientPrep" + CurrentClinic, "/api/opendental/appointments Prep ScheduledTime", true, false, 0,
                    "", 1);

                Statistics.Start(stats, "processing");
                DataTable appointmentTimes = DatabaseTools.ToDataTable(results);
                try
                {
                    // A left join keeps every appointment; those with no log entry keep their
                    // DateTStamp as scheduled_at.
                    DataTable t1Final = CustomLINQtoDataSetMethods.ToDataTable(
                        (from t1debug in t1.AsEnumerable()
                            join oj in appointmentTimes.AsEnumerable()
                                on (string)t1debug["reference_id"] equals (string)oj["FKey"]
                                into gj
                            from subpet in gj.DefaultIfEmpty()
                            where Convert.ToInt32((string)t1debug["reference_state"]) <= 5
                            select new
                            {
                                reference_id = t1debug["reference_id"],
                                patient_reference_id = t1debug["patient_reference_id"],
                                reference_state = t1debug["reference_state"],
                                end_at = t1debug["end_at"],
                                asap_flag = (string)t1debug["asap_flag"] == "10"
                                    ? ((string)t1debug["reference_state"] == "4" ? 1 : 0)
                                    : t1debug["asap_flag"],
                                reference_status = t1debug["reference_status"],
                                provider_reference_id = t1debug["provider_reference_id"],
                                start_at = t1debug["start_at"],
                                next_apt_id = t1debug["next_apt_id"],
                                unscheduled_status_id = t1debug["unscheduled_status_id"],
                                location_reference_id = t1debug["location_reference_id"],
                                scheduled_at = subpet == null ? t1debug["scheduled_at"] : subpet["LogDateTime"]
                            }
                        ).Distinct());
                    

                    // A failure building the id list is only logged and does not stop the send
                    // below.
                    try
                    {
                        
                        AppointmentIdList = CustomLINQtoDataSetMethods.ToDataTable((from t1debug in t1Final.AsEnumerable()
                            select new
                            {
                                AppointmentId = t1debug["reference_id"]
                            }
                        ).Distinct());
                        
                    }
                    catch (Exception ex)
                    {
                        Program.WriteLine("ApointmentID Error: " + ex.Message);
                    }
                    Statistics.Start(stats, "sending");

                    // Sends in batches of 500 rows; the send's result string decides the return
                    // value below.
                    results = DatabaseTools.GenericReader(null, 500, "/api/opendental/appointments", 0,
                        false, true, "", t1Final, "Appointments" + CurrentClinic, office);
                    if (results.ToLower().Contains("error"))
                    {
                        return false;
                    }
                    if (results == "Success" || results == "No Results")
                    {
                        Jobs.SyncSuccess.Sync("appointments",
                            lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic, stats);
                    }
                }
                catch (Exception ex)
                {
                    Program.WriteLine("Appointment Final Error:" + ex.Message, false);
                    return false;
                }
            }
            
            // Reached also when the final send returns text that is neither an error nor Success
            // or No Results, which still counts as success.
            return true;
        }
    }
}
