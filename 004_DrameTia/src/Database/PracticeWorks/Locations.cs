/*
 * Sends resource definitions as locations, skipping any whose name contains "unused"; the query
 * outcome is ignored and the method returns true.
 */
using System.Data.Odbc;

namespace DrameTia.Database.PracticeWorks
{
    class Locations
    {
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }

            DataConnection.ExecuteQuery(@"SELECT ""Resource ID"" AS reference_id, ""Resource name"" AS title FROM ""Resource Definitions""
                  WHERE ""Resource name"" NOT LIKE '%unused%'",
                  SyncSettings.GarleVan.PageSize, "Locations", "/api/opendental/locations");

            return true;
        }

    }
}
