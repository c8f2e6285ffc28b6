using PridaNor.Helpers;
using System;
using System.Globalization;

namespace PridaNor
{
    public static class TimeDate
    {
        public static class LastUpdate
        {
            /// <summary>
            /// The clinic's last incremental update (registry Clinic-N LastUpdate), or 1900-01-01
            /// when none is recorded.
            /// </summary>
            public static DateTime Date(string ClinicId = "1")
            {
                return DateTime.TryParseExact(RegistryUtils.GetValue("Clinic-" + ClinicId, "LastUpdate"), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime last) ? last : new DateTime(1900, 1, 1);
            }
        }
    }
}
