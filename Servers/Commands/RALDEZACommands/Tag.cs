/*
 * The base for every tag, holding its OID, declared length and hex data string. Subclasses decode
 * DataValue in their constructors; Len is stored but never checked against the data.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class Tag
    {
        private string oid;
        private int len;
        private string dataValue;

        public string Oid { get => oid; set => oid = value; }
        public int Len { get => len; set => len = value; }
        public string DataValue { get => dataValue; set => dataValue = value; }
        public Tag()
        {
        }
        public Tag(string oid, int len,string dataValue)
        {
            this.Oid = oid;
            this.Len = len;
            this.DataValue = dataValue;
        }
    }
}
