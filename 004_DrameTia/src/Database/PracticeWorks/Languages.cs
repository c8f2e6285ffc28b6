/*
 * Sends a single fixed language row, the code 'eng', through ExecuteQuery; the outcome is ignored
 * and true is returned whether or not a stop was requested.
 */
using System.Data.Odbc;
using System.Data.SqlClient;


namespace DrameTia.Database.PracticeWorks
{
    class Languages
    {
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {

            if (Config.stopProcess)
            {
                return true;
            }

            DataConnection.ExecuteQuery(@"SELECT 'eng' AS codes", SyncSettings.GarleVan.PageSize, "Languages", "/api/opendental/languages");

            return true;

        }
    }

}
