/*
 * Sends current id lists from the Open Dental database to the sync endpoints. Appointments,
 * providers and operatories are sent on every run. Recalls are sent only when the office's patient
 * list has more than 100 rows. Patients are sent once the sync counter reaches 5. The patient set
 * covers everyone who shares a guarantor with a patient seen in the last 36 months. That list goes
 * out in runs of nearby ids through PartitionDataTable, and then once as a whole. A stop request
 * checked between stages returns true. Only appointment, recall and patient sends record a sync
 * time when they report success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class CleanOld
    {
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            Office office = Office.GetOffice(CurrentClinic);
            if (Config.MultiClinic)
            {
                Program.WriteLine("Clearing Data for: " + office.ClinicName);
            }

            if (Config.stopProcess)
            {
                return true;
            }
            String lastUpdateDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Sends ids of appointments from the last three months with status below 6, excluding
            // ignored operatories and, with several clinics, other clinics.
            String cResults = DataConnection.ExecuteQuery($@"SELECT
	                aptnum AS reference_id
                FROM appointment
                WHERE aptdatetime >= DATE_ADD(NOW(), INTERVAL -3 MONTH)
                AND AptStatus < 6
                {(String.IsNullOrEmpty(office.IgnoreLocations) ? "" : " AND op NOT IN ( " + office.IgnoreLocations + ")")}
                {(Config.MultiClinic ? $@" AND ClinicNum = " + office.ReferenceId : "")}", 5000000, "CleanAppointments" + CurrentClinic, "/api/practicemanagement/sync/appointments", false, true, 0, null, office.id);
            if (cResults == "Success" || cResults == "No Results")
            {
                Jobs.SyncSuccess.Sync("clear_appointments",
                    lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic);
            }

            if (Config.stopProcess)
            {
                return true;
            }
            // The recall stage is gated on the office's patient list being present with more than
            // 100 rows.
            if (office.PatientIdList != null && office.PatientIdList.Rows.Count>100)
            {
                lastUpdateDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Excludes disabled recalls and those whose due date is the zero date 0001-01-01;
                // the left join to patient is what allows filtering by the patient's clinic.
                cResults = DataConnection.ExecuteQuery($@"SELECT DISTINCT
                        a.recallnum   AS reference_id
                            FROM   recall AS a
                            left join patient AS p
                                ON a.PatNum = p.PatNum
                        WHERE  isdisabled = 0
                        AND DATE_FORMAT( a.datedue, '%Y-%m-%d') !=""0001-01-01""
                        AND a.DateTStamp >= DATE_ADD(NOW(), INTERVAL -36 MONTH)" +
                                                       (Config.MultiClinic ? " AND p.ClinicNum = " + office.ReferenceId : "")
                    , 5000000, "Prep CleanRecall" + CurrentClinic, "/api/practicemanagement/sync/recalls", true,
                    false, 0, null, office.id);

                DataTable Recalls = DatabaseTools.ToDataTable(cResults);

                // Page size 500000 here means the whole recall table normally goes in one batch.
                cResults = DatabaseTools.GenericReader(null, 500000, "/api/practicemanagement/sync/recalls", 0,
                    false, true, "", Recalls, "CleanRecall" + CurrentClinic, office);
                if (cResults == "Success" || cResults == "No Results")
                {
                    Jobs.SyncSuccess.Sync("clear_recall",
                        lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic);
                }
            }

            

            // Providers and operatories are sent with no result check and no sync record; a NULL
            // IsHidden or IsNotPerson counts as visible.
            cResults = DataConnection.ExecuteQuery(@"SELECT DISTINCT ProvNum AS reference_id FROM provider where " +
                         @" (IsHidden != 1 OR IsHidden IS NULL) and " +
                         @" (IsNotPerson != 1 OR IsNotPerson IS NULL)",
                SyncSettings.GarleVan.PageSize, "CleanProviders" + CurrentClinic, "/api/practicemanagement/sync/providers", false, true, 0, null, office.id);

            // Operatory names of zero or one character are left out.
            cResults = DataConnection.ExecuteQuery($@"SELECT DISTINCT OperatoryNum AS reference_id FROM operatory WHERE " +
                                               $@"(IsHidden != 1 OR IsHidden IS NULL) AND CHAR_LENGTH(OpName)>1" + 
                                               (Config.MultiClinic ? " AND ClinicNum = " + office.ReferenceId : ""), 
                SyncSettings.GarleVan.PageSize, "CleanLocations" + CurrentClinic, "/api/practicemanagement/sync/locations",
                false, true, 0, null, office.id);

            if (Config.stopProcess)
            {
                return true;
            }
            if (Config.SyncCounter >= 5)
            {
                lastUpdateDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Patients arrive ordered by patnum ascending; the LINQ join and Distinct below
                // keep that order, which PartitionDataTable depends on.
                var CleanPatients = DatabaseTools.ToDataTable(
                    DataConnection.ExecuteQuery("SELECT patnum, guarantor FROM patient " +
                        (Config.MultiClinic ? "WHERE ClinicNum = " + office.ReferenceId : "") + " ORDER BY patnum ASC"
                    , 500000,
                        "patient", "/api/practicemanagement/sync/patients Prep Patients", true, false, 0, null,
                        office.id)
                    );
                var patnums = DatabaseTools.ToDataTable(
                    DataConnection.ExecuteQuery(
                        @"SELECT patnum, aptnum  FROM   appointment WHERE  aptdatetime >= DATE_ADD(NOW(), INTERVAL -36 MONTH) " +
                        (Config.MultiClinic ? "AND ClinicNum = " + office.ReferenceId : "")
                    , 500000,
                        "CleanPatientPrep" + CurrentClinic, "/api/practicemanagement/sync/patients Prep Appointments",
                        true, false, 0, null, office.id)
                    );
                // Guarantors of every patient with an appointment in the last 36 months.
                var extNums = CustomLINQtoDataSetMethods.ToDataTable((from t1 in CleanPatients.AsEnumerable()
                        join t2 in patnums.AsEnumerable()
                            on (string) t1["patnum"] equals (string) t2["patnum"]
                        select new {guarantor = t1["guarantor"]})
                    .Distinct());


                // Expands to each patient whose guarantor is in that set; for example, if patient
                // 7 (guarantor 5) had an appointment, patient 8 with guarantor 5 is included even
                // without one.
                var cPatients = CustomLINQtoDataSetMethods.ToDataTable((from t1 in CleanPatients.AsEnumerable()
                        join t2 in extNums.AsEnumerable()
                            on (string) t1["guarantor"] equals (string) t2["guarantor"]
                        select new {reference_id = t1["patnum"]})
                    .Distinct());

                int gapThreshold = 100;

                // With threshold 100, ids 1, 50, 160, 170 split into [1, 50] and [160, 170],
                // because the gap 160 - 50 = 110 exceeds 100.
                List<DataTable> smallerDataTables =
                    PartitionDataTable(cPatients, gapThreshold);
                var smallerTables = new List<DataTable>();
                foreach (DataTable t in smallerDataTables)
                {
                    // Each run is copied into a table holding only reference_id as a string
                    // column.
                    DataTable t2 = new DataTable();
                    t2.Columns.Add("reference_id", typeof(string));
                    foreach (DataRow row in t.Rows)
                    {
                        t2.Rows.Add(row["reference_id"].ToString());
                    }
                    smallerTables.Add(t2);
                }

                foreach (DataTable t in smallerTables)
                {
                    var finalResult = DatabaseTools.GenericReader(null, 500,
                        "/api/practicemanagement/sandbox/patients", 0, false, true, "", t, "CleanPatient" + CurrentClinic, office);
                    Program.WriteLine("PatientResults for: " + office.ClinicName + ", results: " + finalResult);
                }

                string patientResults = DatabaseTools.GenericReader(null, 500,
                    "/api/practicemanagement/sandbox/patients", 0, false, true, "", cPatients, "CleanPatient" + CurrentClinic, office);

                Program.WriteLine("PatientResults for: " + office.ClinicName + ", results: " + patientResults);



                // The full patient list's send decides; a short last page answers "Boost".
                if (patientResults == "Success" || patientResults == "Boost" || patientResults == "No Results")
                {
                    Jobs.SyncSuccess.Sync("clear_patients",
                        lastUpdateDateTime, enums.IntervalType.Daily, 0, CurrentClinic);
                }
            }

            string lastClearedAppointmentsUpdate = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
            {
                lastClearedAppointmentsUpdate = Scheduling.LastUpdate;
            }


            return true;
        }



        /// <summary>
        /// Splits rows into runs in which each patient id (reference_id) is within gapThreshold of
        /// the one before it. Rows are expected in ascending order. An unsorted input can produce negative gaps
        /// that join the same run. An empty table gives an empty list.
        /// </summary>
        public static List<DataTable> PartitionDataTable(DataTable dt, int gapThreshold)
        {
            var partitions = new List<DataTable>();
            // Clone copies the column schema only, so each partition starts empty with the
            // source's columns.
            DataTable currentPartition = dt.Clone();

            int lastPatnum = 0;
            bool isFirstRow = true;

            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToInt32 throws on a non-numeric or null id, which aborts the whole
                // partitioning.
                int patnum = Convert.ToInt32(row["reference_id"]);

                // The first row always opens the first partition, whatever its id.
                if (isFirstRow)
                {
                    currentPartition.ImportRow(row);
                    lastPatnum = patnum;
                    isFirstRow = false;
                }
                else
                {
                    // The gap is measured from the last kept id, not the run's first, so 1, 90,
                    // 180 stay in one run.
                    if (patnum - lastPatnum <= gapThreshold)
                    {
                        currentPartition.ImportRow(row);
                        lastPatnum = patnum;
                    }
                    else
                    {
                        partitions.Add(currentPartition);
                        currentPartition = dt.Clone();
                        currentPartition.ImportRow(row);
                        lastPatnum = patnum;
                    }
                }
            }

            // The open partition is empty only when the input had no rows.
            if (currentPartition.Rows.Count > 0)
            {
                partitions.Add(currentPartition);
            }

            return partitions;
        }
    }
    
}
