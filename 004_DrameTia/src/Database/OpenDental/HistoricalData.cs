/*
 * Sends historical appointments for one clinic from the practice database to a remote endpoint.
 * GetAppointments queries appointments, procedures, procedure codes and patient guarantors, gets
 * each result back as a string, and turns each into a DataTable. It then joins and groups these
 * tables in memory so each appointment carries its family, a total fee and a JSON array of its
 * procedures. The finished table is posted through DatabaseTools.GenericReader, and SyncSuccess
 * records the run time. When the appointment query reports no rows, the posting step is skipped.
 */
using System;
using System.Data;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.Data.SQLite;
using Quartz;
using System.Timers;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using DrameTia.Settings;
using DrameTia.Jobs;
using Task = System.Threading.Tasks.Task;


namespace DrameTia.Database.OpenDental
{
    public class HistoricalData
    {
        public static int multiples = 1;
        /// <summary>
        /// Returns false only when the post response mentions an error. Every other path, including
        /// an empty appointment window, records a sync and returns true.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            Office configOffice = Office.GetOffice(CurrentClinic);
            // This is taken before any query runs, so the recorded sync time marks the start of
            // this run rather than its end.
            String SyncDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string lastUpdate = SyncSettings.GarleVan.HistoricalMinimumRecordDate; //will keep this original start date going forward
            // An initial sync reaches back to the configured minimum record date, while a later
            // run starts from Scheduling.LastUpdate.
            if (!initialSync)
            {
                lastUpdate = Scheduling.LastUpdate;
            }
           
            // Broken appointments (status 5) are excluded. Length is the count of pattern
            // characters other than '/' times 5, so "XX//XX" gives 4 × 5 = 20. A hygiene
            // appointment with a hygienist set is tagged hygiene and credited to provhyg; every
            // other appointment goes to provnum.
            var aptsquery = "SELECT DISTINCT\r\n\t                appointment.aptnum AS reference_id,\r\n\t                appointment.patnum AS patient_reference_id,\r\n\t                aptstatus AS reference_status,\r\n\t                Date_format( aptdatetime, '%Y-%m-%d %T' ) AS start_at,\r\n\t                ( Char_length( REPLACE ( pattern, '/', '' ) ) * 5 ) AS appointment_length,\r\n                CASE\r\n\t\t                WHEN ( ishygiene = 1 AND provhyg != 0 ) THEN\r\n\t\t                'hygiene' ELSE 'dentist'\r\n\t                END AS specialty,\r\n                CASE\r\n\t\t                WHEN ( ishygiene = 1 AND provhyg != 0 ) THEN\r\n\t\t                provhyg ELSE appointment.provnum\r\n\t                END AS provider_reference_id\r\n                FROM\r\n\t                appointment\r\n\t                LEFT JOIN provider AS p ON p.provnum = appointment.provnum\r\n                WHERE aptstatus!=5 AND\r\n                   aptdatetime >= Date_format('" + lastUpdate + "', '%Y-%m-%d %T') " + (Config.MultiClinic ? " AND ClinicNum = " + configOffice.ReferenceId : "") + "\r\n            GROUP BY\r\n            appointment.aptnum";
            var AppointmentsList = DataConnection.ExecuteQuery(aptsquery, 500000, "patient", "/api/opendental/historical  Prep AppointmentList", true, false);

            // These status strings come back in place of data. Nothing is posted, but the sync is
            // still recorded with zero counts.
            if (AppointmentsList == "Success" || AppointmentsList == "No Results") { 
                SyncSuccess.Sync("historical_appointments", SyncDate, 0, 0, CurrentClinic);
                return true;
            }

            DataTable dtAppointmentsList = DatabaseTools.ToDataTable(AppointmentsList);
            // Procedures are filtered by their own procdate, not by appointment date, using the
            // same start date and clinic filter.
            string procsquery = DataConnection.ExecuteQuery("SELECT procnum, procfee, codenum, aptnum FROM procedurelog\r\n\t\t\t         WHERE  procedurelog.procdate >= Date_format('"+ lastUpdate + "', '%Y-%m-%d %T')"+(Config.MultiClinic ? " AND ClinicNum = "+configOffice.ReferenceId: ""), 500000, "patient", "/api/opendental/historical  Prep ProcedureLog", true, false);
            DataTable dtProcedureLog = DatabaseTools.ToDataTable(procsquery);
            // Procedure codes and patients are loaded in full, with no date or clinic filter, and
            // serve only as lookup tables for the joins below.
            string procCodesquery = DataConnection.ExecuteQuery("SELECT codenum, proccode, descript, ishygiene FROM procedurecode", 500000, "patient", "/api/opendental/historical  Prep ProcCodes", true, false);
            DataTable dtProcCodes = DatabaseTools.ToDataTable(procCodesquery);

