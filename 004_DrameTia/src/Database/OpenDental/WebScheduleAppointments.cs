/*
 * Fetches web-scheduled appointments from the assigned sync server and, for an office whose
 * software name is opendental, works through each one to prepare a local appointment insert.
 * NewAppointmentList and NewAppointment mirror the JSON reply, with every field kept as a string.
 * For each item the code reads a numeric id from reference_id, parses the start and end times and
 * derives the duration, then assembles the INSERT column list. The method returns true whenever it
 * does not throw.
 */
using DrameTia.Database.OpenDental.LocalInstall;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia.Database.OpenDental
{
    class WebScheduleAppointments
    {
        public class NewAppointmentList
        {
            public List<NewAppointment> data { get; set; }
        }
        public class NewAppointment
        {
            public string id { get; set; }
            public string parent_id { get; set; }
            public string reference_id { get; set; }
            public string office_id { get; set; }
            public string patient_id { get; set; }
            public string provider_id { get; set; }
            public string state_type_id { get; set; }
            public string appointment_status_reference_state { get; set; }
            public string status_type_id { get; set; }
            public string appointment_status_reference_status { get; set; }
            public string asap_flag { get; set; }
            public string codes { get; set; }
            public string start_at { get; set; }
            public string end_at { get; set; }
            public string location_id { get; set; }
            public string response { get; set; }
            public string response_at { get; set; }
            public string receipt { get; set; }
            public string receipt_at { get; set; }
            public string is_disable_notifications { get; set; }
            public string status_changes { get; set; }
            public string scheduled_at { get; set; }
            public string web_scheduled { get; set; }
            public string broken_at { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public string deleted_at { get; set; }
        }

        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            DrameTia.Settings.Office office = DrameTia.Settings.Office.GetOffice(CurrentClinic);
            // The reply is deserialized straight into NewAppointmentList; when data is null or
            // empty the loop below is skipped.
            string output = JSONDataOutput.PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + "/api/opendental/new_appointments", "{\"appointments\":\"2021-07-15 15:59:51\"}", 1, 1);
            List<NewAppointment> list = null;
            list = Newtonsoft.Json.JsonConvert.DeserializeObject<NewAppointmentList>(output).data;
            // Compared after ToLower, so OpenDental and OPENDENTAL both match.
            if (office.SoftwareName.ToLower() == "opendental")
            {
                Program.WriteLine("Updating Appointments for OpenDental");
                if(list != null && list.Count >= 1)
                {
                    for (int x = 0; x < list.Count; x++)
                    {
                        LocalInstall.AppointmentModel appointmentModel = new LocalInstall.AppointmentModel();

                        // Takes the third dash-separated part, so a-b-123 yields 123. Fewer than
                        // three parts or a non-numeric third part throws, and nothing in this
                        // method catches it.
                        long reference_id = Convert.ToInt64(list[x].reference_id.Split('-')[2]);
                        // The format needs exactly six zero digits of fractional seconds followed
                        // by Z. A start at T10:00:00.000000Z and an end at T10:45:00.000000Z give
                        // a 45-minute Duration, and any other shape throws a FormatException.
                        DateTime StartTime = DateTime.ParseExact(list[x].start_at, "yyyy-MM-ddTHH:mm:ss.000000Z", CultureInfo.InvariantCulture);
                        DateTime EndTime = DateTime.ParseExact(list[x].end_at, "yyyy-MM-ddTHH:mm:ss.000000Z", CultureInfo.InvariantCulture);
                        TimeSpan Duration = EndTime - StartTime;

                        // The order of these columns fixes the order the values must follow after
                        // VALUES(.
                        string query = "INSERT INTO appointment (" +
                            "PatNum,AptStatus,Confirmed,TimeLocked,Op,Note,ProvNum,ProvHyg,AptDateTime,NextAptNum,UnschedStatus,IsNewPatient,ProcDescript,Assistant,ClinicNum,IsHygiene,DateTimeArrived,DateTimeSeated,DateTimeDismissed,InsPlan1,InsPlan2,DateTimeAskedToArrive,ProcsColored,ColorOverride,AppointmentTypeNum,SecUserNumEntry,SecDateEntry,Priority)" +
                            " VALUES(";

                    }
                }


            }



            return true;
        }
    }
}
