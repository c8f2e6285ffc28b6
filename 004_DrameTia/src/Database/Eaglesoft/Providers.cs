/*
 * Sends active providers (status 'A') to the providers endpoint. A single-space provider_id
 * becomes "NA" for both abbr and reference_id, names are trimmed, and color comes from
 * provider_color's hex text. The method returns false only when the result contains "error", and
 * it records no sync time.
 */
using System;

namespace DrameTia.Database.Eaglesoft
{
    public class Providers
    {
        
        public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            { 
                return true;
            }
            
            // The color takes the last six hex characters and reverses them character by
            // character. For example, hex text ending in FF8040 becomes 0408FF.
            var result = DataConnection.ExecuteQuery(
                        $@"SELECT CASE  WHEN provider_id =' ' then  'NA' else provider_id end       AS abbr,
                    CASE  WHEN provider_id =' ' then  'NA' else provider_id end   AS reference_id,
                        trim(last_name)    AS last_name,
                        trim(first_name)       AS first_name,
                    REVERSE(RIGHT(INTTOHEX(provider_color),6)) AS color,
                    NULL as credentials
                        FROM   provider
                    WHERE  status = 'A'",
						SyncSettings.GarleVan.PageSize, "definitions", "/api/practicemanagement/providers");
            if (result.ToLower().Contains("error"))
            {
                return false;
            }
            return true;
        }

    }
}
