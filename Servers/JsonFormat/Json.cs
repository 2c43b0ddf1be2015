/*
 * The message envelope: message type, device type and code, body, and a numeric timestamp. When
 * serializing, Json.NET uses the body's runtime type, so subclass fields are written too.
 */
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    public class Json
    {
        public string mType { get; set; }
        public string devType { get; set; }
        public string devCode { get; set; }
        public JsonBody mBody { get; set; }
        public long ts { get; set; }
        public Json(string mType, string devType, string devCode, JsonBody mBody, long ts)
        {
            this.mType = mType;
            this.devType = devType;
            this.devCode = devCode;
            this.mBody = mBody;
            this.ts = ts;
        }

        public Json()
        {

        }
    }
}
