/*
 * A tag whose value is an eight-digit hex string holding a big-endian unsigned 32-bit offset. The
 * constructor decodes the value into Offset as soon as the tag is built. The class also declares
 * the OID used by update data frames.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class OffsetTag : Tag
    {
        public static string OFFSET_TAG_OID = "20000102";
        /// <summary>
        /// Tag of an update data frame: the requested piece of the file.
        /// </summary>
        public static string FILE_DATA_TAG_OID = "20000103";

        private uint offset;

        public uint Offset { get => offset; set => offset = value; }

        public OffsetTag()
        {
        }

        public OffsetTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            offset = strHexToU32(dataValue);
        }
        /// <summary>
        /// 把大端传过来的数据转换为小端的数据
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        private uint strHexToU32(string src)
        {
            // Any value that is not exactly eight characters gives 0. A non-hex pair makes
            // byte.Parse throw.
            if (src.Length != 8)
                return 0;
            // Pairs are taken last to first, so "12345678" gives bytes 78 56 34 12. On a
            // little-endian machine BitConverter reads these back as 0x12345678.
            byte[] bytes = new byte[] { byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                        byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)};

            uint o = BitConverter.ToUInt32(bytes, 0); // 逆序（大端）转小端
            return o;
        }
    }
}
