namespace DrameTia.Settings
{
    public static class Helper
    {
        /// <summary>The log files' names; PridaNor.Log writes them into the install folder.</summary>
        public static string LogPath = "DrameTia.log";
        public static string PridaNorLogPath = "PridaNor.log";
    }
}
