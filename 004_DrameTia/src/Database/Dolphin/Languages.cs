/*
 * Sends the fixed language code "eng" to the languages endpoint through DB.ExecuteQuery. The
 * result is ignored, so the method returns true whether the send succeeds or a stop is requested.
 */
using Quartz;

namespace DrameTia.Database.Dolphin
{
	class Languages
	{
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }
            DB.ExecuteQuery("SELECT 'eng' AS codes", SyncSettings.GarleVan.PageSize, "Languages", "/api/practicemanagement/languages", false, true, 0, "", CurrentClinic);

            return true;
        }
    }
}