            string getGuarantorQuery = DataConnection.ExecuteQuery("SELECT PatNum, Guarantor FROM patient", 500000, "patient", "/api/opendental/historical  Prep Guarantor", true, false);
            DataTable dtGuarantors = DatabaseTools.ToDataTable(getGuarantorQuery);
            // Procedures are left-joined to codes by codenum, compared as strings. A procedure
            // with no matching code keeps empty code, description and hygiene values, and an empty
            // fee becomes "0" so the later decimal sums can parse it.
            DataTable appprocsList3 = (from apt in dtProcedureLog.AsEnumerable() join procCodes in dtProcCodes.AsEnumerable().DefaultIfEmpty() on (string)apt["codenum"] equals (string)procCodes["codenum"] into joinedTable from oj in joinedTable.DefaultIfEmpty() select new { procnum = apt["procnum"], appointment_reference_id = apt["aptnum"], code = oj == null ? string.Empty : oj["proccode"], description = oj == null ? string.Empty : oj["descript"], is_hygiene = oj == null ? string.Empty : oj["ishygiene"], procfee = (string.IsNullOrEmpty((string)apt["procfee"]) ? "0" : apt["procfee"]) }).Distinct().ToDataTable();

            // With no procedures in the window the appointments go out without procedures.
            // Rows are grouped by procnum first, so a procedure repeated by the joins is counted
            // once per group; its fee is the sum over that group, and code and description come
            // from the group's first row.
            DataTable newTableAppProcs = (from r in appprocsList3.AsEnumerable()
                                         group r by r["procnum"] into g
                                         select new { g, row = g.First() }).Select(b=> new
                                         {appointment_reference_id = b.row.Field<string>("appointment_reference_id"), total_fee = b.g.Sum(r => Convert.ToDecimal(r.Field<string>("procfee"))), procedures = "{\"procedure_fee\":\"" + b.g.Sum(r => Convert.ToDecimal(r.Field<string>("procfee"))).ToString() + "\",\"code\":\"" + b.row.Field<string>("code") + "\",\"description\":" + JsonConvert.ToString(b.row.Field<string>("description")) + ",\"is_hygiene\":\"" + b.row.Field<string>("is_hygiene")+ "\"}" }).Distinct().ToDataTable();

            // The per-procedure rows are regrouped by appointment. For example, procedures with
            // fees 50 and 30 on one appointment give a total_fee of 80 and two comma-joined JSON
            // objects.
            DataTable newTable2 = (from r in newTableAppProcs.AsEnumerable()
                                   group r by r["appointment_reference_id"] into g
                                   select new
                                   {
                                       appointment_reference_id = g.Key,
                                       total_fee = g.Sum(r => r.Field<decimal>("total_fee")),
                                       procedures = string.Join(",", g.Select(ee => (object)ee["procedures"]).ToList())
                                   }).Distinct().ToDataTable();

            // The guarantor join is an inner join, so an appointment whose patient is absent from
            // the patient table is left out. The procedure join is a left join, so appointments
            // without procedures get an empty total_fee and empty procedures.
            var results1 = from myRow1 in dtAppointmentsList.AsEnumerable()
                          join myRow2 in dtGuarantors.AsEnumerable().DefaultIfEmpty() on (string)myRow1["patient_reference_id"] equals (string)myRow2["PatNum"]

                          join myRow3 in newTable2.AsEnumerable()
                          on (string)myRow1["reference_id"] equals (string)myRow3["appointment_reference_id"] into alltables

                          from j in alltables.DefaultIfEmpty()
                          select new { reference_id = myRow1["reference_id"],
                              patient_reference_id = myRow1["patient_reference_id"],
                              family_reference_id = myRow2["Guarantor"],
                              reference_status = myRow1["reference_status"],
                              provider_reference_id = myRow1["provider_reference_id"],
                              start_at = myRow1["start_at"],
                              appointment_length = myRow1["appointment_length"],
                              specialty = myRow1["specialty"],
                              total_fee = j == null ? string.Empty : j["total_fee"],
                              procedures = j == null ? string.Empty : "["+j["procedures"]+"]"
                          };

            // Each anonymous-type property becomes a column of the posted table, so renaming a
            // property changes the field sent.
            DataTable inputDataTable = results1.ToDataTable();

            // The table is passed as the payload, with a label that includes the clinic number.
            var postRequest = DatabaseTools.GenericReader(null, 500, "/api/opendental/historical_appointments", 0, false, true, "", inputDataTable, "HistoricalData" + CurrentClinic.ToString(), configOffice, null, "NA");

            // The check is case-insensitive and matches "error" anywhere in the response. A failed
            // post returns before the sync is recorded.
            if (postRequest.ToLower().Contains("error"))
            {
                return false;
            }

            SyncSuccess.Sync("historical_appointments", SyncDate, 0, 0, CurrentClinic);
            return true;
        }

        /// <summary>
        /// Returns true whether or not Config.stopProcess is set, and runs no queries.
        /// </summary>
        public static bool GetProcedures()
        {
            if(Config.stopProcess) return true;

            return true;
        }
    }
}
