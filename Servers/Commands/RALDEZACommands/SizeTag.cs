/*
 * A tag whose value is an eight-digit hex string holding a big-endian unsigned 32-bit size. The
 * constructor decodes it into Size when the tag is built. The class also declares the OID of the
 * whole-file CRC tag in update frames.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class SizeTag : Tag
    {
        public static string SIZE_TAG_OID = "20000100";
        /// <summary>
        /// Tag beside the size in an update frame: the CRC of the whole file, two bytes.
        /// </summary>
        public static string FILE_CRC_TAG_OID = "20000101";

        private uint size;

        public uint Size { get => size; set => size = value; }
        public SizeTag()
        {
        }

        public SizeTag(string oid, int len, string dataValue) : base(oid,len,dataValue)
        {
            size = strHexToU32(dataValue);
        }

        /// <summary>
        /// 把大端传过来的数据转换为小端的数据
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        private uint strHexToU32(string src)
        {
            // The value must be exactly eight hex characters; any other length gives a size of 0,
            // and non-hex text throws.
            if (src.Length != 8)
                return 0;
            // The bytes are reversed, so "00000400" becomes 00 04 00 00, which reads as 1024 on a
            // little-endian machine.
            byte[] bytes = new byte[] { byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)};

            uint o = BitConverter.ToUInt32(bytes, 0); // 逆序（大端）转小端
            return o;
        }
    }
}
