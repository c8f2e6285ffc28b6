/*
 * Builds patient recall records from RECPEND, fills interval, type and status from RECTYPE, and
 * posts them to the recalls endpoint. Each pending recall is matched first to a RECTYPE row with
 * PatId "0" by RecallId alone, then to one with the same PatId and RecallId. Only recalls for
 * patients in DataQuickStore.PatientIdList with a non-empty status are kept. Incremental runs also
 * limit recalls by set date, and the sync time is recorded only on an exact "Success" reply.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using DrameTia.Database;
using DrameTia.Database.Pelnero;
using DrameTia.Database.ParseFile;
using DrameTia.JSONDataOutput;
using DrameTia.Jobs;
using PridaNor;

namespace DrameTia.Database.Pelnero.G4
{
    class Recall
    {
        /// <summary>
        /// Returns false only when RECPEND cannot be read; after that it returns true whether or
        /// not the upload succeeds.
        /// </summary>
        public static bool GetRecall(bool initialSync = false)
        {
            string refreshTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            DataTable recpend = ETL.ParseTable("RECPEND");
            if (recpend == null)
            {
                return false;
            }

            DataTable rectype = ETL.ParseTable("RECTYPE");


            EnumerableRowCollection<DataRow> rectype2 = rectype.AsEnumerable().Where(t2 => ((string)t2["PatId"] == "0"));

            // CopyToDataTable throws on an empty sequence, so when no PatId "0" rows exist an
            // empty clone is used instead. The clone keeps RECTYPE's columns for the join.
            DataTable table2 = rectype2.Any() ? rectype2.CopyToDataTable() : rectype.Clone();

            DataTable recalls = null;

            if (initialSync == true)
            {
                // Both joins are left joins: the shared type keyed by RecallId wins, then a row
                // from the RECTYPE table with the same PatId and RecallId, else empty strings.
                // Distinct only drops rows whose fields are all identical.
                recalls = CustomLINQtoDataSetMethods.ToDataTable(
                    (from t1 in recpend.AsEnumerable()
                     join t2 in table2.AsEnumerable() on (string)t1["RecallId"] equals (string)t2["RecallId"] into t2r
                     from recallType in t2r.DefaultIfEmpty()
                     join t2r2 in rectype.AsEnumerable() on new { PatId = (string)t1["PatId"], RecallId = (string)t1["RecallId"] } equals new { PatId = (string)t2r2["PatId"], RecallId = (string)t2r2["RecallId"] } into t2r21
                     from recallType2 in t2r21.DefaultIfEmpty()
                     select new
                     {
                         // PatId 42 with RecallId 3 gives the key "42.3". A matched type with Qty
                         // 6 gives Interval "6 Months". With no type matched, Interval, Type and
                         // reference_status are empty strings.
                         PatId_RecallId = (string)t1["PatId"] + "." + (string)t1["RecallId"],
                         patient_reference_id = (string)t1["PatId"],
                         SetDate = (string)t1["SetDate"],
                         DueDate = (string)t1["DueDate"],
                         PriorDate = (string)t1["PriorDate"],
                         Interval = recallType == null ? (recallType2 == null ? "" : recallType2["Qty"]?.ToString() + " Months") : recallType["Qty"]?.ToString() + " Months",
                         Type = recallType == null ? (recallType2 == null ? "" : recallType2["Name"]) : recallType["Name"],
                         reference_status = recallType == null ? (recallType2 == null ? "" : recallType2["Status"]) : recallType["Status"],

                     }).Distinct());
            }
            else
            {
                // Incremental runs keep recalls whose SetDate, in yyyy-MM-dd form, is later than
                // five days before the date from TimeDate.LastUpdate.Date("1"). A SetDate in
                // another form makes ParseExact throw, and this method does not catch it.
                recalls = CustomLINQtoDataSetMethods.ToDataTable(
                        (from t1 in recpend.AsEnumerable()
                         join t2 in table2.AsEnumerable() on (string)t1["RecallId"] equals (string)t2["RecallId"] into t2r
                         from recallType in t2r.DefaultIfEmpty()
                         join t2r2 in rectype.AsEnumerable() on new { PatId = (string)t1["PatId"], RecallId = (string)t1["RecallId"] } equals new { PatId = (string)t2r2["PatId"], RecallId = (string)t2r2["RecallId"] } into t2r21
                         from recallType2 in t2r21.DefaultIfEmpty()
                         where DateTime.ParseExact((string)t1["SetDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > (TimeDate.LastUpdate.Date("1").AddDays(-5))
                         select new
                         {
                             PatId_RecallId = (string)t1["PatId"] + "." + (string)t1["RecallId"],
                             patient_reference_id = (string)t1["PatId"],
                             SetDate = (string)t1["SetDate"],
                             DueDate = (string)t1["DueDate"],
                             PriorDate = (string)t1["PriorDate"],
                             Interval = recallType == null ? (recallType2 == null ? "" : recallType2["Qty"]?.ToString() + " Months") : recallType["Qty"]?.ToString() + " Months",
                             Type = recallType == null ? (recallType2 == null ? "" : recallType2["Name"]) : recallType["Name"],
                             reference_status = recallType == null ? (recallType2 == null ? "" : recallType2["Status"]) : recallType["Status"],
                         }).Distinct());
            }
            // The inner join drops recalls for patients not in PatientIdList. The status check
            // drops recalls that matched no recall type, since both lookups missing leaves
            // reference_status empty.
            recalls = CustomLINQtoDataSetMethods.ToDataTable(
                (from b in recalls.AsEnumerable()
                 join t2 in DataQuickStore.PatientIdList.AsEnumerable() on (string)b["patient_reference_id"] equals (string)t2["PatientId"]
                 where !String.IsNullOrEmpty((string)b["reference_status"])
                 select b
                   ).Distinct());



            // Only an exact "Success" leads to SyncSuccess.Sync being called for recalls.
            if (DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/recalls", 0, false, true, "", recalls, "", null, null, "NA") == "Success")
            {
                SyncSuccess.Sync("recalls", refreshTime);
            }




            return true;
        }
    }
}
