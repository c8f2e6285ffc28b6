/*
 * Sends patient, aging-balance and appointment data from the practice database to sync endpoints,
 * and the scheduled job name decides how much is sent. An "Initial" or "Daily" job runs three
 * queries in order: patients, then patients with balance buckets, then appointments joined to
 * their patients. Any other value sends only the appointments whose row stamp changed in the last
 * hour. Each query returns a status string: "Error" ends the run with false, and "Success" or "No
 * Results" records a sync time for that endpoint.
 */
using System;

namespace DrameTia.Database.OpenDental
{
    class Quarera
    {
        /// <summary>
        /// Returns true when the run finishes or is skipped because a stop was requested. It
        /// returns false at the first "Error", so later queries are not run, but syncs already
        /// recorded earlier in the run stay recorded.
        /// </summary>
        public static bool DoQuarera(string ScheduledJob = "")
        {
            String result = null;
            if (Config.stopProcess) {
                return true;
            }
            // Taken once before any query, so every endpoint synced in this run records the same
            // start time rather than its own finish time.
            string LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //if its an initial sync or set to run daily
            if (ScheduledJob == "Initial" || ScheduledJob == "Daily") {

                Program.WriteLine("Doing Quarera Initial Sync",true);
                // Passes 5000, a job key and the endpoint path to ExecuteQuery; this method only
                // uses the status string that comes back.
                result = DataConnection.ExecuteQuery(@"SELECT PatNum AS PatientID,
                           Guarantor AS Guarantor,
                           FName AS FirstName,
                           MiddleI AS MI,
                           LName AS LastName,
                           Address AS Address1,
                           City AS City,
                           State AS State,
                           Zip AS PostalCode,
                           Email AS Email,
                           Birthdate AS Birthdate,
                           Gender AS Gender,
                           DateFirstVisit AS DateFirstVisit,
                           HmPhone AS HomePhone,
                           WkPhone AS WorkPhone,
                           WirelessPhone AS MobilePhone
                    FROM patient;",5000,"appointmentsync","quarera/PATIENTDATA");
                        if (result == "Error") {
                    return false;
                }
                // A status other than the three known strings records no sync, but the run still
                // continues to the next query.
                if (result == "Success" || result == "No Results") {
                    Jobs.SyncSuccess.Sync("quarera/PATIENTDATA", LastUpdate);
                }

                // Same patient columns plus the five balance columns, sent to a separate aging
                // endpoint.
                result = DataConnection.ExecuteQuery(@"SELECT PatNum AS PatientID,
                            Guarantor AS Guarantor,
                            FName AS FirstName,
                            MiddleI AS MI,
                            LName AS LastName,
                            Address AS Address1,
                            City AS City,
                            State AS State,
                            Zip AS PostalCode,
                            Email AS Email,
                            Birthdate AS Birthdate,
                            Gender AS Gender,
                            DateFirstVisit AS DateFirstVisit,
                            HmPhone AS HomePhone,
                            WkPhone AS WorkPhone,
                            WirelessPhone AS MobilePhone,
                            BalTotal AS TotalBalance,
                            Bal_0_30 AS CurrentBalance,
                            Bal_31_60 AS ThirtyDay,
                            Bal_61_90 AS SixtyDay,
                            BalOver90 AS NinetyDay
                    FROM patient;", 5000, "appointmentsync","quarera/AGINGDATA");
                        if (result == "Error") {
                    return false;
                }
                if (result == "Success" || result == "No Results") {
                    Jobs.SyncSuccess.Sync("quarera/AGINGDATA", LastUpdate);
                    // Stored as a date only, so every run on the same calendar day writes the same
                    // value.
                    SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                }
                // The appended WHERE follows the JOIN text directly. A Daily job sends only
                // appointments dated after now, while an Initial job sends appointments stamped
                // within the past year. SUBSTRING keeps the first 16 characters, so a start stored
                // as YYYY-MM-DD HH:MM:SS becomes YYYY-MM-DD HH:MM.
                result = DataConnection.ExecuteQuery(
                    @"SELECT app.AptNum AS ApptID,
                        SUBSTRING(app.AptDateTime, 1, 16) AS ApptStart,
                        p.PatNum AS PatientID,
                        p.Guarantor AS Guarantor,
                        p.FName AS FirstName,
                        p.MiddleI AS MI,
                        p.LName AS LastName,
                        p.Address AS Address1,
                        p.City AS City,
                        p.State AS State,
                        p.Zip AS PostalCode,
                        p.Email AS Email,
                        p.Birthdate AS Birthdate,
                        p.Gender AS Gender,
                        p.DateFirstVisit AS DateFirstVisit,
                        p.HmPhone AS HomePhone,
                        p.WkPhone AS WorkPhone,
                        p.WirelessPhone AS MobilePhone
                    FROM patient AS p
                    INNER JOIN appointment AS app ON p.PatNum = app.PatNum" +
                    (ScheduledJob == "Daily" ? "  WHERE (app.AptDateTime > NOW()) " :  " WHERE (app.DateTStamp > DATE_ADD(NOW(), INTERVAL -1 YEAR)) "),5000,"appointmentsync","quarera/APPOINTDATA");
                        if (result == "Error") {
                    return false;
                }
                if (result == "Success" || result == "No Results") {
                    Jobs.SyncSuccess.Sync("quarera/APPOINTDATA", LastUpdate);
                    // Set again after the appointment step, so the value is also written when the
                    // aging step returned a status other than the two success strings.
                    SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                }

            }
            else
            {
                // Any other job name, including the empty default, sends only appointments whose
                // DateTStamp falls within the last hour, with no patient or aging data.
                result = DataConnection.ExecuteQuery(@"SELECT app.AptNum AS ApptID,
                       SUBSTRING(app.AptDateTime, 1, 16) AS ApptStart,
                       p.PatNum AS PatientID,
                       p.Guarantor AS Guarantor,
                       p.FName AS FirstName,
                       p.MiddleI AS MI,
                       p.LName AS LastName,
                       p.Address AS Address1,
                       p.City AS City,
                       p.State AS State,
                       p.Zip AS PostalCode,
                       p.Email AS Email,
                       p.Birthdate AS Birthdate,
                       p.Gender AS Gender,
                       p.DateFirstVisit AS DateFirstVisit,
                       p.HmPhone AS HomePhone,
                       p.WkPhone AS WorkPhone,
                       p.WirelessPhone AS MobilePhone
                FROM patient AS p
                INNER JOIN appointment AS app ON p.PatNum = app.PatNum
                WHERE (app.DateTStamp > DATE_ADD(NOW(), INTERVAL -1 HOUR));",5000,"appointmentsync","quarera/APPOINTDATA");
                        if (result == "Error") {
                    return false;
                }
                if (result == "Success" || result == "No Results") {
                    Jobs.SyncSuccess.Sync("quarera/APPOINTDATA", LastUpdate);
                }
            }
            return true;
        }
    }
}
