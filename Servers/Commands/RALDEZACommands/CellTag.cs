/*
 * Holds a battery-level tag and reads its value from the received hex text.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Battery level, one unsigned byte.
    /// </summary>
    public class CellTag : Tag
    {
        public static string CELL_TAG_OID = "60000020";

        private int cell;
        public int Cell { get => cell; set => cell = value; }
        public CellTag()
        {
        }
        public CellTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // The whole value text is read as one hex number, e.g. "5A" gives 90.
            cell = Convert.ToInt32(dataValue, 16);
        }
    }
}
