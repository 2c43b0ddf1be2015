/*
 * The body of data messages, carrying cell and signal values, a list of readings and loop states.
 * Json.NET leaves out each attributed value that equals its default.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace SensorHub.Servers.JsonFormat
{
    // bType=data
    public class DataJson : JsonBody
    {
        /// <summary>
        /// Omitted only when it is -1. The attribute does not change the C# default of 0, so a cell
        /// left unset is written as 0.
        /// </summary>
        [DefaultValue(-1),JsonProperty("cell", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int cell { get; set; }
        /// <summary>
        /// pci, rsrp and snr are written only when they are not null.
        /// </summary>
        [DefaultValue(null), JsonProperty("pci", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? pci { get; set; }
        [DefaultValue(null), JsonProperty("rsrp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? rsrp { get; set; }
        [DefaultValue(null), JsonProperty("snr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? snr { get; set; }
        /// <summary>
        /// datas and loopStates are omitted when null. logTime has no such setting, so it is always
        /// written, even when null.
        /// </summary>
        [JsonProperty("datas", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<DatasJson> datas { get; set; }
        public string logTime { get; set; }
        [JsonProperty("loopStates", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<State> loopStates { get; set; }
        public DataJson(string bType, int cell, int? pci, int? rsrp, int? snr, List<DatasJson> datas, string logTime) : base(bType)
        {
            this.cell = cell;
            this.pci = pci;
            this.rsrp = rsrp;
            this.snr = snr;
            this.datas = datas;
            this.logTime = logTime;
        }
        public DataJson(string bType, int cell, int? pci, int? rsrp, int? snr, List<DatasJson> datas, string logTime, List<State> loopStates) : base(bType)
        {
            this.cell = cell;
            this.pci = pci;
            this.rsrp = rsrp;
            this.snr = snr;
            this.datas = datas;
            this.logTime = logTime;
            this.loopStates = loopStates;
        }
        /// <summary>
        /// Leaves pci, rsrp and snr null, so the output contains no signal fields.
        /// </summary>
        public DataJson(string bType, int cell, List<DatasJson> datas, string logTime) : base(bType)
        {
            this.cell = cell;
            this.datas = datas;
            this.logTime = logTime;
        }
    }
}
