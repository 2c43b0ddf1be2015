/*
 * The body of event messages: a list of event type names and the log time.
 */
using System.Collections.Generic;

namespace SensorHub.Servers.JsonFormat
{
    // bType = event
    public class EventJson : JsonBody
    {
        public List<string> eventType { get; set; }
        public string logTime { get; set; }

        public EventJson(string bType, List<string> eventType, string logTime) : base(bType)
        {
            this.eventType = eventType;
            this.logTime = logTime;
        }
    }
}
