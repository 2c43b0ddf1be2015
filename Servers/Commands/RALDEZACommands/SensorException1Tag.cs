/*
 * Holds a channel-two state tag, decoded from the first byte of its value.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Channel two sensor state, one byte.
    /// </summary>
    public class SensorException1Tag : Tag
    {
        public static string SENSOR_EXCEPTION1_TAG_OID = "60000011";

        public int state { get; set; }
        public SensorException1Tag()
        {
        }
        public SensorException1Tag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // Only the first two hex characters count, e.g. "03FF" gives 3; fewer than two makes
            // Substring throw.
            state = Convert.ToInt32(dataValue.Substring(0, 2), 16);
        }
    }
}
