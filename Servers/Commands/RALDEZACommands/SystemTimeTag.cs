namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// System time YY MM DD hh mm ss (year - 2000), kept as the received hex text.
    /// </summary>
    public class SystemTimeTag : Tag
    {
        public static string SYSTEM_TIME_TAG_OID = "10000051";

        private string sysTime;
        public string SysTime { get => sysTime; set => sysTime = value; }
        public SystemTimeTag()
        {
        }
        public SystemTimeTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            sysTime = dataValue;
        }
    }
}
