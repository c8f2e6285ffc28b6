/*
 * Keeps two process-wide static lists of patient and appointment id strings that every caller
 * shares.
 */
using System.Collections.Generic;

namespace DrameTia.JSONDataOutput
{
    class PostingErrors
    {
        public PostingErrors()
        {
        }
        public static List<string> PatientIds = new List<string>();
        public static List<string> AppointmentIds = new List<string>();
    }
}
