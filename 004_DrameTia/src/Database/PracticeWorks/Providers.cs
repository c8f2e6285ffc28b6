/*
 * Sends the employee list as providers, with short code, names, degree and schedule color, through
 * ExecuteQuery, which posts it. False is returned when the status contains "error".
 */
using DrameTia.Settings;
using System;
using System.Linq;

namespace DrameTia.Database.PracticeWorks
{
    class Providers
    {
        public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }

            string response = DataConnection.ExecuteQuery(@"SELECT ""Employee ID"" as reference_id,
                    ""Short code"" as abbr,
                    ""First Name"" AS first_name,
                    ""Last Name"" as last_name,
                    Degree as credentials,
                    ""Schedule RGB"" as color
                    FROM ""Employee list""",
                    SyncSettings.GarleVan.PageSize, "Providers", "/api/practicemanagement/providers");

            if (response.ToLower().Contains("error")) { return false; }

            return true;
        }
    }
}
