/*
 * Reads each employee's id and full name, which joins the first and last name with a space, and
 * sends the rows to the pm_users endpoint in pages of the configured page size. Any response
 * containing "error" returns false, and no sync time is stored.
 */
using DrameTia.Settings;

namespace DrameTia.Database.PracticeWorks
{
    class Users
    {
        public static bool GetUsers(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
                return true;

            string q = @"SELECT ""Employee ID"" as reference_id, CONCAT(CONCAT(""First Name"", ' '), ""Last Name"") as name FROM ""Employee list""";
            q = DataConnection.ExecuteQuery(q, SyncSettings.GarleVan.PageSize, "Employees", "/api/opendental/pm_users", false, true);
            if (q.ToLower().Contains("error"))
                return false;
            return true;
        }
    }
}
