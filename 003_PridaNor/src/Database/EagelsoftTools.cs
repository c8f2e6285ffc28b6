namespace PridaNor.Database
{
    /// <summary>
    /// Stand-in for registering this connector with Eaglesoft, which grants a third-party program
    /// access to its database: Eaglesoft is a host program that can't be had here, so this only
    /// records that the access must be granted in Eaglesoft.
    /// </summary>
    public static class EagelsoftTools
    {
        public static void CreateConnection(string Logname = "DrameTia.log")
        {
            Log.WriteLine("Eaglesoft blocked the connector's database access: it must be allowed in Eaglesoft.", true, 1, Logname);
        }
    }
}
