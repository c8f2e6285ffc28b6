/*
 * Builds the provider list for EzDental from two parsed tables: RSC_DAT supplies provider rows
 * (id, names, title, type) and RSCUSE supplies colour slots. The colour slots are flattened, kept
 * only when undated, turned into hex strings and left-joined onto the providers. The rows are then
 * renamed to API field names, filtered to Type "1" and passed to DatabaseTools.GenericReader for
 * the providers endpoint. False is returned only when RSC_DAT cannot be parsed.
 */
using DrameTia.Settings;
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.EzDental
{
	class Providers
	{
		public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
		{
			// Only the first configured office is used, whatever clinic is passed in.
			var office = Config.Offices[0];

			Program.WriteLine("Starting Providers");

			// Without RSC_DAT there are no providers to send, so the method stops here with false.
			var dtColorDefinitions = ParseFile.ETL.ParseTable("RSC_DAT", false);
			if (dtColorDefinitions == null)
            {
				return false;
            }
			var dtProviderPreferences2 = ParseFile.ETL.ParseTable("RSCUSE", false);
			try
			{
				// Each RSCUSE row holds four colour slots (no suffix, 2, 3, 4), and each slot
				// becomes its own record. colorvalue is the RRGGBB hex string when Red+Green+Blue
				// is above zero, for example 255, 0, 16 gives "FF0010", and it is "0" otherwise.
				// Only slots whose Date is empty are kept.
				var _dtProviders2 = dtProviderPreferences2.AsEnumerable()
					.SelectMany(row => new[]
						{
							new { Date = row["Date"], RscId = row["RscId"], color = Convert.ToInt32(row["Red"]) + Convert.ToInt32(row["Green"]) + Convert.ToInt32(row["Blue"]), colorvalue = Convert.ToInt32(row["Red"]) + Convert.ToInt32(row["Green"]) + Convert.ToInt32(row["Blue"]) > 0 ? Convert.ToInt32(row["Red"]).ToString("X2")+Convert.ToInt32(row["Green"]).ToString("X2")+Convert.ToInt32(row["Blue"]).ToString("X2") : "0" },
							new { Date = row["Date2"], RscId = row["RscId2"], color = Convert.ToInt32(row["Red2"]) + Convert.ToInt32(row["Green2"]) + Convert.ToInt32(row["Blue2"]), colorvalue = Convert.ToInt32(row["Red2"]) + Convert.ToInt32(row["Green2"]) + Convert.ToInt32(row["Blue2"]) > 0 ? Convert.ToInt32(row["Red2"]).ToString("X2") + Convert.ToInt32(row["Green2"]).ToString("X2") + Convert.ToInt32(row["Blue2"]).ToString("X2") : "0" },
							new { Date = row["Date3"], RscId = row["RscId3"], color = Convert.ToInt32(row["Red3"]) + Convert.ToInt32(row["Green3"]) + Convert.ToInt32(row["Blue3"]), colorvalue = Convert.ToInt32(row["Red3"]) + Convert.ToInt32(row["Green3"]) + Convert.ToInt32(row["Blue3"]) > 0 ? Convert.ToInt32(row["Red3"]).ToString("X2") + Convert.ToInt32(row["Green3"]).ToString("X2") + Convert.ToInt32(row["Blue3"]).ToString("X2") : "0" },
							new { Date = row["Date4"], RscId = row["RscId4"], color = Convert.ToInt32(row["Red4"]) + Convert.ToInt32(row["Green4"]) + Convert.ToInt32(row["Blue4"]), colorvalue = Convert.ToInt32(row["Red4"]) + Convert.ToInt32(row["Green4"]) + Convert.ToInt32(row["Blue4"]) > 0 ? Convert.ToInt32(row["Red4"]).ToString("X2") + Convert.ToInt32(row["Green4"]).ToString("X2") + Convert.ToInt32(row["Blue4"]).ToString("X2") : "0" },
						}
					).Distinct()
					.ToDataTable().AsEnumerable().Where(t1 => string.IsNullOrEmpty((string)t1["Date"]))
					.Select(t1 => new
					{
						RscId = t1["RscId"],
						color = t1["color"],
						colorvalue = t1["colorvalue"]
					}).Distinct()
					.ToDataTable();



				// This is a left outer join on RscId, so providers with no undated colour slot
				// still appear, with color and colorvalue set to "". A provider with several
				// distinct undated colours produces one row per colour.
				var _dtProviders = dtColorDefinitions.AsEnumerable()
				.GroupJoin(
					_dtProviders2.AsEnumerable(),
					t1 => (string)t1["RscId"],
					t2 => (string)t2["RscId"],
					(t1, outerjoin) => new
					{
						t1,
						outerjoin
					}
				)
				.SelectMany(b => b.outerjoin.DefaultIfEmpty(), (b, oj) => new
				{
					RscId = b.t1["RscId"],
					Last = b.t1["Last"],
					First = b.t1["First"],
					Title = b.t1["Title"],
					color = oj == null ? "" : oj["color"],
					colorvalue = oj == null ? "" : oj["colorvalue"]
				})
				.Distinct()
				.ToDataTable();

				// The rows are grouped by the largest character of column 3's name, which every row
				// shares, so the one group holds them all. color goes out as the hex colorvalue.
				var _dtProviders3 = _dtProviders.AsEnumerable().GroupBy(d => d.GetColumn(3).Max()).AsEnumerable()
			   .First()
			   .ToArray().AsEnumerable()
			   .Select(t1 => new
			   {
				   reference_id = t1["RscId"],
				   last_name = t1["Last"],
				   first_name = t1["First"],
				   credentials = t1["Title"],
				   color = (t1["colorvalue"].ToString().Length > 0 ? t1["colorvalue"] : "")
			   }).Distinct().ToDataTable();

				// The renamed rows are joined back to RSC_DAT on RscId so that the Type column can
				// be used to keep only Type "1" rows.
				var _dtProviders4 =
					  (from row1 in ParseFile.DataAlterations.JoinTables.JoinDataTables(dtColorDefinitions, _dtProviders3,
												new Func<DataRow, DataRow, bool>[] {
													(row1, row2) => row1.Field<string>("RscId") == row2.Field<string>("reference_id"),

													}).AsEnumerable()
					   where row1.Field<string>("Type") == "1"
					   select new
					   {
						   // A colorvalue of "0" has length 1 and is passed through as "0". Only
						   // unmatched providers send "".
						   reference_id = row1["reference_id"],
						   last_name = row1["last_name"],
						   first_name = row1["first_name"],
						   credentials = row1["credentials"],
						   color = (row1["color"].ToString().Length > 0 ? row1["color"] : "")
					   }).Distinct().ToDataTable();

				// The final table goes out under the name "EZProviders" to the practice-management
				// providers endpoint for the chosen office.
				DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/providers", 0, false, true, "", _dtProviders4, "EZProviders", office);

            }
			catch (Exception ex)
			{
				// Any failure after RSC_DAT is parsed is only logged at level 1.
				Program.WriteLine(ex.Message, false, logLevel: 1);
			}

			// True is returned even when the try block threw.
			return true;
		}
	}
}
