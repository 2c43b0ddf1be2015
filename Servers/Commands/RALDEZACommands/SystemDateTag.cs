/*
 * Turns the first three value bytes of a date tag into "yyyy-MM-dd" text.
 */
using System;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Date of the readings: YY MM DD, year - 2000.
    /// </summary>
    public class SystemDateTag : Tag
    {
        public static string SYSTEM_DATE_TAG_OID = "10000050";

        private string collectDate;
        public string CollectDate { get => collectDate; set => collectDate = value; }
        public SystemDateTag()
        {
        }
        public SystemDateTag(string oid, int len, string dataValue) : base(oid, len, dataValue)
        {
            // Each byte is two hex characters; the year byte is added to 2000, and the month and
            // day are zero-padded, so a month byte "0C" gives "12".
            collectDate = (2000 + Convert.ToInt32(dataValue.Substring(0, 2), 16)) + "-"
                + Convert.ToInt32(dataValue.Substring(2, 2), 16).ToString("00") + "-"
                + Convert.ToInt32(dataValue.Substring(4, 2), 16).ToString("00");
        }
    }
}
