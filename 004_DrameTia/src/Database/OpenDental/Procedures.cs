/*
 * Reads appointment procedures from the practice database, keeps only those whose appointment is
 * in Appointments.AppointmentIdList, and posts them to the procedures endpoint, recording the sync
 * time on success. An initial sync covers appointments from the minimum record date on; otherwise
 * only appointments since the last update are read.
 */
using System;
using System.Data;
using System.Linq;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class Procedures
    {
        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            var CurrentOffice = Office.GetOffice(CurrentClinic);
            // dateString bounds the appointment date and DateTStamp only; the procedure date is
            // always bounded by MinimumRecordDate, even on incremental syncs.
            var dateString = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
                dateString = Scheduling.LastUpdate;

            if (Config.stopProcess) return true;

            var currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The IS NOT NULL test makes the LEFT JOIN keep only appointments with at least one
            // matching procedure, and procedures with aptnum or codenum 0 never match.
            // IgnoreLocations is inserted as-is into NOT IN, so it has to be a comma-separated
            // list of operatory values.
            var odResult = DatabaseTools.ToDataTable(DataConnection.ExecuteQuery(
                $@"SELECT DISTINCT
	                procedures.reference_id,
	                procedures.appointment_reference_id,
                    a.patnum as patient_reference_id,
	                procedures.procedure_fee,
	                procedures.proccode as code,
	                procedures.abbreviated_description,
	                procedures.description
                FROM
	                appointment as a
                LEFT JOIN (
	                SELECT
		                p.procnum AS reference_id,
		                p.aptnum AS appointment_reference_id,
		                p.procfee AS procedure_fee,
		                d.proccode AS proccode,
		                d.abbrdesc AS abbreviated_description,
		                d.descript AS description
	                FROM
		                procedurelog AS p
	                LEFT JOIN procedurecode AS d ON p.codenum = d.codenum
	                WHERE
		                p.procdate >= Date_format('{SyncSettings.GarleVan.MinimumRecordDate}', '%Y-%m-%d %T')
	                AND p.aptnum != 0
	                AND p.codenum != 0
                ) AS procedures ON procedures.appointment_reference_id = a.AptNum
                WHERE
	                aptdatetime >= Date_format('{dateString}', '%Y-%m-%d %T')
                AND procedures.reference_id IS NOT NULL
                AND DateTStamp >= DATE_FORMAT('{dateString}','%Y-%m-%d %T'){(Config.MultiClinic ? " AND ClinicNum = " + CurrentOffice.ReferenceId : "") }{(!string.IsNullOrEmpty(CurrentOffice.IgnoreLocations) ? " AND op NOT IN(" + CurrentOffice.IgnoreLocations + ")" : "")}", SyncSettings.GarleVan.PageSize,
                "Procedures" + CurrentClinic, "/api/opendental/appointments/procedures", true, false, 0, null, CurrentOffice.id));
            // An empty or null result still counts as a successful sync.
            if (odResult == null || odResult.Rows.Count == 0)
            {
                DrameTia.Jobs.SyncSuccess.Sync("procedures", currentTime, 0, 0, CurrentClinic);
                return true;
            }

            //Filter table to contain information only to appointments in the Appointment Id List
            odResult = (from t1 in odResult.AsEnumerable()
                join t2 in Appointments.AppointmentIdList.AsEnumerable() on (string) t1["appointment_reference_id"] equals (string) t2["AppointmentId"]
                select t1).Distinct().ToDataTable();
            // The join above drops procedures whose appointment is not in
            // Appointments.AppointmentIdList, so the appointments sync has to fill that list
            // first. A response containing "error" returns false without recording the sync.
            var resultString = DatabaseTools.GenericReader(null, 500, "/api/opendental/appointments/procedures", 0, false, true, "",
                odResult, "AppointmentProcedures" + CurrentClinic, CurrentOffice);
            if (resultString.ToLower().Contains("error")) return false;

            SyncSuccess.Sync("procedures", currentTime, 0, 0, CurrentClinic);
            return true;
        }
    }
}
