/*
 * Sends provider records to two endpoints: GetProviders posts visible providers that are people to
 * the providers endpoint, and QuareraProviders posts every provider, in another column layout, to
 * quarera/PROVIDERDATA.
 */
using System;
using System.Linq;
using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    internal class Providers
    {
        public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
        {
            var CurrentOffice = Office.GetOffice(CurrentClinic);

            if (Config.stopProcess) return true;
            // color keeps the last six hex digits of ProvColor, so hex FF112233 gives 112233;
            // is_active is 1 when IsHidden is 0.
            var resultString = DataConnection.ExecuteQuery($"SELECT DISTINCT ProvNum AS reference_id, Abbr AS abbr, LName AS last_name, FName AS first_name, Suffix AS credentials, RIGHT(HEX(ProvColor),6) as color, CASE WHEN IsHidden=0 THEN 1 ELSE 0 END AS is_active FROM provider where (IsHidden != 1 OR IsHidden IS NULL) and  (IsNotPerson != 1 OR IsNotPerson IS NULL)", SyncSettings.GarleVan.PageSize, "Providers"+CurrentClinic,"/api/opendental/providers", false, true, 0, null, CurrentOffice.id);
            if (resultString.ToLower().Contains("error")) return false;

            return true;
        }
        public static bool QuareraProviders(int CurrentClinic = 1)
        {
            // Uses office 1 whatever CurrentClinic is; the clinic number only labels the query.
            var CurrentOffice = Office.GetOffice(1);
            if (Config.stopProcess) return true;
            var resultString = DataConnection.ExecuteQuery($"SELECT ProvNum AS ProviderID, LName AS LastName, FName AS FirstName, Suffix AS credentials FROM provider", SyncSettings.GarleVan.PageSize, "CPProviders"+CurrentClinic, "quarera/PROVIDERDATA", false, true, 0, "", 1);
            if (resultString.ToLower().Contains("error")) return false;

            return true;
        }
    }
}
