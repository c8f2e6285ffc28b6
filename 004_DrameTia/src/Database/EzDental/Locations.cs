/*
 * Reads the RSC_DAT table, keeps the resources whose Type is "3", and sends them to the locations
 * endpoint of the chosen office through the generic reader.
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
    class Locations {
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            Office clinic = Office.GetOffice(CurrentClinic);

            DataTable table1 = ETL.ParseTable("RSC_DAT");
            if (table1 == null)
                return false;

            var locations = table1.AsEnumerable()
            .Where(t1 => (string) t1["Type"] == "3")
            .SelectMany(row => new[] {
                    new {Type = row["Type"], RscId = row["RscId"], Label = !string.IsNullOrEmpty(row["Title"].ToString()) ? row["Title"] : row["RscId"]}
                });

            var dt2 = CustomLINQtoDataSetMethods.ToDataTable(locations);

            DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/locations", 0, false, true, "", dt2, "EZLocations", clinic);

            return true;
        }
    }
}
