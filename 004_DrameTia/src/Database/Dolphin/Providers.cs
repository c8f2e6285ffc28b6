/*
 * Sends every employee with empStatus = 1 to the providers endpoint through DB.ExecuteQuery, using
 * the last 12 characters of empID as reference_id and the login as abbr. It returns true whatever
 * the query returns and records no sync time.
 */
using DrameTia.Jobs;

namespace DrameTia.Database.Dolphin
{
    class Providers
    {
        public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office.GetOffice(CurrentClinic);
            if (Config.stopProcess)
            {
                return true;
            }

            DB.ExecuteQuery($@"SELECT RIGHT([empID],12) as reference_id
                      ,[empFirstName] as first_name
                      ,[empLastName] as last_name
                      ,[empLogin] as abbr
                      ,[emptCode] as credentials
                  FROM [DolphinPlatform].[dbo].[Employees]
                  WHERE empStatus=1", SyncSettings.GarleVan.PageSize, "Providers", "/api/practicemanagement/providers", false, true, 0, null,CurrentClinic);
            return true;
        }
    }
}
