/*
 * A tag whose hex value is decoded to text with HexToStr. It keeps only the version part after the
 * last underscore, as the existing comment on the constructor describes.
 */
using System;
using System.Text;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class SoftwareVersionTag : Tag
    {
        public static string SOFTWARE_VERSION_TAG_OID = "60000500";
        private string version;

        public string Version { get => version; set => version = value; }
        public SoftwareVersionTag()
        {
        }
        public SoftwareVersionTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            version = HexToStr(dataValue); // 需要解析
            int index = version.LastIndexOf('_');
            // Keeps what follows the character after the last '_'; "APP_V1.2" gives "1.2", and
            // with no '_' the first character is dropped; nothing left gives "".
            version = index + 2 < version.Length ? version.Substring(index + 2) : "";
        }
        private string HexToStr(string mHex)
        {
            // An empty value gives ""; the constructor then also ends with "".
            if (mHex.Length <= 0) return "";

            // An odd-length string loses its last character. The text depends on the runtime's
            // Encoding.Default.
            byte[] vBytes = new byte[mHex.Length / 2];
            for (int i = 0; i < mHex.Length / 2; i++)
            {
                vBytes[i] = byte.Parse(mHex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return Encoding.Default.GetString(vBytes);
        }
    }
}
