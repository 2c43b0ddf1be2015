/*
 * Holds a received-power tag and reads it as a signed 16-bit value from the hex text.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Reference signal received power, signed 16-bit big-endian.
    /// </summary>
    public class RSRPTag : Tag
    {
        public static string RSRP_TAG_OID = "60000022";

        private int rsrp;
        public int RSRP { get => rsrp; set => rsrp = value; }
        public RSRPTag()
        {
        }
        public RSRPTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // The text is parsed unsigned, then cast to short so the top bit becomes the sign:
            // "FF9C" gives 65436, then -100.
            rsrp = (short)Convert.ToUInt16(dataValue, 16);
        }
    }
}
