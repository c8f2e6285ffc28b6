/*
 * Write turns rows into a binary file by the table's JSON layout. It makes one zeroed record of
 * LineLength bytes per row, copies each field's encoded value at its StartingPosition cut to
 * ColumnWidth, and joins the records under the file name the layout gives. Row builds a row from
 * alternating name and value arguments.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DrameTia.Tests
{
    /// <summary>
    /// Writes a practice data file (EzDental, Pelnero G4) in the table layout the service reads it by
    /// (004_DrameTia/Resources/Layouts): one fixed-width record per row.
    /// </summary>
    public static class DataFiles
    {
        private static readonly string Layouts = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../004_DrameTia/Resources/Layouts/"));

        public static void Write(string folder, string table, params Dictionary<string, object>[] rows)
        {
            JObject layout = JObject.Parse(File.ReadAllText(Layouts + table + ".json"));
            var bytes = new List<byte>();
            foreach (var row in rows)
            {
                byte[] record = new byte[(int)layout["LineLength"]];
                foreach (JToken field in layout["data"])
                {
                    // Row keys that match no layout column are dropped without error, and columns
                    // missing from the row stay zero.
                    if (!row.TryGetValue((string)field["Column"], out object value)) continue;
                    Encode((string)field["DataType"], value).Take((int)field["ColumnWidth"]).ToArray().CopyTo(record, (int)field["StartingPosition"]);
                }
                bytes.AddRange(record);
            }
            File.WriteAllBytes(Path.Combine(folder, (string)layout["file"]), bytes.ToArray());
        }

        public static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        private static byte[] Encode(string type, object value)
        {
            switch (type)
            {
                case "LEInt": return BitConverter.GetBytes(Convert.ToInt32(value));
                // Money is stored as rounded cents, so 95.5 becomes 9550.
                case "LEDollar": return BitConverter.GetBytes((int)Math.Round(Convert.ToDecimal(value) * 100));
                // Dates count whole days after 28 February 1700, so 1 March 1700 is 1.
                case "DTXDate": return BitConverter.GetBytes((int)((DateTime)value - new DateTime(1700, 2, 28)).TotalDays);
                // Times take two bytes, hour then minute, so 14:00 is 14 and 0.
                case "DTXTime": return new[] { (byte)((TimeSpan)value).Hours, (byte)((TimeSpan)value).Minutes };
                // Any other type is ASCII text, so its value must be a string.
                default: return Encoding.ASCII.GetBytes((string)value);
            }
        }
    }
}
