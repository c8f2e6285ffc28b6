/*
 * Reads the DEF_DAT table and keeps the rows whose Type is "7". It reshapes each row into an
 * appointment status with a fixed FKey of "2" and passes the rows to the generic reader for the
 * appointment_statuses endpoint of the chosen office.
 */
using System;
using System.Data;
using System.Linq;
using PridaNor;
using DrameTia.Database.ParseFile;
using DrameTia.JSONDataOutput;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental {
    class Definitions {
        public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
        {
            Office clinic = Office.GetOffice(CurrentClinic);

            DataTable table1 = ETL.ParseTable("DEF_DAT");
            if (table1 == null)
                return false;
            Program.WriteLine("Finished Parsing", true, 1, false);


            var appointmentStatuses = table1.AsEnumerable()
                .Where(t1 => (string)t1["Type"] == "7")
                .SelectMany(row => new[] {
                    new {
                        // A Name of "No Show" gives the Code "No_Show". Distinct on the anonymous
                        // type compares all four values, so only rows equal in every field
                        // collapse into one.
                        Name = row["SubType"].ToString().Trim(),
                        FKey = "2",
                        Code = row["Name"].ToString().Trim().Replace(" ", "_"),
                        Label = row["Name"]
                    }

                }).Distinct();

            var dt2 = CustomLINQtoDataSetMethods.ToDataTable(appointmentStatuses);

            DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/appointment_statuses", 0, false, true, "", dt2, "EZDefinitions", clinic);

            return true;
        }
    }
}
