namespace DrameTia.Database.OpenDental
{
public partial class GetCustomReports
    {
        /// <summary>
        /// Shared across all tasks; true while a custom report fetch is running.
        /// </summary>
        public static bool GettingReports;

        /// <summary>
        /// Fetches the custom reports the sync server holds for the office (as new_appointments
        /// are fetched) and logs each one. Only one fetch runs at a time.
        /// </summary>
        public static bool GetReports(bool initialSync = false, int CurrentClinic = 1)
        {
            if (GettingReports || Config.stopProcess) return true;
            GettingReports = true;
            try
            {
                string answer = JSONDataOutput.PostJsonToServer.PostJSONData("/api/opendental/custom_reports", "{}", 1, CurrentClinic);
                if (!answer.TrimStart().StartsWith("{")) return !answer.StartsWith("Error");
                ReportList reports = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportList>(answer);
                foreach (Report report in reports?.data ?? new System.Collections.Generic.List<Report>())
                {
                    Program.WriteLine("Custom report " + report.report_id + " (" + report.message_type + ") for appointment " + report.appointment_reference_id + ": " + report.content, false, 5);
                }
                return true;
            }
            finally
            {
                GettingReports = false;
            }
        }
    }
}
