/*
 * Holds a physical-cell-id tag and reads its value from the received hex text.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Physical cell id, unsigned big-endian.
    /// </summary>
    public class PCITag : Tag
    {
        public static string PCI_TAG_OID = "60000021";

        private int pci;
        public int PCI { get => pci; set => pci = value; }
        public PCITag()
        {
        }
        public PCITag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // All hex digits form one unsigned big-endian number, e.g. "0102" gives 258.
            pci = Convert.ToInt32(dataValue, 16);
        }
    }
}
