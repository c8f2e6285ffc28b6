/*
 * Builds one clinic's appointment data from the cached appointment table in DataQuickStore and
 * sends it. Rows with an id, patient, date and time that are not flagged deleted become reference
 * fields: state code, start and end times, scheduled time, location and raw status. These are
 * narrowed to rows starting after a cutoff; on an initial sync they are also limited to listed
 * patients and indexed locally. The result goes to the appointments endpoint. A second pass sends
 * undated, recently modified rows to the broken-appointments endpoint.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental
{
    class Appointments
    {
        

        /// <summary>
        /// Returns false only when no cached appointment table exists; otherwise it returns true,
        /// whatever the two sends return. Exceptions from the parsing or conversion inside the
        /// queries are not caught here and reach the caller. CurrentClinic selects the Office
        /// passed to both sends.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            Office clinicopen = Office.GetOffice(CurrentClinic);
            // Taken before any work, so the sync record carries the time the run started.
            var timedate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Program.WriteLine("Starting Appointments", true);
            var appointmentQuery = DataQuickStore.appointments;

            if (appointmentQuery == null)
                return false;
            
            
            // The query is lazy: the filters and mapping run when ToDataTable enumerates it below,
            // so a bad Status, Flag, AppointLen or date string throws at that point.
            var queryComputedAppointments = appointmentQuery.AsEnumerable()
                .Where(t1 => (string) t1["AppointmentId"] != null)
                .Where(t1 => (string) t1["AppointmentId"] != "")
                .Where(t1 => (string) t1["PatientId"] != null)
                .Where(t1 => (string) t1["PatientId"] != "")
                .Where(t1 => (string) t1["Date"] != null)
                .Where(t1 => (string) t1["Date"] != "")
                .Where(t1 => (string) t1["Time"] != null)
                .Where(t1 => (string) t1["Time"] != "")
                .Where(t1 => (string) t1["ApptDeleted"] != "255")
                .Select(t1 =>
                {
                    string reference_id = t1["AppointmentId"].ToString().Trim();
                    string patientId = t1["PatientId"].ToString().Trim();
                    // Checked in order: Status 150 or -106 gives "236". Otherwise Flag 0, 1 or 2
                    // with Status below 11 gives "253", "255" or "238". Then Status 100 gives
                    // "239", 101 gives "237", and anything else gives "248". For example, Status 5
                    // with Flag 1 gives "255", while Status 12 with Flag 0 falls through to "248".
                    string status = Convert.ToInt32(t1["Status"]) == 150 || Convert.ToInt32(t1["Status"]) == -106
                        ? "236"
                        : Convert.ToInt32(t1["Flag"]) == 0 && Convert.ToInt32(t1["Status"]) < 11 &&
                          Convert.ToInt32(t1["Status"]) != -106
                            ? "253"
                            : Convert.ToInt32(t1["Flag"]) == 1 && Convert.ToInt32(t1["Status"]) < 11 &&
                              Convert.ToInt32(t1["Status"]) != -106
                                ? "255"
                                : Convert.ToInt32(t1["Flag"]) == 2 && Convert.ToInt32(t1["Status"]) < 11 &&
                                  Convert.ToInt32(t1["Status"]) != -106
                                    ? "238"
                                    : Convert.ToInt32(t1["Status"]) == 100
                                        ? "239"
                                        : Convert.ToInt32(t1["Status"]) == 101
                                            ? "237"
                                            : "248";


                    var providerId = t1["ProviderId"].ToString().Trim();
                    // Date and Time are joined and parsed only when the combined text is longer
                    // than 15 characters. Otherwise start_at stays empty and the later start_at
                    // filter drops the row. A 12-hour Time such as 2:30:00 PM becomes 14:30:00.
                    var start_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                        ? DateTime.ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture)
                            .ToString("yyyy-MM-dd HH:mm:ss")
                        : "";
                    // The end time is the same parsed start plus AppointLen minutes, so 2:30:00 PM
                    // with length 45 ends at 15:15:00.
                    var end_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                        ? DateTime.ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture)
                            .AddMinutes(Convert.ToInt32(t1["AppointLen"]))
                            .ToString("yyyy-MM-dd HH:mm:ss")
                        : "";
                    // Prefers CreatedDate with time 12:00:10, then ModifiedDate with 12:00:05,
                    // then the fixed fallback, so the seconds show which source filled the value.
                    var scheduled_at = string.IsNullOrEmpty(t1["CreatedDate"].ToString())
                        ? string.IsNullOrEmpty(t1["ModifiedDate"].ToString())
                            ? "2000-01-01 12:00:00"
                            : (t1["ModifiedDate"] + " 12:00:05")
                        : (t1["CreatedDate"] + " 12:00:10");

                    var locationId = (string) t1["OperatoryId"];
                    // Statuses 150 and -106 are both reported as "150"; any other Status is passed
                    // through as stored.
                    var description = Convert.ToInt32(t1["Status"]) == 150 || Convert.ToInt32(t1["Status"]) == -106
                        ? "150" : t1["Status"];
                    var offset = t1["OffsetValue"];


                    return new
                    {
                        reference_id, // 0
                        patient_reference_id = patientId, // 1
                        reference_state = status, // 2
                        provider_reference_id = providerId, // 3
                        start_at, // 4
                        end_at, // 5
                        scheduled_at, // 6
                        location_reference_id = locationId, // 7
                        reference_status = description, // 8
                        OffsetValue = offset
                        
                    };
                });
            
            
            // Distinct on the anonymous type compares every property, so rows identical in all
            // fields collapse into one.
            DataTable computedAppointments =queryComputedAppointments.Distinct().ToDataTable();
            
            
            DataTable finalAppointments = null;
            
            // An initial sync uses the configured minimum record date as the cutoff; later runs
            // replace it below. Either value must be in yyyy-MM-dd HH:mm:ss form for the
            // ParseExact calls.
            string dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
            
            if (!initialSync)
            {
                var resultTime = DateTime.ParseExact(Scheduling.LastUpdate, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture);

                // Two minutes are taken off the last scheduling update, so a run also covers the
                // two minutes before the previous update.
                resultTime = resultTime.AddMinutes(-2);
                dateLimit = resultTime.ToString("yyyy-MM-dd HH:mm:ss");
            }

            // Keeps rows whose start is later than the cutoff minus two days. With a cutoff of
            // 10:00:00 on some day, anything starting after 10:00:00 two days earlier passes.
            var queryFinalAppointments = computedAppointments.AsEnumerable()
                .Where(t1 => (string) t1["start_at"] != null)
                .Where(t1 => (string) t1["start_at"] != "")
                .Where(t1 => DateTime.ParseExact((string) t1["start_at"], "yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)
                                     > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture).AddDays(-2))
                .Select(t1 =>
                {
                    return new
                    {
                        reference_id = t1["reference_id"],
                        patient_reference_id =  (string)t1["patient_reference_id"] == "0" ? "NP."+ (string)t1["reference_id"] : (string)t1["patient_reference_id"] ,
                        reference_state = t1["reference_state"].ToString().Trim(),
                        provider_reference_id = t1["provider_reference_id"].ToString().Trim(),
                        start_at = (string) t1["start_at"] != "" ? t1["start_at"].ToString().Trim() : "2000-01-01 01:00:00",
                        end_at = (string) t1["end_at"] != "" ? t1["end_at"].ToString().Trim() : "2000-01-01 01:00:00",
                        scheduled_at = (string) t1["scheduled_at"],
                        location_reference_id = (string) t1["location_reference_id"],
                        reference_status = t1["reference_status"].ToString().Trim(),
                        OffsetValue = t1["OffsetValue"]
                        
                    };
                });
                
           
            
            
            finalAppointments = queryFinalAppointments.Distinct().ToDataTable();


            if (initialSync)
            {

                // On an initial sync, only appointments whose patient_reference_id matches a
                // PatientId in Patients.PatIdList are kept. An appointment matched by several list
                // entries is reduced to one by Distinct.
                finalAppointments = Patients.PatIdList.AsEnumerable().Join(finalAppointments.AsEnumerable(), t1 => (string)t1["PatientId"], t2 => (string)t2["patient_reference_id"],
                        (t1, t2) => t2).Distinct().ToDataTable();
                    
            }

            

            if (initialSync)
            {
                try
                {
                    // Index failures are logged and swallowed, so the send below still runs.
                    ParseFile.SQLiteStorage.SaveIndex(finalAppointments, "APPTIndex", "reference_id");
                }
                catch (Exception error)
                {
                    Program.WriteLine("Error SaveIndex finalAppointments: " + error.Message, false, 5);
                }
            }
            
            

            string response = null;
            if (finalAppointments != null)
            {
                Program.WriteLine("Finished appointments. Total Found: " + finalAppointments.Rows.Count, false, 5);
                response = DatabaseTools.GenericReader(null, 500, "/api/pelnero/appointments", 0, false, true, "",
                    finalAppointments,"EZAppointments", clinicopen);
            }


            // The sync record is written for "Success", for "No Results", or when no send was
            // made; any other response leaves it unwritten.
            if (response == "Success" || response == "No Results" || response == null)
                SyncSuccess.Sync("appointments", timedate, RecordsSent: 0, SendingErrors: 0);


            // Second pass over the same cached table. It keeps rows with RscType "0", no Date, not
            // deleted, and a ModifiedDate in yyyy-MM-dd form within the last 12 days. All of them
            // get state "239" and carry no start or end time.
            var bqueryComputedAppointments= appointmentQuery.AsEnumerable()
                .Where(t1 => (string)t1["AppointmentId"] != null)
                .Where(t1 => (string)t1["AppointmentId"] != "")
                .Where(t1 => (string)t1["PatientId"] != null)
                .Where(t1 => (string)t1["PatientId"] != "")
                .Where(t1 => (string)t1["RscType"]=="0")
                .Where(t1 => (string)t1["Date"] == null || (string)t1["Date"] == "")
                .Where(t1 => (string)t1["ApptDeleted"] != "255")
                .Where(t1 => (string)t1["ModifiedDate"] != null )
                .Where(t1 => (string)t1["ModifiedDate"] != "" )
                .Where(t1 => DateTime.ParseExact((string)t1["ModifiedDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.Now.AddDays(-12))
                .Select(t1 =>
                {
                    string reference_id = t1["AppointmentId"].ToString().Trim();
                    string patientId = t1["PatientId"].ToString().Trim();
                    string status = "239";

                    var providerId = t1["ProviderId"].ToString().Trim();
                    var scheduled_at = string.IsNullOrEmpty(t1["CreatedDate"].ToString())
                        ? string.IsNullOrEmpty(t1["ModifiedDate"].ToString())
                            ? "2000-01-01 12:00:00"
                            : (t1["ModifiedDate"] + " 12:00:05")
                        : (t1["CreatedDate"] + " 12:00:10");

                    var description = Convert.ToInt32(t1["Status"]) == 150 || Convert.ToInt32(t1["Status"]) == -106
                        ? "150" : t1["Status"];
                    var offset = t1["OffsetValue"];


                    // Column names here follow the local variable names (patientId, status,
                    // description, offset) rather than the reference_ names used in the main
                    // table.
                    return new
                    {
                        reference_id, // 0
                        patientId, // 1
                        status, // 2
                        providerId, // 3
                        scheduled_at, // 4
                        description,
                        offset
                    };
                });
            DataTable computedBrokenAppointments= bqueryComputedAppointments.Distinct().ToDataTable();
            
            // The response is not checked, and no sync record is written for this send.
            DatabaseTools.GenericReader(null, 500, "/api/pelnero/ez_broken_appointments", 0, false, true, "",
               computedBrokenAppointments,"brokenAppointments", clinicopen);
            
 

            return true;
        }
    }
}
