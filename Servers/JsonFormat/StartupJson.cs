/*
 * The body of startup messages, carrying the module's IMEI and ICCID alongside bType.
 */
namespace SensorHub.Servers.JsonFormat
{
    // bType = startup
    public class StartupJson : JsonBody
    {
        public string imei { get; set; }
        public string iccid { get; set; }
        public StartupJson(string bType, string imei, string iccid) : base(bType)
        {
            this.imei = imei;
            this.iccid = iccid;
        }
    }
}
