/*
 * Builds the provider list from two parsed tables: RSC_DAT supplies provider names, titles and
 * types, and RSCUSE supplies up to four RscId and colour slots per row. The usage slots are
 * flattened, reduced to those with an empty date and turned into hex colour strings. They are then
 * left-joined onto the providers and narrowed to Type "1". The result is handed to
 * DatabaseTools.GenericReader under the table name "Providers".
 */
using DrameTia.Database.ParseFile;
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
    class Providers
    {

        public static bool GetProviders()
        {
            DataTable p = ParseFile.ETL.ParseTable("RSC_DAT");

            // Only a missing provider table stops the run with false; every later problem is
            // caught below and still yields true.
            if (p == null)
            {
                Program.WriteLine("No Data retrieved from RSC_DAT");
                return false;
            }

            DataTable cl = ParseFile.ETL.ParseTable("RSCUSE");

            try
            {
                // Each RSCUSE row fans out into four records, one per numbered slot. colorvalue
                // concatenates the two-digit hex of Red, Green and Blue when their sum is above
                // zero, so 255, 0, 16 gives "FF0010" while 0, 0, 0 gives "0". Distinct removes
                // identical records across slots and rows, and only records whose Date is empty
                // are kept.
                DataTable t1 = cl.AsEnumerable().SelectMany(row => new[]
                {
                    new
                    {
                        date = row["Date"],
                        RscId = row["RscId"],
                        color = Convert.ToInt32(row["Red"]) + Convert.ToInt32(row["Green"]) + Convert.ToInt32(row["Blue"]),
                        colorvalue = Convert.ToInt32(row["Red"]) + Convert.ToInt32(row["Green"]) + Convert.ToInt32(row["Blue"]) > 0 ? Convert.ToInt32(row["Red"]).ToString("X2") + Convert.ToInt32(row["Green"]).ToString("X2") + Convert.ToInt32(row["Blue"]).ToString("X2") : "0"
                    },
                    new
                    {
                        date = row["Date2"],
                        RscId = row["RscId2"],
                        color = Convert.ToInt32(row["Red2"]) + Convert.ToInt32(row["Green2"]) + Convert.ToInt32(row["Blue2"]),
                        colorvalue = Convert.ToInt32(row["Red2"]) + Convert.ToInt32(row["Green2"]) + Convert.ToInt32(row["Blue2"]) > 0 ? Convert.ToInt32(row["Red2"]).ToString("X2") + Convert.ToInt32(row["Green2"]).ToString("X2") + Convert.ToInt32(row["Blue2"]).ToString("X2") : "0"
                    },
                    new
                    {
                        date = row["Date3"],
                        RscId = row["RscId3"],
                        color = Convert.ToInt32(row["Red3"]) + Convert.ToInt32(row["Green3"]) + Convert.ToInt32(row["Blue3"]),
                        colorvalue = Convert.ToInt32(row["Red3"]) + Convert.ToInt32(row["Green3"]) + Convert.ToInt32(row["Blue3"]) > 0 ? Convert.ToInt32(row["Red3"]).ToString("X2") + Convert.ToInt32(row["Green3"]).ToString("X2") + Convert.ToInt32(row["Blue3"]).ToString("X2") : "0"
                    },
                    new
                    {
                        date = row["Date4"],
                        RscId = row["RscId4"],
                        color = Convert.ToInt32(row["Red4"]) + Convert.ToInt32(row["Green4"]) + Convert.ToInt32(row["Blue4"]),
                        colorvalue = Convert.ToInt32(row["Red4"]) + Convert.ToInt32(row["Green4"]) + Convert.ToInt32(row["Blue4"]) > 0 ? Convert.ToInt32(row["Red4"]).ToString("X2") + Convert.ToInt32(row["Green4"]).ToString("X2") + Convert.ToInt32(row["Blue4"]).ToString("X2") : "0"
                    }
                }).Distinct().ToDataTable().AsEnumerable().Where(p1 => String.IsNullOrEmpty((string)p1["Date"])).Select(p2 => new
                {
                    RscId = p2["RscId"],
                    color = p2["color"],
                    colorvalue = p2["colorvalue"]
                }).Distinct().ToDataTable();

                // Left outer join: providers with no matching usage record still appear, with
                // empty strings for color and colorvalue.
                var best =
  from stat1 in p.AsEnumerable()
  join stat2 in t1.AsEnumerable()
      on (string)stat1["RscId"] equals (string)stat2["RscId"] into outerjoin
  from oj in outerjoin.DefaultIfEmpty()
  select new
  {
      reference_id = stat1["RscId"],
      last_name = stat1["Last"],
      first_name = stat1["First"],
      credentials = stat1["Title"],
      color = (oj == null ? "" : oj["color"]),
      colorvalue = (oj == null ? "" : oj["colorvalue"])
  };
                DataTable t4 = best.Distinct().ToDataTable();
                // Only the rows of the first group produced by GroupBy are carried forward. The
                // colour column takes colorvalue, which stays empty for unmatched providers.
                DataTable t5 = t4.AsEnumerable().GroupBy(d => d.GetColumn(3).Max()).First().AsEnumerable().Select(
                row => new
                {
                    reference_id = row["reference_id"],
                    last_name = row["last_name"],
                    first_name = row["first_name"],
                    credentials = row["credentials"],
                    color = row["colorvalue"].ToString().Length > 0 ? row["colorvalue"] : ""
                }).Distinct().ToDataTable();

                // Joins the original provider table to the reduced rows on RscId equal to
                // reference_id, so the Type column from RSC_DAT is available for keeping only type
                // "1" providers.
                var t6 = ParseFile.DataAlterations.JoinTables.JoinDataTables(p, t5, (row1, row2) => row1.Field<string>("RscId") == row2.Field<string>("reference_id")).AsEnumerable().
                    Where(t7 => t7.Field<string>("Type") == "1").Select(row => new
                    {
                        Id = row["reference_id"],
                        lastname = row["last_name"],
                        firstname = row["first_name"],
                        credential = row["credentials"],
                        color = row["color"].ToString().Length > 0 ? row["color"] : ""
                    }).Distinct().ToDataTable();
                // The finished table goes in as rawData, along with the providers endpoint path
                // and the table name "Providers".
                DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/providers", 0, rawData: t6, tableName: "Providers");
            }
            catch (Exception ex)
            {
                // Errors from parsing, conversion or upload are written with Logging set to false
                // and do not change the return value.
                Program.WriteLine(ex.Message, Logging: false);
            }
            return true;
        }
    }
}
