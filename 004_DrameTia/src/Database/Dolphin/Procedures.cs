/*
 * Sends appointments scheduled on or after a cut-off, leaving out those with status code 'X', to
 * the appointment procedures endpoint through DB.ExecuteQuery. Each row carries its appointment
 * type's code and description. The cut-off is three months back on an initial sync and
 * Scheduling.LastUpdate otherwise, and Config.MultiClinic limits rows to the office's location. A
 * sync time under "procedures" is recorded unless the returned text contains "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Dolphin
{
    class Procedures
    {
        public static int multiples = 5000;

        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office officeSettings = Settings.Office.GetOffice(CurrentClinic);
            string last = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sDate;
        
            {
                // filter for demo
                DateTime filterDate = DateTime.Now;
                filterDate = filterDate.AddMonths(-3);
                sDate = filterDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (!initialSync)
            {
                // Quotes are doubled because the value is spliced into the quoted schdate literal.
                sDate = $"{Scheduling.LastUpdate}".Replace("'", "''");
            }

            if (Config.stopProcess)
            {
                return true;
            }

            string referenceId = $"{officeSettings?.ReferenceId}".Replace("'", "''");

            string err = DB.ExecuteQuery(
                $@"SELECT          RIGHT([schid],12) as reference_id,
                    RIGHT([schid],12) as appointment_reference_id,
                    AT.[atCode] as code,
                    AT.[atCode] as abbreviated_description,
                    AT.[atDescription] as description
                    FROM   [DolphinPlatform].[dbo].[Schedule] as S
                    LEFT JOIN AppointmentTypes AT ON S.atID = AT.atID
                    WHERE  schdate  >= '{sDate}' AND [ascode]!='X' AND [schid] IS NOT NULL {
                    (Config.MultiClinic ? $" AND S.locID = '{referenceId}'" : "")}", SyncSettings.GarleVan.PageSize, "procedures", "/api/practicemanagement/appointments/procedures", false, true, 0, "", CurrentClinic);


            if (err == "No Results")
            {
                // The value persists across calls: 5000, then 10000, then 20000.
                multiples *= 2;
            }

            if (err.ToLower().Contains("error"))
            {
                return false;
            }

            DrameTia.Jobs.SyncSuccess.Sync("procedures", last, 0, 0, 1);
            return true;
        }
    }
}
