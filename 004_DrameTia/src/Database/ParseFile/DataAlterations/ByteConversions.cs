/*
 * Static helpers that turn raw field bytes into display strings: hex text, the decimal text of
 * signed or unsigned 16- and 32-bit integers in little- or big-endian order, and zero-terminated
 * text. Each integer converter has the same steps. It reverses the bytes when they are
 * little-endian, writes them as hex digits, and parses those digits as a hex number. A parse
 * failure is logged through Program.WriteLine and gives "Not Valid". An empty array gives an empty
 * string. The little-endian converters reverse the array they are given in place.
 */
using System;
using System.Globalization;

namespace DrameTia.Database.ParseFile.DataAlterations
{
    class ByteConversions
    {
        /// <summary>
        /// BitConverter.ToString writes the bytes as dash-separated pairs such as 0A-FF, and
        /// removing the dashes gives 0AFF.
        /// </summary>
        public static string BytesToHexString(byte[] ba)
        {
            string incomingData = "";

            if (ba.Length != 0)
            {
                string hex = BitConverter.ToString(ba);

                incomingData += hex.Replace("-", "");
            }

            return incomingData;
        }

        public static string LEByteToInt32(byte[] ba)
        {
            string retVal = "";

            if (ba.Length != 0)
            {
                // Reverses the caller's array in place, so after the call that array holds its
                // bytes in the opposite order.
                Array.Reverse(ba);

                // The padding dashes are removed along with the separators, so the digit string is
                // only the bytes' hex; {10,00,00,00} reversed becomes 00000010.
                string hex = BitConverter.ToString(ba).PadLeft(8, '-');
                string incomingData = "";

                incomingData += hex.Replace("-", "");

                try
                {
                    // Eight hex digits parse as a two's-complement int, so FFFFFFFF gives -1. More
                    // than four bytes overflow and end in the catch as Not Valid.
                    retVal = Convert.ToInt32(Convert.ToInt32(int.Parse(incomingData, NumberStyles.AllowHexSpecifier))).ToString();
                }
                catch (Exception exc)
                {
                    retVal = "Not Valid";
                    Program.WriteLine("Error ByteConversion LE32: " + exc.Message, false);
                }

            }

            return retVal;
        }

        public static string BEByteToInt32(byte[] ba)
        {
            string retVal = "";

            if (ba.Length != 0)
            {
                // No reversal here, so the first byte is the most significant: {00,00,01,00} gives
                // 00000100, which is 256.
                string hex = BitConverter.ToString(ba).PadLeft(8, '-');
                string incomingData = "";

                incomingData += hex.Replace("-", "");

                try
                {
                    retVal = Convert.ToInt32(Convert.ToInt32(int.Parse(incomingData, NumberStyles.AllowHexSpecifier))).ToString();
                }
                catch (Exception exc)
                {
                    retVal = "Not Valid";
                    Program.WriteLine("Error ByteConversion BE32: " + exc.Message, false);
                }

            }

            return retVal;
        }

        public static string LEByteToUInt16(byte[] ba)
        {
            string retVal = "";

            if (ba.Length != 0)
            {
                Array.Reverse(ba);

                string hex = BitConverter.ToString(ba).PadLeft(4, '-');
                string incomingData = "";

                incomingData += hex.Replace("-", "");

                try
                {
                    // Two bytes always fit a UInt16: {34,12} reversed reads 1234, which is 4660.
                    // Longer input above 65535 throws and yields Not Valid.
                    retVal = Convert.ToUInt16(Convert.ToUInt16(int.Parse(incomingData, NumberStyles.AllowHexSpecifier))).ToString();
                }
                catch (Exception exc)
                {
                    retVal = "Not Valid";
                    Program.WriteLine("Error ByteConversion LEU16: " + exc.Message, false);
                }

            }

            return retVal;
        }

        public static string LEByteToInt16(byte[] ba)
        {
            string retVal = "";

            if (ba.Length != 0)
            {
                Array.Reverse(ba);

                string hex = BitConverter.ToString(ba).PadLeft(4, '-');
                string incomingData = "";

                incomingData += hex.Replace("-", "");

                try
                {
                    // Four hex digits parse as a signed 16-bit value, so 8000 to FFFF are negative.
                    retVal = short.Parse(incomingData, NumberStyles.AllowHexSpecifier).ToString();
                }
                catch (Exception exc)
                {
                    retVal = "Not Valid";
                    Program.WriteLine("Error ByteConversion LE16: " + exc.Message, false);
                }

            }

            return retVal;
        }

        public static string BEByteToInt16(byte[] ba)
        {
            string retVal = "";

            if (ba.Length != 0)
            {
                string hex = BitConverter.ToString(ba).PadLeft(4, '-');
                string incomingData = "";

                incomingData += hex.Replace("-", "");

                try
                {
                    // The first byte is the high byte, so {FF,FE} reads FFFE, which is -2.
                    retVal = short.Parse(incomingData, NumberStyles.AllowHexSpecifier).ToString();
                }
                catch (Exception exc)
                {
                    retVal = "Not Valid";
                    Program.WriteLine("Error ByteConversion BE16: " + exc.Message, false);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Reads zero-terminated text: each byte becomes the char with that code, and the first
        /// zero byte stops the scan, so {41,42,00,43} gives AB.
        /// </summary>
        public static string DTXString(byte[] ba)
        {
            string incomingData = "";

            if (ba.Length != 0)
            {
                for (int x = 0; x < ba.Length; x++)
                {
                    if (ba[x] == 0)
                        break;
                    incomingData += Convert.ToChar(ba[x]).ToString();
                }
            }
            return incomingData;
        }
    }
}
