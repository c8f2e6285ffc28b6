namespace DrameTia.Database.OpenDental
{
public partial class GetCustomReports
    {
        /// <summary>
        /// Shared across all tasks; true while a custom report fetch is running.
        /// </summary>
        public static bool GettingReports;
    }
}
