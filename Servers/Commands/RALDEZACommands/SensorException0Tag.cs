/*
 * Splits a channel-one state tag into one int per byte of its hex value and keeps the first one as
 * state.
 */
using System;
using System.Collections.Generic;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Channel one sensor states, one byte each; state is the first.
    /// </summary>
    public class SensorException0Tag : Tag
    {
        public static string SENSOR_EXCEPTION0_TAG_OID = "60000010";

        public int state { get; set; }
        public List<int> states { get; set; }
        public SensorException0Tag()
        {
        }
        public SensorException0Tag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            states = new List<int>();
            // Steps two hex characters at a time, and a lone trailing character is skipped, e.g.
            // "01020" gives [1, 2].
            for (int i = 0; i + 2 <= dataValue.Length; i += 2)
            {
                states.Add(Convert.ToInt32(dataValue.Substring(i, 2), 16));
            }
            // An empty value leaves states empty and state 0.
            state = states.Count > 0 ? states[0] : 0;
        }
    }
}
