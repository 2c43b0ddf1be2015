using System;

namespace SensorHub.Utility
{
    public class CodeUtils
    {
        /// <summary>
        /// CRC-16 over the whole buffer: reflected polynomial 0xA001, initial value 0xFFFF, no final
        /// XOR. A frame followed by its CRC low byte first therefore checks to 0000.
        /// </summary>
        public static ushort CRC16_AD(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Two hex characters to one byte, e.g. "A3" gives 0xA3.
        /// </summary>
        public static byte String2Byte(string hex)
        {
            return Convert.ToByte(hex, 16);
        }

        /// <summary>
        /// Hex text to bytes, two characters a byte, e.g. "710000000001" gives six bytes.
        /// </summary>
        public static byte[] String2ByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = String2Byte(hex.Substring(i * 2, 2));
            }
            return bytes;
        }
    }
}
