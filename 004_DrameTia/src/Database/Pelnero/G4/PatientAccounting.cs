/*
 * Builds the guarantor balance feed for the patient_accounting endpoint. Aging rows are renamed
 * and inner-joined to the cached patients by guarantor id. Accounts with recent activity or any
 * open balance are kept and uploaded. A sync time is recorded only when the upload does not return
 * "Error". If the patient cache is not loaded, the method returns false without sending anything.
 */
using Quartz;
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
	class PatientAccounting
	{

		public static bool GetPatientAccounting(bool initialSync = false)
		{
			var startTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

			if (DataQuickStore.patients == null)
			{
				return false;
			}

			// Copies the aging columns under the short names that the join and filter read; values
			// stay as stored, so an empty balance remains an empty string.
			var agingTable = DataQuickStore.aging.AsEnumerable().Select(table1 => new

			{
				guarantor = table1["GuaratorId"],
				billing_0_30 = table1["Aging0to30"],
				billing_31_60 = table1["Aging31to60"],
				billing_61_90 = table1["Aging61to90"],
				billing_over_90 = table1["Aging91plus"],
				LastPayDate = table1["LastPayDate"],
				LastInsurancePayDate = table1["LastInsurancePayDate"],
				LastBillingDate = table1["LastBillingDate"]
			}).ToDataTable();
			DataTable patient_accounting = null;
			// On an initial sync the cut-off is the configured minimum record date; otherwise it
			// is the last update. It must be in yyyy-MM-dd HH:mm:ss form, because the filter
			// parses it with that exact pattern.
			var dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
			if (!initialSync)
			{
				dateLimit = Scheduling.LastUpdate;
			}
			// A row is kept if any of its three dates is after the cut-off or any bucket is
			// non-empty. An empty date reads as 2015-01-01. Empty buckets count as zero, so
			// "120.00", "", "30.50", "" give a total_due of 150.5.
			patient_accounting = agingTable.AsEnumerable()
			.Join(DataQuickStore.patients.AsEnumerable(),
				age => new { guarantor = age["guarantor"] },
				pat => new { guarantor = pat["GuarId"] },
				(age, pat) => new { age, pat })
				.Where(b =>
						   DateTime.ParseExact(string.IsNullOrEmpty((string)b.age["LastPayDate"]) ? "2015-01-01" : (string)b.age["LastPayDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ||
						   DateTime.ParseExact(string.IsNullOrEmpty((string)b.age["LastInsurancePayDate"]) ? "2015-01-01" : (string)b.age["LastInsurancePayDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ||
						   DateTime.ParseExact(string.IsNullOrEmpty((string)b.age["LastBillingDate"]) ? "2015-01-01" : (string)b.age["LastBillingDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ||
						   !string.IsNullOrEmpty((string)b.age["billing_0_30"]) ||
						   !string.IsNullOrEmpty((string)b.age["billing_31_60"]) ||
						   !string.IsNullOrEmpty((string)b.age["billing_61_90"]) ||
						   !string.IsNullOrEmpty((string)b.age["billing_over_90"])
				).Select(b => new {
					PatNum = b.pat["GuarId"],
					guarantor = b.pat["GuarId"],
					id = b.pat["GuarId"],
					AmountDue31to60 = b.age["billing_31_60"],
					AmountDue61to90 = b.age["billing_61_90"],
					AmountDue91plus = b.age["billing_over_90"],
					AmountDue1to30 = b.age["billing_0_30"],
					total_due = (Convert.ToDouble((string)b.age["billing_0_30"] == "" ? "0.00" : b.age["billing_0_30"]) +
						Convert.ToDouble((string)b.age["billing_31_60"] == "" ? "0.00" : b.age["billing_31_60"]) +
						Convert.ToDouble((string)b.age["billing_61_90"] == "" ? "0.00" : b.age["billing_61_90"]) +
						Convert.ToDouble((string)b.age["billing_over_90"] == "" ? "0.00" : b.age["billing_over_90"]))
				}).Distinct().ToDataTable(); ;

			// Any result other than "Error", including an empty batch, is treated as a successful
			// upload.
			if (DatabaseTools.GenericReader(null, 500, "/api/opendental/patient_accounting", 0, false, true, "", patient_accounting, "patient_accounting") == "Error")
			{
				return false;
			}

			// The sync is stamped with the time taken before reading, so changes made during the
			// run fall after it and are sent next time; a failed upload is not stamped.
			SyncSuccess.Sync("patient_accounting", startTime);
			return true;
		}
	}
}
