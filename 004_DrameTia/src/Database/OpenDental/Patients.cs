/*
 * Builds the patient payload for one clinic and posts it to the patients endpoint. GetPatientList
 * first stores on the shared Office object the IDs of every patient whose family has an
 * appointment since the historical minimum date. GetPatients then reads patient rows, all of them
 * on an initial sync or only those stamped since the last update otherwise, and keeps just those
 * IDs. On an initial sync it also joins per-patient appointment totals, missed counts and show
 * rates. Intermediate tables are saved to local SQLite storage along the way, and IDs queued in
 * the office's MissingPatientIds are fetched, sent as their own batch and cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class Patients
    {
        public static int multiples = 500;
        public static int maxPatients = 1000000;

        /// <summary>
        /// Returns true when stopped early, when the main read yields nothing to process, or after
        /// posting; returns false only when an exception is caught and logged. currentTime is
        /// captured before any query, so the time passed to SyncSuccess.Sync precedes every read
        /// made here.
        /// </summary>
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            var CurrentOffice = Office.GetOffice(CurrentClinic);

            //Development Variables
            var includeMissingPatients = false; 
            try
            {
                var currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (Config.stopProcess) return true;


                // The statistics record started here is passed back to Statistics.Start with a
                // phase name around each query, each local processing step and the final send.
                var tableStats = Statistics.Start(null, "database", "Patients");
                // Must run before the join further down, because it fills
                // CurrentOffice.PatientIdList, which decides which patients are sent at all.
                GetPatientList(CurrentOffice, tableStats);
                SQLiteStorage.ImportDataToSQLiteDatabase("PatientIdList_" + CurrentClinic, CurrentOffice.PatientIdList);
                string limiter = "";
                // Incremental syncs read only patients whose DateTStamp is at or after the last
                // update; an initial sync leaves the query unfiltered and reads the whole patient
                // table.
                if (!initialSync)
                    limiter = $" WHERE DateTStamp >= '{Scheduling.LastUpdate}' ";


                Statistics.Start(tableStats, "database");
                // parent_id is the guarantor only when the patient is not their own guarantor, so
                // family heads get NULL. ssn keeps just the last four characters. The query ends
                // without a WHERE so that either the missing-ID filter or the date limiter can be
                // appended.
                var patientQuery = @"SELECT DISTINCT
                        p.patnum                                   AS reference_id,
                        CASE WHEN ( p.patnum != guarantor)
                        THEN guarantor ELSE NULL
                        END                                        AS parent_id,
                        guarantor                                  AS family_id,
                        lname                                      AS last_name,
                        fname                                      AS first_name,
                        preferred                                  AS preferred_name,
                        patstatus                                  AS reference_status,
                        gender                                     AS gender,
                        Date_format(birthdate, '%Y-%m-%d% %T')     AS birthday,
                        language                                   AS language_code,
                        address                                    AS address,
                        address2                                   AS address2,
                        city                                       AS city,
                        state                                      AS state,
                        zip                                        AS zip,
                        hmphone                                    AS home_phone,
                        wkphone                                    AS work_phone,
                        wirelessphone                              AS wireless_phone,
                        guarantor                                  AS guarantor,
                        email                                      AS email,
                        RIGHT(ssn,4)                               AS ssn,
                        preferconfirmmethod                        AS preferred_confirm,
                        prefercontactmethod                        AS preferred_contact,
                        preferrecallmethod                         AS preferred_recall,
                        prefercontactconfidential                  AS preferred_confidential,
                        Date_format(datefirstvisit, '%Y-%m-%d %T') AS first_visit,
                        premed                                     AS medication_alert,
                        insest                                     AS insurance_estimate,
                        baltotal                                   AS total_balance,
						premed                                     AS patient_alert
                    FROM            patient  AS p ";
                // Queued IDs are fetched in one query and posted at once, outside the family
                // filter applied to the main batch. The list is replaced with an empty one even
                // when that fetch throws, so those IDs leave the queue either way.
                if (CurrentOffice.MissingPatientIds.Count > 0)
                {
                    var limit = " WHERE p.patnum IN(" + string.Join(", ", CurrentOffice.MissingPatientIds.ToArray()) +
                                ")";
                    // Guards against an empty IN list, which the join can produce when the IDs are
                    // empty strings, such as a single empty-string ID.
                    if (!limit.Contains("()"))
                        try
                        {
                            // Read without posting, then converted to a table and posted as its
                            // own batch through GenericReader.
                            var missingPatients =
                                DataConnection.ExecuteQuery(patientQuery + limit, 1000000,
                                    "MissingODPatients-" + CurrentOffice.id, "/api/opendental/patients", returnResults: true, postResults: false);
                            var missingPatientsResult = DatabaseTools.GenericReader(null, 500, "/api/opendental/patients", 0, false, true, "",
                                DatabaseTools.ToDataTable(missingPatients), "MissingPatients" + CurrentClinic, CurrentOffice);
                        }
                        catch (Exception e)
                        {
                            Program.WriteLine("Missing Patient Error: " + e.Message);
                        }

                    CurrentOffice.MissingPatientIds = new List<string>();
                }

                // The main read asks for results back without posting; patients are posted only
                // after the filtering and enrichment below.
                var dbpatientsPrep = DataConnection.ExecuteQuery(patientQuery + limiter, 1000000, "ODPatientsPrep" + CurrentClinic, "/api/opendental/patients Prep PatientList", returnResults: true, postResults: false);
                tableStats.DatabaseStopwatch.Stop();

                // These two result strings are treated as having no rows to process; the sync is
                // still recorded as successful with currentTime.
                if (dbpatientsPrep == "Success" || dbpatientsPrep == "No Results")
                {
                    DrameTia.Jobs.SyncSuccess.Sync("patients", currentTime, 0, 0, CurrentClinic);
                    return true;
                }
                Program.WriteLine("Finished PatientList");
                Statistics.Start(tableStats, "processing");

                //Gets results and puts in PatientsRaw Table
                var patients = DatabaseTools.ToDataTable(dbpatientsPrep);
                // Raw rows are stored in SQLite as PatientsRaw before any filtering.
                SQLiteStorage.ImportDataToSQLiteDatabase("PatientsRaw", patients);
                if (includeMissingPatients)
                {
                    Program.WriteLine("*****\n******\nMissingPatientsRaw  " + patients.Rows.Count);
                    SQLiteStorage.ImportDataToSQLiteDatabase("MissingPatientsRaw", patients);
                }

                // Inner join on reference_id compared as strings: a changed patient outside the
                // families collected by GetPatientList is dropped here. Both values are cast with
                // (string), so the IDs have to come back from ToDataTable as strings or the cast
                // throws.
                var patientsLimited =
                    (from t1 in patients.AsEnumerable()
                        join t2 in CurrentOffice.PatientIdList.AsEnumerable() on (string) t1["reference_id"] equals (string) t2["reference_id"]
                        select t1).Distinct().ToDataTable();

                //Generates PatientsFinal Table which contains the patients and appt count and missed appt count information
                DataTable dt = null;

                // Only an initial sync computes appointment statistics; incremental batches carry
                // neither those columns nor last_visit.
                if (initialSync)
                {
                    Program.WriteLine("Starting Initial Sync patients Prep ApptStatsPrep");
                    Statistics.Start(tableStats, "database");
                    // Counts each patient's appointments across the whole appointment table, with
                    // no date or clinic filter; not_rescheduled counts the rows whose AptStatus is
                    // 5.
                    dbpatientsPrep = DataConnection.ExecuteQuery(@"SELECT patnum,
                           Count(patnum)        AS appttotal,
                           Sum(not_rescheduled) AS not_rescheduled
                    FROM   (SELECT patnum,
                                   CASE
                                     WHEN aptstatus = 5 THEN 1
                                     ELSE 0
                                   END AS not_rescheduled
                            FROM   appointment) AS a2
                    GROUP  BY patnum ", 1000000, "ODPatientsPrepApptStats" + CurrentClinic, "/api/opendental/patients Prep ApptStatsPrep", returnResults: true, postResults: false);
                    Statistics.Start(tableStats, "processing");

                    var apptstatsRaw = DatabaseTools.ToDataTable(dbpatientsPrep);
                    if (includeMissingPatients)
                    {
                        Program.WriteLine("*****\n******\nMissingApptStatsPrep  " + apptstatsRaw.Rows.Count);
                        SQLiteStorage.ImportDataToSQLiteDatabase("MissingApptStatsPrep", apptstatsRaw);
                    }


                    DataTable apptsmissedRaw = null;

                    // For PMS versions above 5.0.0 and below 17.2.0, missed appointments come from
                    // histappointment; any other version, including exactly 17.2.0, falls back to
                    // security log text.
                    if (Config.PMSVersionLong < System.Version.Parse("17.2.0") &&
                        Config.PMSVersionLong > System.Version.Parse("5.0.0"))
                    {
                        Statistics.Start(tableStats, "database");
                        Program.WriteLine("Starting Initial Sync patients Prep ApptsMissed");

                        // Counts each patient's past histappointment rows with AptStatus 5 and
                        // takes the latest such date as last_visit.
                        dbpatientsPrep = DataConnection.ExecuteQuery(
                            $" SELECT patnum,COUNT(*)  AS missed_appts, DATE_FORMAT(MAX(AptDateTime), \"%Y-%m-%d\") as last_visit FROM `histappointment` WHERE AptStatus =5 AND AptDateTime< NOW() GROUP BY patnum ",
                            1000000, "ODPatientsPrepHist" + CurrentClinic, "/api/opendental/patients Prep ApptsMissed", returnResults: true, postResults: false);
                        Statistics.Start(tableStats, "processing");

                        apptsmissedRaw = DatabaseTools.ToDataTable(dbpatientsPrep);
                    }
                    else
                    {
                        Statistics.Start(tableStats, "database");

                        // Pairs each patient's latest appointment date since the historical
                        // minimum with their security log lines of permission type 23 or 26. The
                        // WHERE on logtext discards the RIGHT JOIN's unmatched rows, whose log
                        // columns are NULL, so patients with no such log line get no row.
                        dbpatientsPrep = DataConnection.ExecuteQuery($@"SELECT patnum,logtext,last_visit
                                    FROM `securitylog` as s
                                    RIGHT JOIN (SELECT distinct patnum AS reference_id, DATE_FORMAT(MAX(AptDateTime), ""%Y-%m-%d"") as last_visit
                                            FROM   appointment
                                            WHERE  aptdatetime >= '{SyncSettings.GarleVan.HistoricalMinimumRecordDate}'
                                                {(Config.MultiClinic ? " AND ClinicNum = " + CurrentOffice.ReferenceId : "")}  GROUP BY patnum) as l on l.reference_id = s.patnum
											WHERE logtext !=''
                                            AND (permtype=23 OR permtype=26)", 1000000, "ODPatientsPrepBroken" + CurrentClinic,
                            "/api/opendental/patients ODPatientsPrepBroken-" + CurrentClinic, returnResults: true, postResults: false);

                        Statistics.Start(tableStats, "processing");
                        var tempmissedtable = DatabaseTools.ToDataTable(dbpatientsPrep);
                        if (includeMissingPatients) SQLiteStorage.ImportDataToSQLiteDatabase("MissingLogResults", tempmissedtable);

                        // A log line counts as a missed appointment when it holds "D9986" or ",
                        // Broke". Grouping by patient and last visit gives one row per patient,
                        // whose missed_appts counts all of its log lines.
                        apptsmissedRaw = tempmissedtable.AsEnumerable().Where(dr => dr["logtext"].ToString().Contains("D9986") || dr["logtext"].ToString().Contains(", Broke")).Select(dr => new { patnum = dr["patnum"], logtext = dr["logtext"], last_visit = dr["last_visit"] })
                        .GroupBy(g => new { g.patnum, g.last_visit })
                        .Select(g => new { patnum = g.Key.patnum, missed_appts = g.Count(), last_visit = g.Key.last_visit }).ToDataTable();


                        if (includeMissingPatients) SQLiteStorage.ImportDataToSQLiteDatabase("MissingApptsMissed2", apptsmissedRaw);
                    }


                    // Left join: every patient with appointments keeps a row, and those without a
                    // missed row get missed_appts 0 and an empty last_visit, so last_visit is
                    // filled only from the missed-appointment source. Convert.ToDecimal makes all
                    // counts decimal, which the unboxing (decimal) casts in the rate step below
                    // need.
                    var apptsmissedNounion = (from a in apptstatsRaw.AsEnumerable()
                        join am in apptsmissedRaw.AsEnumerable() on (string) a["patnum"] equals (string) am["patnum"] into
                            joinedT
                        from oj in joinedT.DefaultIfEmpty()
                        select new
                        {
                            patnum = a["patnum"],
                            appttotal = Convert.ToDecimal(a["appttotal"]),
                            not_rescheduled = Convert.ToDecimal(a["not_rescheduled"]),
                            missed_appts = oj == null ? 0 : Convert.ToDecimal(oj["missed_appts"]),
                            last_visit = oj == null ? "" : oj["last_visit"],
                        }).Distinct().ToDataTable();
                    Program.WriteLine("Starting Initial Sync ApptStatsFinal");


                    if (includeMissingPatients)
                    {
                        Program.WriteLine("*****\n******\nMissing Patient Info:  ApptStats  " +
                                          apptsmissedNounion.Rows.Count);
                        SQLiteStorage.ImportDataToSQLiteDatabase("MissingApptStats", apptsmissedNounion);
                    }


                    // Rates are rounded to two places with Math.Round's default banker's rounding.
                    // Example: appttotal 8, not_rescheduled 2 and missed_appts 1 give
                    // adjusted_show_rate 1 - 2/8 = 0.75 and show_rate 1 - 1/8 = 0.875, which
                    // rounds to 0.88. appttotal comes from COUNT over a group, so it is at least 1
                    // and never zero.
                    var apptstats = apptsmissedNounion.AsEnumerable().Select(t1 => new
                    {
                        reference_id = t1["patnum"],
                        appt_total = t1["appttotal"],
                        rescheduled_count = t1["not_rescheduled"],
                        missed_count = t1["missed_appts"],
                        last_visit = t1["last_visit"],
                        adjusted_show_rate = Math.Round(1 - (decimal) t1["not_rescheduled"] / (decimal) t1["appttotal"], 2),
                        show_rate = Math.Round(1 - (decimal) t1["missed_appts"] / (decimal) t1["appttotal"], 2),
                    }).Distinct().ToDataTable();


                    if (includeMissingPatients)
                        SQLiteStorage.ImportDataToSQLiteDatabase("MissingApptStatsFinal", apptstats);


                    // Left join of the filtered patients with the stats: patients without
                    // appointment rows get zeros and an empty last_visit. The ssn step strips
                    // every non-digit from the last four characters, so "5-67" becomes "567".
                    var patientsFinal =
                    (from t1 in patientsLimited.AsEnumerable()
                     join oj in apptstats.AsEnumerable() on (string) t1["reference_id"] equals (string) oj["reference_id"]
                     into joinedT
                     from b in joinedT.DefaultIfEmpty()
                     select new
                     {
                         reference_id = t1["reference_id"],
                         parent_id = t1["parent_id"],
                         family_id = t1["family_id"],
                         last_name = t1["last_name"],
                         first_name = t1["first_name"],
                         preferred_name = t1["preferred_name"],
                         reference_status = t1["reference_status"],
                         gender = t1["gender"],
                         birthday = t1["birthday"],
                         language_code = t1["language_code"],
                         address = t1["address"],
                         address2 = t1["address2"],
                         city = t1["city"],
                         state = t1["state"],
                         zip = t1["zip"],
                         home_phone = t1["home_phone"],
                         work_phone = t1["work_phone"],
                         wireless_phone = t1["wireless_phone"],
                         guarantor = t1["guarantor"],
                         email = t1["email"],
                         ssn = Regex.Replace((string) t1["ssn"], "[^0-9]", ""),
                         preferred_confirm = t1["preferred_confirm"],
                         preferred_contact = t1["preferred_contact"],
                         preferred_recall = t1["preferred_recall"],
                         preferred_confidential = t1["preferred_confidential"],
                         first_visit = t1["first_visit"],
                         last_visit = b == null ? "" : b["last_visit"],
                         medication_alert = t1["patient_alert"],
                         patient_alert =t1["patient_alert"],
                         appointment_missed = b == null ? 0 : b["missed_count"],
                         appointment_not_rescheduled = b == null ? 0 : b["rescheduled_count"],
                         appointment_total = b == null ? 0 : b["appt_total"],
                         adjusted_show_rate = b == null ? 0 : b["adjusted_show_rate"],
                         appointment_show_rate = b == null ? 0 : b["show_rate"],
                         insurance_estimate = t1["insurance_estimate"],
                         total_balance = t1["total_balance"]
                     }).Distinct().ToDataTable();

                    dt = patientsFinal;

                    if (includeMissingPatients)
                    {
                        Program.WriteLine("*****\n******\nMissing Patient Info:  PatientsFinal  " + patientsFinal.Rows.Count);
                        SQLiteStorage.ImportDataToSQLiteDatabase("MissingPatientsFinal", patientsFinal);
                    }
                }
                else
                {
                    //If you are not doing an intial sync dont count missed, and rescheduled appointments
                    var patientsFinal =
                    (from t1 in patientsLimited.AsEnumerable()
                     select new
                     {
                         reference_id = t1["reference_id"],
                         parent_id = t1["parent_id"],
                         family_id = t1["family_id"],
                         last_name = t1["last_name"],
                         first_name = t1["first_name"],
                         preferred_name = t1["preferred_name"],
                         reference_status = t1["reference_status"],
                         gender = t1["gender"],
                         birthday = t1["birthday"],
                         language_code = t1["language_code"],
                         address = t1["address"],
                         address2 = t1["address2"],
                         city = t1["city"],
                         state = t1["state"],
                         zip = t1["zip"],
                         home_phone = t1["home_phone"],
                         work_phone = t1["work_phone"],
                         wireless_phone = t1["wireless_phone"],
                         guarantor = t1["guarantor"],
                         email = t1["email"],
                         ssn = Regex.Replace((string) t1["ssn"], "[^0-9]", ""),
                         preferred_confirm = t1["preferred_confirm"],
                         preferred_contact = t1["preferred_contact"],
                         preferred_recall = t1["preferred_recall"],
                         preferred_confidential = t1["preferred_confidential"],
                         first_visit = t1["first_visit"],
                         medication_alert = t1["patient_alert"],
                         patient_alert = t1["patient_alert"],
                         insurance_estimate = t1["insurance_estimate"],
                         total_balance = t1["total_balance"]
                     }).Distinct().ToDataTable();

                    dt = patientsFinal;
                }


                // Whichever branch ran, dt holds the rows stored as PatientsFinal, and the same
                // rows are sent below.
                SQLiteStorage.ImportDataToSQLiteDatabase("PatientsFinal", dt);

                if (includeMissingPatients)
                {
                    Program.WriteLine("*****\n******\nMissing Patient Info:  Patients  " + patients.Rows.Count);
                    SQLiteStorage.ImportDataToSQLiteDatabase("MissingPatientsFinal22", patients);
                }


                // Posts dt to the patients endpoint through GenericReader under a name carrying
                // the clinic number, then records currentTime with the collected statistics.
                Statistics.Start(tableStats, "sending");
                //Send Results Post Method
                var submitReponses = DatabaseTools.GenericReader(null, 500, "/api/opendental/patients", 0, false, true, "", dt, "FinalPatients" + CurrentClinic, CurrentOffice);

                SyncSuccess.Sync("patients", currentTime, 0, 0, CurrentClinic, tableStats);
                includeMissingPatients = false;
                return true;
            }
            catch (Exception e)
            {
                // Any exception in the steps above is logged and leads to false, and the sync time
                // is then not recorded.
                Program.WriteLine("Error with getting patients: "+e.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Collects every patient whose guarantor also guarantees someone with an appointment on or
        /// after HistoricalMinimumRecordDate, so whole families are included even if only one
        /// member was seen. In multi-clinic mode the ClinicNum filter sits outside the subquery and
        /// applies to each patient's own clinic. The distinct IDs replace
        /// CurrentOffice.PatientIdList and are also stored in SQLite as PatIdList.
        /// </summary>
        public static void GetPatientList(Office CurrentOffice, DataProcessingStatistics tableStats)
        {
            //Get Patient list of all patients with appointments in the table
            var dbPatientIdList = DataConnection.ExecuteQuery(
                $@"SELECT distinct patnum AS reference_id  FROM   patient WHERE guarantor IN(
                            SELECT distinct guarantor FROM appointment as a
                            join patient as p on p.patnum = a.patnum
                             WHERE  aptdatetime >= '{SyncSettings.GarleVan.HistoricalMinimumRecordDate}'
                            )
                         {(Config.MultiClinic ? " AND ClinicNum = " + CurrentOffice.ReferenceId : "")}", 500000,
                "PatientFilterByAppt-" + Config.CurrentClinic, "/api/opendental/patients Prep Appointment Patient Limiters", returnResults: true, postResults: false);
            Statistics.Start(tableStats, "processing");

            //Will be used to limit the patients we send to patients with appointments
            CurrentOffice.PatientIdList = (from t1 in DatabaseTools.ToDataTable(dbPatientIdList).AsEnumerable()
                                           select new { reference_id = t1["reference_id"] }).Distinct().ToDataTable();

            SQLiteStorage.ImportDataToSQLiteDatabase("PatIdList", CurrentOffice.PatientIdList);
        }
    }
}
