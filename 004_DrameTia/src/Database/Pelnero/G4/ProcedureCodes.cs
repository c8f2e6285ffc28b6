/*
 * Builds the procedure code feed for the procedure_codes endpoint from the PROC_CO2 and FEESCHED
 * tables. Each code's fees are first folded into one comma-joined string, which is then attached
 * to that code's row before upload. A missing procedure table returns false. The upload result
 * only decides whether the procedures sync time is recorded.
 */
using Quartz;
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
	class ProcedureCodes
	{

		public static bool GetProcedures(bool initialSync = false)
		{
			var startTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

			var procedurecode = ETL.ParseTable("PROC_CO2", false);

			if (procedurecode == null)
			{

				return false;
			}

			var feesched = ETL.ParseTable("FEESCHED", false);

			// In this left join, each matching fee becomes a text object holding procedure_fee,
			// FeeSchedId and is_hygiene, and a code with no fees yields an empty string. Grouping
			// by code then joins the objects, so fees of 45 and 60 become two comma-separated
			// objects.
			var joinesResult = procedurecode.AsEnumerable().DefaultIfEmpty().GroupJoin(feesched.AsEnumerable(),
				t1 => (string)t1["CodeId"],
				t2 => (string)t2["ProcCodeId"],
				(t1, joinedT) => new { t1, joinedT })
				.SelectMany(b => b.joinedT.DefaultIfEmpty(),
				(b, oj) => new {
					ProcCodeId = b.t1["CodeId"],
					procedures = oj == null ? "" : "{\"procedure_fee\":\""+oj["Amt"].ToString()+"\",\"FeeSchedId\":\""+ oj["FeeSchedId"].ToString()+"\",\"is_hygiene\":\""+ ((string)b.t1["ApptType"] == "1"?"1":"0") +"\"}"
				}).Distinct().ToDataTable().AsEnumerable()
				.GroupBy(cc => cc["ProcCodeId"])
				.Select(dd => new { ProcCodeId = dd.Key, fee_schedule_data = String.Join(",", dd.Select(ee => ee["procedures"]).ToList()) })
				.Distinct()
				.ToDataTable();

			// The outgoing CodeId is the ADA code, not the internal CodeId used for the join.
			// FeeSchedule falls back to "0" when a code has no grouped row.
			var joinesResult1 = procedurecode.AsEnumerable().GroupJoin(joinesResult.AsEnumerable(),
				t1 => (string)t1["CodeId"],
				t2 => (string)t2["ProcCodeId"],
				(t1, joinedT) => new { t1, joinedT })
				.SelectMany(b => b.joinedT.DefaultIfEmpty(),
				(b, oj) => new
				{
					CodeId = b.t1["ADACode"],
					AbbrevDesc = b.t1["AbbrevDesc"],
					Descript = b.t1["Description"],
					isHygiene = (string)b.t1["ApptType"] == "1" ? "1" : "0",
					FeeSchedule = oj == null ? "0" : oj["fee_schedule_data"]
				}).Distinct().ToDataTable();
			var startTimeLimit = SyncSettings.GarleVan.MinimumRecordDate;
			if (!initialSync)
			{
				startTimeLimit = Scheduling.LastUpdate;
			}

			string Result = null;
			Result = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/procedure_codes", 0, false, true, "", joinesResult1, "");

			// A null, "Success" or "No Results" result records the sync time. The method returns
			// true whatever the upload returned.
			if (Result == "Success" || Result == "No Results" || Result == null)
			{
				SyncSuccess.Sync("procedures", startTime);
			}
			return true;
		}
	}
}
