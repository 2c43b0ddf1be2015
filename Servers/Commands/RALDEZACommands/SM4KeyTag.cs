/*
 * A tag whose hex data string is kept unchanged as the SM4 key, without any decoding or length
 * check.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    public class SM4KeyTag : Tag
    {
        public static string SM4KEY_TAG_OID = "10000A00";

        private string sm4Key;
        public string SM4Key { get => sm4Key; set => sm4Key = value; }
        public SM4KeyTag()
        {
        }
        public SM4KeyTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            sm4Key = dataValue; // 十六进制传输的密钥
        }
    }
}
