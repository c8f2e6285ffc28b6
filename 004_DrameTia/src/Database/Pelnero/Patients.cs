/*
 * Posts the Pelnero patients: all of them on a full run, otherwise only those modified after
 * LastUpdate. Names, address and contact fields are trimmed, and the sync time is recorded only
 * after a reply without "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Pelnero
{
    class Patients
    {
        /// <summary>
        /// Sends the patients (all on a full sync, else those changed since the last update), with
        /// the fields the other practice kinds send. Returns false on an error reply.
        /// </summary>
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Both the extra clause and its one-element parameter array depend on this flag, so
            // the ? mark and its value appear together or not at all.
            bool since = !initialSync && !string.IsNullOrEmpty(Scheduling.LastUpdate);
            // parent_id points a dependant at its guarantor: patid 7 with guarid 3 gives parent_id
            // 3 and family_id 3, while patient 3 itself gets a NULL parent_id and family_id 3.
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT patid AS reference_id,
                        CASE WHEN patid != guarid THEN guarid ELSE NULL END AS parent_id,
                        guarid AS family_id,
                        Trim(lname) AS last_name,
                        Trim(fname) AS first_name,
                        Trim(prefname) AS preferred_name,
                        To_char(birthdate, 'YYYY-MM-DD') AS birthday,
                        gender,
                        Trim(street) AS address,
                        Trim(city) AS city,
                        Trim(state) AS state,
                        Trim(zip) AS zip,
                        Trim(homephone) AS home_phone,
                        Trim(workphone) AS work_phone,
                        Trim(cellphone) AS wireless_phone,
                        Trim(email) AS email,
                        status AS reference_status
                   FROM admin.patient
                  WHERE patid != 0" + (since ? " AND automodifiedtimestamp > ?" : ""),
                SyncSettings.GarleVan.PageSize, "Patients" + CurrentClinic, "/api/pelnero/patients", false, true, 0, "", CurrentClinic,
                since ? new object[] { DateTime.Parse(Scheduling.LastUpdate, System.Globalization.CultureInfo.InvariantCulture) } : new object[0]);
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("patients", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
