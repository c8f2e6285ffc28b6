using IniParser;
using IniParser.Model;

namespace PridaNor.ConfigFileManagement
{
    public static class ConfigurationINI
    {
        /// <summary>
        /// Writes one value of Configuration.ini in the install folder.
        /// </summary>
        public static void ChangeConfigOption(string section, string key, string value, string Logname = "PridaNor.log", bool LogChange = true)
        {
            var parser = new FileIniDataParser();
            string file = BasicInfo.RDPath + "Configuration.ini";
            IniData data = parser.ReadFile(file);
            data[section][key] = value;
            parser.WriteFile(file, data);
            if (LogChange)
            {
                Log.WriteLine("Configuration.ini [" + section + "] " + key + " changed", false, 5, Logname);
            }
        }
    }
}
