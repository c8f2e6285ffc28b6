using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    class Users
    {
        /// <summary>
        /// Sends the practice's visible OpenDental users. Returns false only on an error reply.
        /// </summary>
        public static bool GetUsers(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = DataConnection.ExecuteQuery("SELECT UserNum AS reference_id, UserName AS name FROM userod WHERE IsHidden = 0",
                SyncSettings.GarleVan.PageSize, "Users" + CurrentClinic, "/api/opendental/pm_users", false, true, 0, null, CurrentClinic);
            return !result.ToLower().Contains("error");
        }
    }
}
