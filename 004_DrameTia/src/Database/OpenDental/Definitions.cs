/*
 * Sends appointment status definitions and visible appointment types to the status endpoint, then
 * sends the server's database list to the office-info endpoint; returns false only when the first
 * send reports an error.
 */
using DrameTia.Settings;
using System;
using System.Linq;

namespace DrameTia.Database.OpenDental
{
    class Definitions
    {
        
        public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
        {
            string results = "";

            // Both halves of the UNION produce the same five columns; appointment types are tagged
            // with category '5' and code 'AppointmentTypes', and names shorter than two characters
            // are dropped.
            results = DataConnection.ExecuteQuery(@"SELECT DISTINCT DefNum AS reference_status, Category AS category, ItemName AS title, ItemValue AS code, '' as color from definition WHERE category = 2 AND CHAR_LENGTH(ItemName)>1
                    UNION ALL
                    SELECT AppointmentTypeNum as reference_status, '5' as category, AppointmentTypeName as title, 
                    'AppointmentTypes' as code, AppointmentTypeColor as color FROM appointmenttype WHERE IsHidden = 0 AND CHAR_LENGTH(AppointmentTypeName)>1", SyncSettings.GarleVan.PageSize, "AppointmentStatuses" + CurrentClinic, "/api/opendental/appointment_statuses", false, true, 0, null, CurrentClinic);
            if (results.ToLower().Contains("error"))
            {
                return false;
            }

            // This result is not checked, so the method returns true whatever this send reports.
            results = DataConnection.ExecuteQuery("show databases;", SyncSettings.GarleVan.PageSize, "databases" + CurrentClinic, "/api/connector/officeinfo", false,true,0,null,1);

            return true;
        }
    }
}
