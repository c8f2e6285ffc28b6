/*
 * Selects patients who have an appointment on or after a cut-off date, together with their contact
 * details, demographics and appointment statistics, in one SQL statement built from common table
 * expressions. The statement goes to DB.ExecuteQuery with a page size of 500, the label
 * "complete_patients" and the patients endpoint path. The cut-off is 36 months back on an initial
 * sync and Scheduling.LastUpdate otherwise, and Config.MultiClinic limits the appointment parts to
 * the office's location. No sync time is recorded here.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Dolphin
{
    class Patients
    {
        /// <summary>
        /// Returns true both when Config.stopProcess is set and after the query call, whatever
        /// DB.ExecuteQuery returns.
        /// </summary>
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office officeSettings = Settings.Office.GetOffice(CurrentClinic);
            if (Config.stopProcess)
            {
                return true;
            }

            string last = "";
            // filter for demo

            {
                DateTime filterDate = DateTime.Now;
                // The default cut-off for an initial sync is everything scheduled in the last 36
                // months, written in the same format that the schdate comparison expects.
                filterDate = filterDate.AddMonths(-36);
                last = filterDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (!initialSync)
            {
                // On incremental runs the last update value replaces the 36-month cut-off. Its
                // quotes are doubled because it is spliced into the quoted schdate literal.
                last = $"{Scheduling.LastUpdate}".Replace("'", "''");
            }

            // A missing office gives an empty string, with quotes doubled before the value is
            // spliced into the locID literals.
            string referenceId = $"{officeSettings?.ReferenceId}".Replace("'", "''");

            // PhoneData turns phone rows into three columns using MAX per type, so when a patient
            // has two cell numbers the greater string is kept; EmailData likewise keeps one
            // address. AppointmentStats counts appointments since the cut-off, the missed ones
            // (ascode 'X') and the earliest date. The show rate is 1 − round(missed/total, 2), so
            // 10 appointments with 3 missed give 0.70. FilteredPatients keeps only patients with
            // such an appointment, so first_visit is the earliest date since the cut-off.
            string complete = $@"WITH PhoneData AS (
                                        SELECT
                                            pn.patid,
                                            MAX(CASE WHEN pt.ptypdescription LIKE '%cell%' OR pt.ptypdescription = 'Mobile' THEN pn.pnnumber END) AS wireless_phone,
                                            MAX(CASE WHEN pt.ptypdescription = 'Home' THEN pn.pnnumber END) AS home_phone,
                                            MAX(CASE WHEN pt.ptypdescription = 'Work' THEN pn.pnnumber END) AS work_phone
                                        FROM dolphinplatform.dbo.phonenumbers pn
                                        INNER JOIN dolphinplatform.dbo.phonetypes pt ON pt.ptypid = pn.ptypid
                                        WHERE pn.patid IS NOT NULL
                                        GROUP BY pn.patid
                                    ),
                                    EmailData AS (
                                        SELECT
                                            recid AS patid,
                                            MAX(eaaddress) AS email
                                        FROM dolphinplatform.dbo.emailaddresses
                                        GROUP BY recid
                                    ),
                                    AppointmentStats AS (
                                        SELECT
                                            patid AS patient_reference_id,
                                            COUNT(*) AS appointment_total,
                                            SUM(CASE WHEN ascode = 'X' THEN 1 ELSE 0 END) AS appointment_missed,
                                            MIN(schdate) AS first_visit,
                                            CASE
                                                WHEN SUM(CASE WHEN ascode = 'X' THEN 1 ELSE 0 END) = 0 THEN 1
                                                ELSE 1 - ROUND(CAST(SUM(CASE WHEN ascode = 'X' THEN 1 ELSE 0 END) AS FLOAT) / COUNT(*), 2)
                                            END AS appointment_show_rate
                                        FROM DolphinPlatform.dbo.qv_appointments
                                        WHERE patid IS NOT NULL AND schdate >= '{last}' {(Config.MultiClinic ? $" AND locID = '{referenceId}'" : "")}
                                        GROUP BY patid
                                    ),
                                    FilteredPatients AS (
                                        SELECT DISTINCT patid
                                        FROM DolphinPlatform.dbo.qv_appointments
                                        WHERE patid IS NOT NULL AND schdate >= '{last}' {(Config.MultiClinic ? $" AND locID = '{referenceId}'" : "")}
                                    )

                                    SELECT
                                        RIGHT(P.patid, 12) AS reference_id,
                                        RIGHT(P.patid, 12) AS family_id,
                                        NULL AS parent_id,
                                        P.patfirstname AS first_name,
                                        P.patlastname AS last_name,
                                        P.patcalled AS pref_name,
                                        P.pataddress1 AS address,
                                        P.patcity AS city,
                                        P.patstate AS state,
                                        P.patpostalcode AS zip,
                                        P.patstatus AS reference_status,
                                        E.email,
                                        PD.wireless_phone,
                                        PD.home_phone,
                                        PD.work_phone,
                                        CASE WHEN P.patgender = 'M' THEN 0 ELSE 1 END AS gender,
                                        CONVERT(VARCHAR, P.patbirthdate, 23) AS birthday,
                                        SUBSTRING(P.patsocial, LEN(P.patsocial) - CHARINDEX('-', REVERSE(P.patsocial)) + 2, LEN(P.patsocial)) AS ssn,
                                        CONVERT(VARCHAR, S.first_visit, 23) AS first_visit,
                                        S.appointment_total,
                                        S.appointment_missed,
                                        S.appointment_show_rate
                                    FROM DolphinPlatform.dbo.patients P
                                    LEFT JOIN PhoneData PD ON PD.patid = P.patid
                                    LEFT JOIN EmailData E ON E.patid = P.patid
                                    LEFT JOIN AppointmentStats S ON S.patient_reference_id = P.patid
                                    WHERE P.patid IN (SELECT patid FROM FilteredPatients);";

            // In this query, gender 'M' maps to 0 and any other value, including NULL, maps to 1.
            // ssn keeps the text after the last hyphen: for 'AB-CD-EFGH', LEN is 10, REVERSE puts
            // the hyphen at 5, and the start is 10 − 5 + 2 = 7, giving 'EFGH'. Without a hyphen
            // the result is empty.
            DB.ExecuteQuery(complete, 500, "complete_patients", "/api/practicemanagement/patients", false, true, 0, "", CurrentClinic);
            return true;
        }
    }
}
