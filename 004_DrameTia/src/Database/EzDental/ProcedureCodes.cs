/*
 * Builds the practice's procedure code list with fee schedules attached and uploads it for one
 * clinic office. It parses the code table PROC_CO2 and the fee table FEESCHED, and turns each
 * code's fee rows into JSON object strings. It groups those strings per code into one comma-joined
 * field and joins that field back onto the code rows along with a hygiene flag. The result goes to
 * DatabaseTools.GenericReader, and a sync time is recorded only for the statuses treated as
 * success.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using DrameTia.Database;
using DrameTia.Database.ParseFile;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental
{
    class ProcedureCodes
    {
        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            var office = DrameTia.Settings.Office.GetOffice(CurrentClinic);
            // The timestamp is taken before any parsing, so the recorded sync time marks when this
            // run started, not when the upload finished.
            string syncDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            DataTable dataTable = ETL.ParseTable("PROC_CO2");
            // A table that cannot be parsed ends the run with false before anything is sent.
            if (dataTable == null)
            {
                return false;
            }

            var feeSchedule = ETL.ParseTable("FEESCHED");
            if (feeSchedule == null)
            {
                return false;
            }

            // Left join so every code row is kept; a code with no fee schedule row gets an empty
            // "procedures" string. Each match becomes a small JSON object string, and the hygiene
            // flag is "1" only when ApptType reads 1; a blank or non-numeric one gives "0".
            var FinalProcedureCodes = (from t1 in dataTable.AsEnumerable().DefaultIfEmpty()
                                       join t2 in feeSchedule.AsEnumerable() on (string)t1["CodeId"] equals (string)t2["ProcCodeId"] into joinedT
                                       from oj in joinedT.DefaultIfEmpty()
                                       select new { ProcCodeId = t1["CodeId"], procedures = (oj == null) ? "" : "{\"procedure_fee\":\"" + oj["Amt"] + "\",\"FeeSchedId\":\"" + oj["FeeSchedId"] + "\",\"is_hygiene\":\"" + (((string)t1["ApptType"] == "1") ? "1" : "0") + "\"}" }).Distinct().ToDataTable();

            // Collapses the per-match strings into one row per code, so a code with two fee
            // schedule rows gets fee_schedule_data like {...},{...}, comma-joined with no
            // enclosing brackets.
            var feeSchedleList = (from fs in FinalProcedureCodes.AsEnumerable()

                                  group fs by (fs["ProcCodeId"]) into k
                                  select new { ProcCodeId = k.Key, fee_schedule_data = string.Join(",", k.Select(e => e["procedures"]).ToList()) }
                                  ).Distinct().ToDataTable();

            // The "0" fallback appears only for a code missing from the grouped list; a code that
            // had no fee rows matches and carries the empty string built above.
            var procedureCodes = (from t1 in dataTable.AsEnumerable()
                                  join t2 in feeSchedleList.AsEnumerable() on (string)t1["CodeId"] equals (string)t2["ProcCodeId"] into joinedT
                                  from oj in joinedT.DefaultIfEmpty()
                                  select new { ADACode = t1["ADACode"], AbbrevDesc = t1["AbbrevDesc"], Description = t1["Description"], hygiene = ((string)t1["ApptType"] == "1") ? "1" : "0", fee_schedule_data = (oj == null) ? "0" : oj["fee_schedule_data"] }).Distinct().ToDataTable();

            var minimumRecordDate = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
            {
                minimumRecordDate = Scheduling.LastUpdate;
            }

            //Write and send to server
            string syncStatus = null;
            syncStatus = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/procedure_codes", 0, false, true, "", procedureCodes, "EZProcedureCodes", office);
            // A null status counts as success alongside "Success" and "No Results"; any other
            // status leaves the recorded sync time unchanged.
            if (syncStatus == "Success" || syncStatus == "No Results" || syncStatus == null)
            {
                Jobs.SyncSuccess.Sync("procedures", syncDate);
            }

            // True is returned whatever the upload status was; only a missing source table yields
            // false.
            return true;

        }
    }
}
