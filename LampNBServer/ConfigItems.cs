/*
 * JSON shape deserialized by ConfigBuild.getConfigTag. Every member is nullable, so a key missing
 * from the JSON stays null and that sub-tag is omitted from the frame.
 */
using System;

namespace SensorHub.LampNBServer
{
    /// <summary>
    /// 配置参数结构
    /// </summary>
    public class ConfigItems
    {
        public UInt16? collectStartTime { get; set; }
        public UInt16? collectCycle { get; set; }
        public UInt16? collectCnt { get; set; }

        /// <summary>
        /// Threshold channels are parsed as floats; open and close times are parsed as UInt16.
        /// </summary>
        public Channels elecMinAlarm { get; set; }
        public Channels elecMaxAlarm { get; set; }
        public Channels voltMinAlarm { get; set; }
        public Channels voltMaxAlarm { get; set; }
        public Channels channelOpenTime { get; set; }
        public Channels channelCloseTime { get; set; }

        public byte? setParameters { get; set; }
        public Channels remoteControl { get; set; }

        public byte? dataRequest { get; set; }
    }
}
