/*
 * Decodes date and time fields from raw bytes into display strings, and encodes today as a day
 * count. Dates are little-endian day counts added to OriginDate for the two-, four- and seven-byte
 * forms, or to DTXOriginDate for three-byte forms. Times are either a decimal HHMM number or
 * separate hour and minute bytes; getDTXTime reads those bytes through
 * ByteConversions.BEByteToInt32. getDBFDate instead combines a day number with a millisecond
 * count. Failures are mostly logged through Program.WriteLine and give "Not Valid", null or an
 * empty string, and getDate and getTime reverse the caller's array in place.
 */
using System;
using System.Globalization;
using System.Linq;
using static DrameTia.Database.ParseFile.DataAlterations.ByteConversions;


namespace DrameTia.Database.ParseFile.DataAlterations
{
    class DateTimeConversions
    {
        /// <summary>
        /// Shared origin of the two-, four- and seven-byte dates. getDateTime's three-byte branch,
        /// getDTXDate and setDTXDate count from DTXOriginDate instead.
        /// </summary>
        public static DateTime OriginDate = Convert.ToDateTime("01-01-1850");
        public static readonly DateTime DTXOriginDate = new DateTime(1700, 2, 28);
        /// <summary>
        /// Two little-endian bytes form a day count added to OriginDate with no offset. So {05,00}
        /// gives 1850-01-06, one day later than the same count gives in getDateTime.
        /// </summary>
        public static string getDate(byte[] incomingDataBytes)
        {
            string retVal = "";
            try {

                if (incomingDataBytes.Length != 0)
                {

                    Array.Reverse(incomingDataBytes);

                    string hex = BitConverter.ToString(incomingDataBytes).PadLeft(4, '-');
                    string incomingData = "";

                    incomingData += hex.Replace("-", "");

                    try
                    {
                        // Convert.ToUInt16 throws on a negative count or one above 65535, which
                        // the inner catch turns into Not Valid.
                        int days = Convert.ToUInt16(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));

                        retVal = OriginDate.AddDays(days).ToShortDateString();
                    }
                    catch (Exception exc)
                    {
                        retVal = "Not Valid";
                        Program.WriteLine("Error getDate: " + exc.Message, false);
                    }

                }
            }
            catch (Exception) {}

            return retVal;
        }

        public static string getTime(byte[] incomingDataBytes)
        {
            string retVal = "";
            try
            {
                if (incomingDataBytes.Length != 0)
                {

                    Array.Reverse(incomingDataBytes);

                    string hex = BitConverter.ToString(incomingDataBytes).PadLeft(4, '-');
                    string incomingData = "";

                    incomingData += hex.Replace("-", "");

                    try
                    {
                        int b = Convert.ToInt16(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));

                        // The number is read as decimal HHMM: bytes {4A,05} reverse to 054A, which
                        // is 1354, and that gives 13:54. Hours above 23 or minutes above 59 make
                        // ParseExact throw, giving Not Valid.
                        retVal = DateTime.ParseExact(b.ToString().PadLeft(4, '0'), "HHmm", CultureInfo.InvariantCulture).ToShortTimeString();
                    }
                    catch
                    {
                        retVal = "Not Valid";
                        Program.WriteLine("Error DateTimeConversions2", false);
                    }

                }
            }
            catch (Exception) { }

