/*
 * Decodes a start-up tag whose hex value is ASCII text into the device IMEI and ICCID.
 */
using System.Text;
using SensorHub.Utility;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Start-up report: the IMEI (15 ASCII digits) followed by the ICCID (ASCII).
    /// </summary>
    public class SensorStartupTag : Tag
    {
        public static string SENSOR_STARTUP_TAG_OID = "60000030";

        private string imei;
        private string iccid;
        public string IMEI { get => imei; set => imei = value; }
        public string ICCID { get => iccid; set => iccid = value; }
        public SensorStartupTag()
        {
        }
        public SensorStartupTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // The hex text becomes bytes, two characters each, and each byte becomes one ASCII
            // character.
            string text = Encoding.ASCII.GetString(CodeUtils.String2ByteArray(dataValue));
            // The first 15 characters are the IMEI and the rest the ICCID; fewer than 15 makes
            // Substring throw, and exactly 15 leaves the ICCID empty.
            imei = text.Substring(0, 15);
            iccid = text.Substring(15);
        }
    }
}
