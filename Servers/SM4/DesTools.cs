/*
 * Holds hex-text helpers for two-key triple DES. It converts between hex strings and bytes and
 * pads hex data to whole 8-byte blocks with an 80 marker. It builds random digit strings written
 * as their ASCII codes. It also encrypts hex input under a hex key in ECB mode with no padding.
 * Encrypt3Des takes and returns hex text only, so callers must pad its data to a multiple of 8
 * bytes first.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;


namespace SensorHub.Servers.SM4
{
    public class DesTools
    {
        /// <summary>
        /// 3Des加密
        /// </summary>
        /// <param name="aStrString"></param>
        /// <param name="aStrKey"></param>
        /// <returns></returns>
        public static string Encrypt3Des(string aStrString, string aStrKey)
        {
            // PaddingMode.None leaves block alignment to the caller. If the decoded data is not a
            // whole number of 8-byte blocks, TransformFinalBlock throws.
            byte[] byteBuffer = strToHexByte(aStrString);
            // A 32-digit key K1K2 gets its first 16 digits appended, making K1K2K1, which is 24
            // bytes. A key shorter than 16 characters makes Substring throw.
            byte[] byteTDESKey = strToHexByte(aStrKey + aStrKey.Substring(0, 16));

            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Padding = PaddingMode.None;
            byte[] keyIV = new byte[] { 0xE0, 0xa8, 0xd1, 0x98, 0x93, 0xc0, 0xf3, 0xd3 };
            DES.KeySize = 128;

            DES.IV = keyIV;
            // ECB does not use an IV, so keyIV has no effect on the output.
            DES.Mode = CipherMode.ECB;
            ICryptoTransform DESEncrypt = DES.CreateEncryptor(byteTDESKey, keyIV);
            byte[] Result = DESEncrypt.TransformFinalBlock(byteBuffer, 0, byteBuffer.Length);
            return byteToHexStr(Result).ToUpper();
        }


        /// <summary>
        /// Returns 2*length digits. It draws a random number below 10^length, left-pads it with
        /// zeros to length digits, and swaps each digit for its ASCII code. For example, length 3
        /// and value 7 give "007", then "484855".
        /// </summary>
        public static string generalStringToAscii(int length)
        {
            //获取随机数
            int maxLength = 1;
            for (int i = 0; i < length; i++)
            {
                maxLength = maxLength * 10;
            }

            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // The remainder of a random 32-bit value lies in [0, maxLength).
            uint randomValue = maxLength > 0 ? BitConverter.ToUInt32(randomBytes, 0) % (uint)maxLength : 0;
            var randomSeq = randomValue.ToString().PadLeft(length, '0');

            //将随便数转为ASCII码的表现形式
            StringBuilder strASCII = new StringBuilder();
            byte[] bytes = Encoding.ASCII.GetBytes(randomSeq);
            for (int i = 0; i < bytes.Length; i++)
            {
                strASCII.Append((int)bytes[i]);
            }
            return strASCII.ToString();
        }

        public static string padding80(string data)
        {
            // The length is counted in hex digits, so /2 gives bytes. One to eight bytes are
            // always added: 80 followed by zero bytes. For example, 5 bytes gives modNum 3, so 80
            // 0000 is added. 8 bytes gives modNum 8, so a full block of 80 and seven 00 bytes is
            // added.
            int modNum = 8-((data.Length / 2) % 8);
            string str80 = "";
            for (int i = 0; i < modNum-1; i++)
            {
                str80 += "00";
            }
            data = data + "80" + str80;
            return data;
        }

        public static byte[] strToHexByte(string hexString)
        {
            //去空格
            hexString = hexString.Replace(" ", "");
            //为单数前面补0
            if ((hexString.Length % 2) != 0)
                hexString += "0";
            // An odd-length string gets a trailing 0, so "ABC" decodes as AB C0.
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                // Any non-hex character makes Convert.ToByte throw a FormatException.
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return returnBytes;
        }

        public static string byteToHexStr(byte[] bytes)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Writes each byte as two lowercase hex digits. Null input returns an empty
                    // string.
                    returnStr += bytes[i].ToString("x2");
                }
            }
            return returnStr;
        }
    }
}
