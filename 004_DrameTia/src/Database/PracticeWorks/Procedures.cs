/*
 * Collects the procedures attached to appointments and sends them to the server. GetProcedures
 * fetches every procedure on appointments since the minimum record date without posting. It stores
 * the raw rows in SQLite, narrows them to appointments in Appointments.ShortList, stores that
 * subset too, and posts it. UpdateProcedures fetches only procedures entered since
 * Scheduling.LastUpdate and lets ExecuteQuery post them directly. Both record a sync time taken
 * before querying when posting succeeds.
 */
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;
using DrameTia.Settings;
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.PracticeWorks
{
    class Procedures
    {
        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            String syncDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Config.stopProcess)
            {
                return true;
            }

            // Only rows with a positive TransID and a medical code are kept; the LEFT JOINs yield
            // one row per plan detail on each appointment.
            string response = DataConnection.ExecuteQuery(@"SELECT  ""TransID""                               AS reference_id,
                           a.""Visit id""                              AS appointment_reference_id,
                           proc.Amount 								AS procedure_fee,
                           procnames.""User ID"" AS abbreviated_description,
                           procnames.""Medical code"" as code,
                           procnames.Description as description
                    FROM   ""appointments"" as a
                    LEFT JOIN ""Tx Plan Details"" as proc on proc.""Visit ID"" = a.""Visit ID""
                    LEFT JOIN ""Tx Code Defs"" as procnames on procnames.""Tx code ID"" = proc.""Tx code ID""
                    WHERE  transid >0 AND a.Date >= '" + SyncSettings.GarleVan.MinimumRecordDate + @"'
                    AND procnames.""Medical code"" IS NOT NULL",
                            100000, "ProceduresPrep", "/api/practicemanagement/appointments/procedures prep", true, false);
            // A failed query returns its status, not rows.
            if (response == "Error" || response == "TryAgain") { return false; }

            Office ThisOffice = Office.GetOffice(1);
            DataTable dtSchema = DatabaseTools.ToDataTable(response);

            // The unfiltered rows are stored here, before the join narrows them; the filtered set
            // is stored separately as AppointmentProcedures2.
            SQLiteStorage.ImportDataToSQLiteDatabase("AppointmentProcedures", dtSchema);

            // Get Only Procedures for imported appointments
            Program.WriteLine("Procedures step 1 ", true);
            // The join keeps only procedures whose appointment_reference_id is a reference_id in
            // Appointments.ShortList, so that list must be filled first; an empty list leaves
            // nothing to post.
            dtSchema = CustomLINQtoDataSetMethods.ToDataTable(dtSchema.AsEnumerable()
                                    .Join(Appointments.ShortList.AsEnumerable(),
                                            t1 => (string)t1["appointment_reference_id"], t2 => (string)t2["reference_id"],
                                            (t1, t2) => t1).Distinct());

            SQLiteStorage.ImportDataToSQLiteDatabase("AppointmentProcedures2", dtSchema);

            Program.WriteLine("Procedures step 2 ", true);
            // End Filter Content

            response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/appointments/procedures", 0, false, true, "", dtSchema, "Procedures", ThisOffice);

            // A response containing "error" in any case returns false and skips recording the
            // sync.
            if (response.ToLower().Contains("error")) { return false; }
            else if (response == "Success" || response == "No Results")
            {
                SyncSuccess.Sync("procedures", syncDate, 0, 0, 1);
            }

            return true;
        }

        public static bool UpdateProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            String syncDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Config.stopProcess)
            {
                return true;
            }

            // Same query as GetProcedures, plus a filter on entry date at or after
            // Scheduling.LastUpdate, so only newer entries are sent. With returnResults false,
            // ExecuteQuery posts the rows itself and returns only a status string.
            string response = DataConnection.ExecuteQuery(@"SELECT  ""TransID""                               AS reference_id,
                           a.""Visit id""                              AS appointment_reference_id,
                           proc.Amount 								AS procedure_fee,
                           procnames.""User ID"" AS abbreviated_description,
                           procnames.""Medical code"" as code,
                           procnames.Description as description
                    FROM   ""appointments"" as a
                    LEFT JOIN ""Tx Plan Details"" as proc on proc.""Visit ID"" = a.""Visit ID""
                    LEFT JOIN ""Tx Code Defs"" as procnames on procnames.""Tx code ID"" = proc.""Tx code ID""
                    WHERE  transid >0 AND a.Date >= '" + SyncSettings.GarleVan.MinimumRecordDate + @"'
                AND proc.""Entry date"" >= '" + Scheduling.LastUpdate + @"'
                AND procnames.""Medical code"" IS NOT NULL",
                            SyncSettings.GarleVan.PageSize, "Procedures", "/api/opendental/appointments/procedures", false);

            DataTable dtSchema = DatabaseTools.ToDataTable(response);

            SQLiteStorage.ImportDataToSQLiteDatabase("AppointmentProcedures_Update", dtSchema);

            if (response.ToLower().Contains("error")) { return false; }
            else if (response == "Success" || response == "No Results")
            {
                SyncSuccess.Sync("procedures", syncDate, 0, 0, 1);
            }

            return true;
        }
    }
}
