using System;
using System.Globalization;

namespace SensorHub.Utility
{
    public class StringUtil
    {
        /// <summary>
        /// Seconds added to the current time for a collect time sent to devices.
        /// </summary>
        private const int DELAY_SECONDS = 30;

        /// <summary>
        /// Left-pads hex text with '0' to four characters, e.g. "2C" gives "002C".
        /// </summary>
        public static string To16HexString(string hex)
        {
            return hex.PadLeft(4, '0');
        }

        /// <summary>
        /// Six time bytes as hex text (YY MM DD hh mm ss, year - 2000, local time) to Unix seconds.
        /// </summary>
        public static string Hex2DecTime(string hex)
        {
            int[] v = new int[6];
            for (int i = 0; i < 6; i++)
            {
                v[i] = int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            DateTime time = new DateTime(2000 + v[0], v[1], v[2], v[3], v[4], v[5], DateTimeKind.Local);
            return new DateTimeOffset(time).ToUnixTimeSeconds().ToString();
        }

        private static DateTime Delayed
        {
            get { return DateTime.Now.AddSeconds(DELAY_SECONDS); }
        }

        public static byte YEAR_Delay { get { return (byte)(Delayed.Year - 2000); } }
        public static byte MON_Delay { get { return (byte)Delayed.Month; } }
        public static byte DAY_Delay { get { return (byte)Delayed.Day; } }
        public static byte HOR_Delay { get { return (byte)Delayed.Hour; } }
        public static byte MIN_Delay { get { return (byte)Delayed.Minute; } }
        public static byte SEC_Delay { get { return (byte)Delayed.Second; } }
    }
}
