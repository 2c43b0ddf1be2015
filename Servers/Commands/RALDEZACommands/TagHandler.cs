using System.Collections.Generic;

namespace SensorHub.Servers.Commands.RALDEZACommands
{
    /// <summary>
    /// Decodes the readings of one kind of upload tag; resolve fills the interval, the collect
    /// time and the readings.
    /// </summary>
    public abstract class TagHandler
    {
        /// <summary>
        /// Minutes between two readings.
        /// </summary>
        public int Interval { get; set; }
        /// <summary>
        /// Time of the first reading, "HH:mm:ss".
        /// </summary>
        public string CollecTime { get; set; }
        public List<object> DataList { get; set; }
        public object Data { get; set; }

        public abstract bool isThisTag(Tag tag);

        public abstract void resolve(Tag tag, RaldezaSession session);
    }
}
