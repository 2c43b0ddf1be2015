/*
 * One loop state entry, an integer, as listed in data bodies.
 */
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    public class State
    {
        public int state { get; set; }
    }
}
