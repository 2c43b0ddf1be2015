/*
 * The body of config messages, adding a concentrator code and a network type; ConfigDevRespJson
 * also carries a log time.
 */
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    public class ConfigJson : JsonBody
    {
        public string concentratorCode { get; set; }

        public int netType { get; set; }
    }
    class ConfigDevRespJson : ConfigJson
    {
        public string logTime { get; set; }
    }
}