            return retVal;
        }

        /// <summary>
        /// Chooses the layout by array length and returns null when the day count is below 1 or any
        /// step throws. Any length other than 7, 4 or 3 gives a single space.
        /// </summary>
        public static string getDateTime(byte[] incomingDataBytes, int i, int b)
        {
            string stringDate = "";
            string stringTime = "";

            try
            {

                if (incomingDataBytes.Length == 7)
                {

                    // In the seven-byte form, bytes 2 and 3 are the little-endian day count. Bytes
                    // 0, 1 and 6 are not read.
                    string hex = BitConverter.ToString(new byte[] { incomingDataBytes[3], incomingDataBytes[2] }).PadLeft(4, '-');
                    string incomingData = "";

                    incomingData += hex.Replace("-", "");

                    int days = Convert.ToUInt16(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));

                    if (days < 1)
                        return null;

                    // Subtracting one makes day 1 fall on OriginDate itself, 1850-01-01.
                    DateTime date = OriginDate.AddDays(days - 1);

                    stringDate = date.ToShortDateString();

                    // Bytes 4 and 5 are a little-endian HHMM time, decoded as in getTime.
                    string hex2 = BitConverter.ToString(new byte[] { incomingDataBytes[5], incomingDataBytes[4] }).PadLeft(4, '-');
                    string incomingData2 = "";

                    incomingData2 += hex2.Replace("-", "");

                    int time = Convert.ToInt16(int.Parse(incomingData2, NumberStyles.AllowHexSpecifier));

                    DateTime test2 = DateTime.ParseExact(time.ToString().PadLeft(4, '0'), "HHmm", CultureInfo.InvariantCulture);

                    stringTime = test2.ToShortTimeString();

                    return stringDate + " " + stringTime;
                }
                else if (incomingDataBytes.Length == 4)
                {
                    // In the four-byte form, bytes 0 and 1 are the day count and bytes 2 and 3 are
                    // the HHMM time.
                    string hex = BitConverter.ToString(new byte[] { incomingDataBytes[1], incomingDataBytes[0] }).PadLeft(4, '-');
                    string incomingData = "";

                    incomingData += hex.Replace("-", "");

                    int days = Convert.ToUInt16(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));

                    if (days < 1)
                        return null;

                    stringDate = OriginDate.AddDays(days-1).ToShortDateString();

                    string hex2 = BitConverter.ToString(new byte[] { incomingDataBytes[3], incomingDataBytes[2] }).PadLeft(4, '-');
                    string incomingData2 = "";

                    incomingData2 += hex2.Replace("-", "");

                    int time = Convert.ToInt16(int.Parse(incomingData2, NumberStyles.AllowHexSpecifier));

                    stringTime = DateTime.ParseExact(time.ToString().PadLeft(4, '0'), "HHmm", CultureInfo.InvariantCulture).ToShortTimeString();

                    return stringDate + " " + stringTime;

                }
                else if (incomingDataBytes.Length == 3) //Sometimes gets 3 bytes
                {
					// Three little-endian bytes form a 24-bit day count, and no time part is
					// returned.
					string hex = BitConverter.ToString(new byte[] { incomingDataBytes[2], incomingDataBytes[1], incomingDataBytes[0]}).PadLeft(4, '-');
					string incomingData = "";

					incomingData += hex.Replace("-", "");

                    int days = Convert.ToInt32(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));

					if (days < 1)
						return null;

					// There is no minus one here: a count of 1 gives 1700-03-01, because 1700 is
					// not a leap year.
					stringDate = DTXOriginDate.AddDays(days).ToShortDateString();
					return stringDate;
				}
				// Reached only for unexpected lengths, where both parts are still empty.
				return stringDate + " " + stringTime;
			}
            catch (Exception ex)
            {
				Program.WriteLine("Error DateTimeConversions: " + ex.Message, false);
            }

            return null;
        }

        /// <summary>
        /// Reads the first three bytes as a little-endian day count from DTXOriginDate, like
        /// getDateTime's three-byte branch. An array shorter than three bytes throws inside the try
        /// and gives null.
        /// </summary>
        public static string getDTXDate(byte[] incomingDataBytes, int i, int b)
        {
			try
			{
				string hex = BitConverter.ToString(new byte[] { incomingDataBytes[2], incomingDataBytes[1], incomingDataBytes[0] }).PadLeft(4, '-');
				string incomingData = "";

				incomingData += hex.Replace("-", "");

				int days = Convert.ToInt32(int.Parse(incomingData, NumberStyles.AllowHexSpecifier));


				if (days < 1)
					return null;

				return DTXOriginDate.AddDays(days).ToShortDateString();
			}
			catch (Exception ex)
			{
				Program.WriteLine("Error DateTimeConversions: " + ex.Message, false);
			}
			return null;
		}

        public static byte[] setDTXDate()
        {
            try {
                // TotalDays is truncated by the int cast, so the partial current day is dropped.
                TimeSpan ts = DateTime.Now.Subtract(DTXOriginDate);

                // The whole day count since the origin, little-endian, as getDTXDate reads it.
                return BitConverter.GetBytes((int)ts.TotalDays);
            }
            catch (Exception ex)
            {
                Program.WriteLine("Error DateTimeConversions: " + ex.Message, false);
            }
            return null;
        }


        /// <summary>
        /// Only a two-byte array is converted. Byte 0 is the hour and byte 1 the minute, each a
        /// plain number, so {0D,05} gives 13:05 and then 1:05:00 PM.
        /// </summary>
        public static string getDTXTime(byte[] incomingDataBytes, int i, int b, string tableName = "")
        {
            string retVal = "";

            // These indexes are read before the try, so an array shorter than two bytes throws to
            // the caller.
            byte[] hour = new byte[]{ incomingDataBytes[0] };
            byte[] min = new byte[] { incomingDataBytes[1] };
            try
            {
                if (incomingDataBytes.Length == 2)
                {
                    string sHour = BEByteToInt32(hour);

                    string sMin = BEByteToInt32(min).PadLeft(2,'0');

                    retVal = sHour + ":" + sMin;


                    // If the hour or minute is out of range, ParseExact throws and retVal keeps
                    // the unformatted H:mm text built just above.
                    retVal = DateTime.ParseExact(retVal, "H:mm", CultureInfo.InvariantCulture).ToString("h:mm:ss tt");

                }
            }
            catch (Exception ex)
            {
                Program.WriteLine("Error Pelnero Time Conversions " + tableName + ": " + ex.Message, false);
            }

            return retVal;
        }

        /// <summary>
        /// Bytes 0 to 3 are a day number and bytes 4 to 7 a time in milliseconds. Fewer than eight
        /// bytes make BitConverter throw to the caller, since there is no try here.
        /// </summary>
        public static string getDBFDate(byte[] incomingDataBytes, int i, int b)
        {
            DateTime dt = new DateTime(1900,1,1);

            byte[] intDay = incomingDataBytes.Take(4).ToArray();
            byte[] intTime = incomingDataBytes.Skip(4).Take(4).ToArray();

            int intDays = BitConverter.ToInt32(intDay, 0);
            int intTimes = BitConverter.ToInt32(intTime, 0);

            // The day number 2415021 maps to 1900-01-01, and each unit above it adds one day.
            dt = dt.AddDays(intDays - 2415021);
            // Integer division drops the leftover milliseconds: 38,550,999 gives 38,550 seconds,
            // which is 10:42:30.
            dt = dt.AddSeconds(intTimes/1000);
            // Rounds the minute up to the next multiple of ten: minute 42 adds 8 to reach 50,
            // minute 57 adds 3 to reach the next hour, and minute 50 adds nothing.
            DateTime dt2 = dt.AddMinutes((60 - dt.Minute) % 10);

            // Unary minus binds before %, so this subtracts the seconds and leaves, for example,
            // 10:50:30 as 10:50:00.
            DateTime newDt = dt2.AddSeconds(-dt.Second % 60);
            

            return newDt.ToString();

        }


    }
}
