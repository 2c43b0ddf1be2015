using System;
using System.Linq;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Utility;

namespace SensorHub.Servers
{
    /// <summary>
    /// The 12-byte system-time tag sent to devices: OID, length 6, then YY MM DD hh mm ss of now
    /// (year - 2000).
    /// </summary>
    public class SystemTimeConfig
    {
        private RaldezaSender parent;

        public SystemTimeConfig(RaldezaSender parent)
        {
            this.parent = parent;
        }

        public byte[] getConfig()
        {
            DateTime now = DateTime.Now;
            byte[] config = new byte[12];
            CodeUtils.String2ByteArray(SystemTimeTag.SYSTEM_TIME_TAG_OID).CopyTo(config, 0);
            config[5] = 6;
            new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second }.CopyTo(config, 6);
            return config;
        }

        /// <summary>
        /// The given bytes followed by the system-time tag.
        /// </summary>
        public byte[] getConfig(byte[] before)
        {
            return before.Concat(getConfig()).ToArray();
        }
    }
}
