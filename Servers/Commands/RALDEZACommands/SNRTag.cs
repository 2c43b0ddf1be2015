/*
 * Holds a signal-to-noise tag and reads it as a signed 16-bit value from the hex text.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Signal to noise ratio, signed 16-bit big-endian.
    /// </summary>
    public class SNRTag : Tag
    {
        public static string SNR_TAG_OID = "60000023";

        private int snr;
        public int SNR { get => snr; set => snr = value; }
        public SNRTag()
        {
        }
        public SNRTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // The short cast makes values from 8000 up negative, e.g. "FFF6" gives -10 while
            // "000A" gives 10.
            snr = (short)Convert.ToUInt16(dataValue, 16);
        }
    }
}
