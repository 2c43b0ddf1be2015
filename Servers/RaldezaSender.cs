using System;
using SensorHub.Utility;

namespace SensorHub.Servers
{
    /// <summary>
    /// Builds the frames the server sends: header A3 20, length (bytes after the first four),
    /// device code at 4-9, route at 10, device code bytes 4-5 again at 11-12, PDU at 13-14,
    /// serial at 15, then the tags. Callers fill the route and the PDU.
    /// </summary>
    public class RaldezaSender
    {
        /// <summary>
        /// Tag of the 433 reply that tells a device which frame serials arrived, bit n-1 for
        /// serial n.
        /// </summary>
        public static string RECEIVED_SERIAL_TAG_OID = "10000052";

        private RaldezaSession session;

        public RaldezaSender(RaldezaSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// 36 bytes: header, system-time tag at 16-27, received-serial tag at 28-35 with an empty
        /// mask at 34-35.
        /// </summary>
        public byte[] build433RspConfigFrame(string devCode)
        {
            byte[] frame = new byte[36];
            buildHeader(frame, devCode);
            new SystemTimeConfig(this).getConfig().CopyTo(frame, 16);
            CodeUtils.String2ByteArray(RECEIVED_SERIAL_TAG_OID).CopyTo(frame, 28);
            frame[33] = 2;
            return frame;
        }

        /// <summary>
        /// 28 bytes: header and the system-time tag, whose value sits at 22-27.
        /// </summary>
        public byte[] buildConfigFrame(string devCode)
        {
            byte[] frame = new byte[28];
            buildHeader(frame, devCode);
            new SystemTimeConfig(this).getConfig().CopyTo(frame, 16);
            return frame;
        }

        private void buildHeader(byte[] frame, string devCode)
        {
            frame[0] = 0xA3;
            frame[1] = 0x20;
            frame[2] = (byte)((frame.Length - 4) >> 8);
            frame[3] = (byte)(frame.Length - 4);
            byte[] devBytes = CodeUtils.String2ByteArray(devCode);
            devBytes.CopyTo(frame, 4);
            Array.Copy(devBytes, 4, frame, 11, 2);
            frame[10] = 0x01;
        }
    }
}
