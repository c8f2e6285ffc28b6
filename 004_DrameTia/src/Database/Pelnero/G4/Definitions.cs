/*
 * Reads the DEF_DAT table, keeps rows whose Type is "120", reshapes them into appointment status
 * records and posts them to the appointment statuses endpoint. Returns false when the table is
 * missing or any step throws. Returns true once the post call returns, whatever message it gives.
 */
using System;
using System.Data;
using System.Linq;
using DrameTia.Database;
using DrameTia.JSONDataOutput;
using DrameTia.Properties;
using DrameTia.Database.ParseFile;
using System.ServiceProcess;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.Pelnero.G4
{
    class Definitions
    {
        public static bool GetDefinitions()
        {
            try
            {
                DataTable def_dat = ETL.ParseTable("DEF_DAT");

                if (def_dat == null)
                {
                    Program.WriteLine("No Data retrieved from DEF_DAT", true);
                    return false;
                }

                EnumerableRowCollection<DataRow> defdat = def_dat.AsEnumerable().Where(t1 => (string)t1["Type"] == "120");

                DataTable Appointment_Statuses = CustomLINQtoDataSetMethods.ToDataTable(
                    (from b in defdat.SelectMany(row => new[]
                                                                 {
                                                        new
                                                        {
                                                            // An empty Status or Code falls back to Description.
                                                            // Code is trimmed and its spaces become underscores,
                                                            // so " New Patient " gives "New_Patient".
                                                            // practice_id is "2" for every row, and the
                                                            // one-element array makes SelectMany behave like a
                                                            // plain Select.
                                                            reference_id = (string.IsNullOrEmpty((string)row["Status"]) ? row["Description"] : row["Status"].ToString()),
                                                            practice_id = "2",
                                                            code = (string.IsNullOrEmpty((string)row["Code"]) ? row["Description"] : row["Code"].ToString().Trim().Replace(" ", "_")),
                                                            name = row["Description"]

                                                        }
                                                                 })
                     select new
                     {
                         reference_id = b.reference_id,
                         practice_id = b.practice_id,
                         code = b.code,
                         name = b.name
                     }).Distinct());

                string returnMess = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/appointment_statuses", 0, false, true, "", Appointment_Statuses, "", null, null, "NA");

                return true;
            }
            catch (Exception e)
            {
                // A failure anywhere in reading, reshaping or posting ends here and is logged, not
                // rethrown.
                Program.WriteLine("Error Getting Data from DEF_DAT: " + e.Message, true);
                return false;
            }
        }
    }
}
