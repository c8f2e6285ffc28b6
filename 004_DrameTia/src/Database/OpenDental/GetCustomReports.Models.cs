/*
 * Holds JSON-shaped report models, where a ReportList wraps Report entries that each carry
 * date-range placeholders, plus two byte helpers. ToLEByteArray yields a struct's marshalled bytes
 * in little-endian order, and ReplaceData writes bytes into an existing file at an offset, so the
 * two can patch a binary value in place. NewPatientList holds one static array shared
 * process-wide.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DrameTia.Database.OpenDental
{
    public partial class GetCustomReports
    {
        public class Report
        {
            public string report_id { get; set; }
            public List<PlaceholderList> placeholder { get; set; }
            public string appointment_reference_id { get; set; }
            public string sent_at { get; set; }
            public string content { get; set; }
            public string message_type { get; set; }
            public string sent_received { get; set; }
            public string user_reference_id { get; set; }
        }

        public class PlaceholderList
        {
            public string start_date { get; set; }
            public string end_date { get; set; }
        }

        public class ReportList
        {
            public List<Report> data { get; set; }
        }

        public static void ReplaceData(string filename, int position, byte[] data)
        {
            // FileMode.Open throws if the file is missing; bytes at the offset are overwritten,
            // and the file grows only when the write runs past its end.
            using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.Position = position;
                stream.Write(data, 0, data.Length);
            }
        }

        public static byte[] ToLEByteArray<T>(T value) where T : struct
        {
            // The size is the marshalled layout size, so an int gives 4 bytes.
            int rawsize = Marshal.SizeOf(typeof(T));
            byte[] rawdatas = new byte[rawsize];
            IntPtr handle = Marshal.AllocHGlobal(rawsize);

            try
            {
                Marshal.StructureToPtr(value, handle, true);
                Marshal.Copy(handle, rawdatas, 0, rawsize);
            }
            finally
            {
                // Freeing in finally releases the unmanaged buffer even when marshalling throws.
                Marshal.FreeHGlobal(handle);
            }

            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(rawdatas);
            }

            return rawdatas;
        }

        public static class NewPatientList
        {
            public static string[] data { get; set; }
        }
    }
}
