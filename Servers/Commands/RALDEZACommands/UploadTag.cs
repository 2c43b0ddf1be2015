using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Readings upload. The value is the business type (1 byte), the interval in minutes (2 bytes),
    /// the collect time (hh mm ss, 3 bytes), then the readings; Len and DataValue hold the readings
    /// only.
    /// </summary>
    public class UploadTag : Tag
    {
        public static string UPLOAD_TAG_OID = "60000100";

        private int bizType;
        private int collectInter;
        private string collectTime;

        public int BizType { get => bizType; set => bizType = value; }
        public int CollectInter { get => collectInter; set => collectInter = value; }
        public string CollectTime { get => collectTime; set => collectTime = value; }
        public UploadTag()
        {
        }
        public UploadTag(string oid, int len, string dataValue) : base(oid, len - 6, dataValue.Substring(12))
        {
            bizType = Convert.ToInt32(dataValue.Substring(0, 2), 16);
            collectInter = Convert.ToInt32(dataValue.Substring(2, 4), 16);
            collectTime = Convert.ToInt32(dataValue.Substring(6, 2), 16).ToString("00") + ":"
                + Convert.ToInt32(dataValue.Substring(8, 2), 16).ToString("00") + ":"
                + Convert.ToInt32(dataValue.Substring(10, 2), 16).ToString("00");
        }
    }
}
