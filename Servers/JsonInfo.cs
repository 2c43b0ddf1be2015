/*
 * A message envelope shaped like Json, but whose body is Body with an untyped datas object in
 * place of the typed JsonBody classes.
 */
namespace SensorHub.Servers
{
    public class JsonInfo
    {
        public string mType { get; set; }

        public string devType { get; set; }

        public string devCode { get; set; }

        public Body mBody { get; set; }

        public long ts { get; set; }
        public JsonInfo(string mType, string devType, string devCode, Body mBody, long ts)
        {
            this.mType = mType;
            this.devType = devType;
            this.devCode = devCode;
            this.mBody = mBody;
            this.ts = ts;
        }
    }
}
