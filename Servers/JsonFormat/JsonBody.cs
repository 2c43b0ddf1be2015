/*
 * The base of every message body, holding only bType. The parameterless constructor lets Json.NET
 * create it.
 */
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    public class JsonBody
    {
        public string bType { get; set; }
        public JsonBody(string bType)
        {
            this.bType = bType;
        }
        public JsonBody()
        {

        }
    }
}
