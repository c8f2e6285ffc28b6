using IniParser;
using IniParser.Model;
using System;

namespace SystemTrayApp
{
    public static class Config
    {
        /// <summary>
        /// The service's settings file, Configuration.ini in the install folder beside this program.
        /// </summary>
        public static IniData INIConfig;

        public static void GetConfig()
        {
            INIConfig = new FileIniDataParser().ReadFile(AppDomain.CurrentDomain.BaseDirectory + "Configuration.ini");
        }
    }
}
