/*
 * Reads visible operatories whose names are longer than one character, limited to the office's
 * clinic in multi-clinic mode, and hands them with the locations endpoint to
 * DataConnection.ExecuteQuery.
 */
using System;
using System.Linq;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class Locations
    {
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            var office = Office.GetOffice(CurrentClinic);

            if (Config.stopProcess) return true;
            var resultString = DataConnection.ExecuteQuery($@"SELECT DISTINCT OperatoryNum AS reference_id, OpName AS title FROM operatory WHERE (IsHidden != 1 OR IsHidden IS NULL) AND CHAR_LENGTH(OpName)>1" + (Config.MultiClinic ? " AND ClinicNum = " + office.ReferenceId : ""), SyncSettings.GarleVan.PageSize, "Locations" + office.ReferenceId, $"/api/opendental/locations", false, true, 0, null, office.id);
            // Returns false only when the result text contains "error" in any letter case; a stop
            // request has already returned true before any query ran.
            if (resultString.ToLower().Contains("error")) return false;

            return true;
        }
    }
}
