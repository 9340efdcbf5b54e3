/*
 * Static helpers for parsing and formatting text and for reading and writing big-endian unsigned
 * integers in byte arrays.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Veltevan
{
    public class Utilities
    {
        //=========================================================================================================================
        // Message Reporting

        private static object m_MsgReporter = null;

        public static void ReportException(String msg, Exception ex)
        {
            try
            {
                if (m_MsgReporter != null)
                { }
            }
            catch
            { }
        }

        public static void SetExceptionReporter(object reporter)
        {
            m_MsgReporter = reporter;
        }

        //=========================================================================================================================
        // Text Conversion

        /// <summary>
        /// True, with dt set, only for a date-time text such as CSVLine.AsString writes ("2020-01-02 03:04:05");
        /// any other text leaves dt alone.
        /// </summary>
        public static bool String2Date(string s, ref DateTime dt)
        {
            DateTime d;
            string[] formats = { "yyyy-MM-dd HH:mm:ss", "s" };
            if (!DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return false;
            dt = d;
            return true;
        }

        /// <summary>
        /// The float a number text stands for, read as ToString() wrote it; null gives 0, other text throws.
        /// </summary>
        public static float str2sng(string s)
        {
            return Convert.ToSingle(s);
        }

        /// <summary>
        /// Index of the first ASCII digit at or after startIndex, or -1 if there is none or
        /// startIndex is at or past the end; e.g. ("ab12", 0) gives 2. Only 0 to 9 count, not other
        /// Unicode digits.
        /// </summary>
        public static int IndexOfFirstDecimalDigit(string s, int startIndex)
        {
            for (int i = startIndex; i < s.Length; i++)
            {
                if (s[i] >= '0' && s[i] <= '9') return i;
            }
            return -1;
        }

        /// <summary>
        /// Feet and inches of a length in inches, e.g. 147.5 gives 12' 3.5" with (false, false, true, false).
        /// </summary>
        public static string FormatFtIn(double inches, bool bWholeInches, bool bPadInches, bool bSpaceBetween, bool bOmitZeroFeet)
        {
            // Rounding happens before splitting, so 23.999 becomes 24.00 and prints 2' 0" rather
            // than 1' 12". Rounding is to even, so with whole inches 2.5 gives 2.
            double total = Math.Round(Math.Abs(inches), bWholeInches ? 0 : 2);
            double feet = Math.Floor(total / 12);
            // The fraction drops trailing zeros, and padding gives at least two inch digits, e.g.
            // 3.5 prints 03.5".
            string sInches = (total - feet * 12).ToString(bPadInches ? "00.##" : "0.##") + "\"";
            // The sign comes from the original value and is applied to the magnitude, so -14 gives
            // -1' 2" rather than floored negative feet.
            string sFeet = (inches < 0 ? "-" : "") + feet.ToString() + "'";
            if (bOmitZeroFeet && feet == 0) return (inches < 0 ? "-" : "") + sInches;
            return sFeet + (bSpaceBetween ? " " : "") + sInches;
        }

        //=========================================================================================================================
        // Big-endian (byte-swapped) values in byte buffers

        public static UInt32 SwapToUInt32(byte[] buf, long offset)
        {
            // Reads four bytes most significant first, e.g. 0x12 0x34 0x56 0x78 at offset gives
            // 0x12345678. SwapUIntToBytes writes the same order, so the two round-trip.
            return ((UInt32)buf[offset] << 24) | ((UInt32)buf[offset + 1] << 16) | ((UInt32)buf[offset + 2] << 8) | buf[offset + 3];
        }

        public static UInt16 SwapToUInt16(byte[] buf, long offset)
        {
            return (UInt16)((buf[offset] << 8) | buf[offset + 1]);
        }

        public static void SwapUIntToBytes(byte[] buf, long offset, UInt32 value)
        {
            buf[offset] = (byte)(value >> 24);
            buf[offset + 1] = (byte)(value >> 16);
            buf[offset + 2] = (byte)(value >> 8);
            buf[offset + 3] = (byte)value;
        }

        public static void SwapUIntToBytes(byte[] buf, long offset, UInt16 value)
        {
            buf[offset] = (byte)(value >> 8);
            buf[offset + 1] = (byte)value;
        }
    }
}
