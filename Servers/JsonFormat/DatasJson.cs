/*
 * The abstract base for every entry of a data list, each carrying an uptime text.
 */
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    public abstract class DatasJson
    {
        public string uptime { get; set; } // "2021-4-6 12:33:21"
    }
}
