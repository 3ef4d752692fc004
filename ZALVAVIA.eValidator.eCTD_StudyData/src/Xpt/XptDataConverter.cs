using System;
using System.Globalization;
using System.Linq;

namespace ZALVAVIA.eValidator.Xpt
{
    /// <summary>
    /// Decodes the binary and text fields of SAS transport files; all integers are big-endian.
    /// </summary>
    public class XptDataConverter
    {
        /// <summary>
        /// Converts date from SAS format to C# DateTime structure in time zone and culture of the current thread.
        /// </summary>
        /// <param name="dateTimeString">Date string in SAS format. Example: 27DEC14:22:47:28</param>
        /// <returns>DateTime in time zone and culture of the current thread.</returns>
        public static DateTime ConvertToDateTime(string dateTimeString)
        {
            return DateTime.ParseExact(dateTimeString, "ddMMMyy:HH:mm:ss", CultureInfo.GetCultureInfo("en-US"));
        }

        /// <summary>
        /// Converts big-endian two bytes to a 16-bit signed integer.
        /// </summary>
        /// <param name="bytes">Binary data.</param>
        /// <param name="startIndex">Position of data in a byte[].</param>
        /// <returns>16-bit signed integer.</returns>
        public static short ConvertToShort(byte[] bytes, int startIndex)
        {
            // Bytes are swapped because BitConverter uses the machine's little-endian order.
            return BitConverter.ToInt16(new[] { bytes[startIndex + 1], bytes[startIndex] }, 0); 
        }

        /// <summary>
        /// Converts big-endian four bytes to a 32-bit signed integer.
        /// </summary>
        /// <param name="bytes">Binary data.</param>
        /// <param name="startIndex">Position of data in a byte[].</param>
        /// <returns>32-bit signed integer.</returns>
        public static int ConvertToInt(byte[] bytes, int startIndex)
        {
            return BitConverter.ToInt32(new[] {bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1], bytes[startIndex]}, 0);
        }

        /// <summary>
        /// Converts big-endian 8-octets (IBM mainframe style) to double.
        /// http://support.sas.com/documentation/cdl/en/movefile/65421/HTML/default/viewer.htm#p1kp6ofsckfej0n16voo1s7wyedf.htm
        /// </summary>
        /// <param name="bytes">Binary data.</param>
        /// <param name="startIndex">Position of data in a byte[].</param>
        /// <param name="length">Length of data segment.</param>
        /// <returns>64-bit floating point representation.</returns>
        public static double ConvertToDouble(byte[] bytes, int startIndex, int length)
        {
            // Numeric values may be shorter than 8 bytes; missing low-order bytes stay zero.
            byte[] helper = new byte[8];

            for (int x = 0; x < length; x++)
            {
                helper[x] = bytes[startIndex + x];
            }

            // IBM base-16 layout: sign bit, 7-bit exponent biased by 64, 56-bit fraction. For
            // example bytes 41 10 00.. give exponent 1 and fraction 1/16, so 16 * 1/16 = 1.
            // SAS missing values: a '.', '_' or 'A'-'Z' marker byte followed by zero bytes.
            if ((helper[0] == 0x2E || helper[0] == 0x5F || (helper[0] >= 0x41 && helper[0] <= 0x5A)) && helper.Skip(1).All(b => b == 0))
                return double.NaN;
            int sign = ((helper[0] >> 7) == 1) ? -1 : 1;
            int exponent = (helper[0] & 0x7F) - 64;
            // Clearing the sign and exponent byte leaves only the fraction bits for the integer
            // conversion.
            helper[0] = 0;

            double fraction = BitConverter.ToInt64(helper.Reverse().ToArray(), 0) / Math.Pow(2, 8 * 7); // byte[] to int64, and convert to unsigned int64 range, 2^(8bit*7bytes)

            return sign * fraction * Math.Pow(16, exponent);
        }

        /// <summary>
        /// Removes NULL characters from a string.
        /// </summary>
        /// <param name="source"></param>
        /// <returns>String without NULL characters.</returns>
        public static string RemoveNullCharacters(string source)
        {
            return source.Replace("\0", "");
        }
    }
}
