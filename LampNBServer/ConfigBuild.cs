/*
 * Builds the byte frames sent to a lamp device. buildConfigFrame and buildQueryFrame share a fixed
 * header layout: the hex device code goes at offset 4, two of its bytes are repeated at offset 11,
 * and byte 14 depends on the code's first two characters. For a config frame, getConfigTag
 * deserializes a ConfigItems JSON string. It appends one sub-tag per non-null item, in a fixed
 * order, through the float, U16 or nibble channel helpers. Finally the total length minus 4 is
 * written big-endian into bytes 2–3.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SensorHub.LampNBServer
{
    /// <summary>
    /// Per-channel values as text. Each helper parses them differently: float, decimal UInt16 or a
    /// hex byte.
    /// </summary>
    public class Channels
    {
        public string channel1 { get; set; }
        public string channel2 { get; set; }
        public string channel3 { get; set; }
        public string channel4 { get; set; }
    }
    public class ConfigBuild
    {
        /// <summary>
        /// devCode must decode to between 6 and 12 bytes. The copy at offset 4 must fit in the
        /// 16-byte header, and the copy from devByte index 4 needs at least 6 bytes. Otherwise an
        /// exception is thrown.
        /// </summary>
        public static byte[] buildConfigFrame(string devCode, string configItem)
        {
            byte[] configFrame = { 0xa3, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00, 0x03, 0x00, 0x01 };
            byte[] devByte = strToHexByte(devCode);
            devByte.CopyTo(configFrame, 4);
            Array.Copy(devByte, 4, configFrame, 11, 2);
            // Byte 14 is 0x91 only when the device code starts with "72", and 0x90 otherwise.
            if (devCode.Substring(0, 2) == "72")
            {
                configFrame[14] = 0x91;
            }
            else
            {
                configFrame[14] = 0x90;
            }

            byte[] tag = getConfigTag(configItem);
            int configFrameLen = configFrame.Length + tag.Length; //长度
            byte[] newConfigFrame = new byte[configFrameLen];

            configFrame.CopyTo(newConfigFrame, 0);
            tag.CopyTo(newConfigFrame, configFrame.Length);

            byte[] frameLen = new byte[2];
            // The length excludes the first 4 bytes and is stored high byte first. With an 8-byte
            // tag the frame is 24 bytes, so bytes 2–3 become 0x00 0x14.
            byte[] len = BitConverter.GetBytes(configFrameLen - 4);
            frameLen[0] = len[1];
            frameLen[1] = len[0];
            frameLen.CopyTo(newConfigFrame, 2);

            return newConfigFrame;
        }

        /// <summary>
        /// Sub-tags are written in declaration order into a 256-byte scratch buffer. With every
        /// item present they total 155 bytes, and the buffer is then trimmed to the bytes used.
        /// </summary>
        private static byte[] getConfigTag(string configItem)
        {
            byte[] tag = new byte[256];
            int tagLen = 0;
            // With no config JSON the frame is just the 16-byte header.
            if (string.IsNullOrEmpty(configItem))
            {
                return new byte[0];
            }
            ConfigItems item = JsonConvert.DeserializeObject<ConfigItems>(configItem);
            if (item.collectStartTime != null)
            {
                // Each U16 item is 8 bytes: a 4-byte prefix, length 0x0002, then the value
                // big-endian. For example, collectCycle 300 becomes 01 2C.
                byte[] bizByte = { 0x10, 0x00, 0x01, 0x04, 0x00, 0x02, 0x00, 0x00 };
                byte[] buff = BitConverter.GetBytes((ushort)item.collectStartTime);
                Array.Reverse(buff);
                buff.CopyTo(bizByte, 6);
                bizByte.CopyTo(tag, tagLen);
                tagLen += 8;
            }
            if (item.collectCycle != null)
            {
                byte[] bizByte = { 0x10, 0x00, 0x01, 0x05, 0x00, 0x02, 0x00, 0x00 };
                byte[] buff = BitConverter.GetBytes((ushort)item.collectCycle);
                Array.Reverse(buff);
                buff.CopyTo(bizByte, 6);
                bizByte.CopyTo(tag, tagLen);
                tagLen += 8;
            }
            if (item.collectCnt != null)
            {
                byte[] bizByte = { 0x10, 0x00, 0x01, 0x06, 0x00, 0x02, 0x00, 0x00 };
                byte[] buff = BitConverter.GetBytes((ushort)item.collectCnt);
                Array.Reverse(buff);
                buff.CopyTo(bizByte, 6);
                bizByte.CopyTo(tag, tagLen);
                tagLen += 8;
            }

            // Alarm thresholds are encoded as floats, 6 bytes plus 4 per channel.
            if (item.elecMinAlarm != null)
            {
                byte[] elecMinByte = { 0x10, 0x00, 0x09, 0x00 };
                byte[] buffElecMin = getFloatChannelsTag(elecMinByte, item.elecMinAlarm);
                buffElecMin.CopyTo(tag, tagLen);
                tagLen += buffElecMin.Length;
            }
            if (item.elecMaxAlarm != null)
            {
                byte[] elecMaxByte = { 0x10, 0x00, 0x09, 0x01 };
                byte[] buffElecMax = getFloatChannelsTag(elecMaxByte, item.elecMaxAlarm);
                buffElecMax.CopyTo(tag, tagLen);
                tagLen += buffElecMax.Length;
            }

            if (item.voltMinAlarm != null)
            {
                byte[] voltMinByte = { 0x10, 0x00, 0x09, 0x02 };
                byte[] buffVoltMin = getFloatChannelsTag(voltMinByte, item.voltMinAlarm);
                buffVoltMin.CopyTo(tag, tagLen);
                tagLen += buffVoltMin.Length;
            }
            if (item.voltMaxAlarm != null)
            {
                byte[] voltMaxByte = { 0x10, 0x00, 0x09, 0x03 };
                byte[] buffVoltMax = getFloatChannelsTag(voltMaxByte, item.voltMaxAlarm);
                buffVoltMax.CopyTo(tag, tagLen);
                tagLen += buffVoltMax.Length;
            }

            // Open and close times are encoded as UInt16 per channel, 6 bytes plus 2 per channel.
            if (item.channelOpenTime != null)
            {
                byte[] channelOpenTimeByte = { 0x10, 0x00, 0x02, 0x01 };
                byte[] buffOpenChannel = getU16ChannelsTag(channelOpenTimeByte, item.channelOpenTime);
                buffOpenChannel.CopyTo(tag, tagLen);
                tagLen += buffOpenChannel.Length;
            }
            if (item.channelCloseTime != null)
            {
                byte[] channelCloseTimeByte = { 0x10, 0x00, 0x02, 0x02 };
                byte[] buffCloseChannel = getU16ChannelsTag(channelCloseTimeByte, item.channelCloseTime);
                buffCloseChannel.CopyTo(tag, tagLen);
                tagLen += buffCloseChannel.Length;
            }

            if (item.setParameters != null)
            {
                // A 7-byte item with length 1 and the single setParameters byte as its value.
                byte[] setParameterByte = { 0x10, 0x00, 0x02, 0x05, 0x00, 0x01, 0x00 };
                setParameterByte[6] = Convert.ToByte((byte)item.setParameters);
                setParameterByte.CopyTo(tag, tagLen);
                tagLen += 7;
            }
            if (item.remoteControl != null)
            {
                byte[] remoteControlByte = { 0x50, 0x00, 0x00, 0x01 };
                byte[] buffRemoteControl = getByteChannelsTag(remoteControlByte, item.remoteControl);
                buffRemoteControl.CopyTo(tag, tagLen);
                tagLen += buffRemoteControl.Length;
            }

            return tag.Take(tagLen).ToArray();
        }

        /// <summary>
        /// Channels count only as a leading run. channel2 is read only if channel1 is set, and so
        /// on, so channel1 "1.5" with channel2 empty gives one float. The length field is
        /// big-endian but each float stays in BitConverter's native order. float.Parse throws on
        /// text that is not a number.
        /// </summary>
        private static byte[] getFloatChannelsTag(byte[] oid, Channels channels)
        {
            // OID 2Byte | 长度2Byte | 回路数据(1:4Byte,2:8Byte,3:12Byte,4:16Byte)
            byte[] channelsTag = new byte[6 + 16];
            oid.CopyTo(channelsTag, 0);
            UInt16 channelCount = 0;

            if (!string.IsNullOrEmpty(channels.channel1))
            {
                byte[] buffChan1 = BitConverter.GetBytes(float.Parse(channels.channel1));
                buffChan1.CopyTo(channelsTag, 6);
                channelCount++;
                if (!string.IsNullOrEmpty(channels.channel2))
                {
                    byte[] buffChan2 = BitConverter.GetBytes(float.Parse(channels.channel2));
                    buffChan2.CopyTo(channelsTag, 10);
                    channelCount++;
                    if (!string.IsNullOrEmpty(channels.channel3))
                    {
                        byte[] buffChan3 = BitConverter.GetBytes(float.Parse(channels.channel3));
                        buffChan3.CopyTo(channelsTag, 14);
                        channelCount++;
                        if (!string.IsNullOrEmpty(channels.channel4))
                        {
                            byte[] buffChan4 = BitConverter.GetBytes(float.Parse(channels.channel4));
                            buffChan4.CopyTo(channelsTag, 18);
                            channelCount++;
                        }
                    }
                }
            }

            // Two channels give a length of 8 and a returned array of 14 bytes.
            byte[] buffChanLen = BitConverter.GetBytes((UInt16)(channelCount * 4));
            Array.Reverse(buffChanLen);
            buffChanLen.CopyTo(channelsTag, 4);
            return channelsTag.Take(6 + channelCount * 4).ToArray();
        }

        /// <summary>
        /// Same leading-run rule as the float helper, but each value is a decimal UInt16 stored
        /// big-endian. Three channels give length 6 and 12 bytes. Values above 65535 make Parse
        /// throw.
        /// </summary>
        private static byte[] getU16ChannelsTag(byte[] oid, Channels channels)
        {
            // OID 2Byte | 长度2Byte | 回路数据(1:2Byte,2:4Byte,3:6Byte,4:8Byte)
            byte[] channelsTag = new byte[6 + 8];
            oid.CopyTo(channelsTag, 0);
            UInt16 channelCount = 0;

            if (!string.IsNullOrEmpty(channels.channel1))
            {
                byte[] buffChan1 = BitConverter.GetBytes(UInt16.Parse(channels.channel1));
                Array.Reverse(buffChan1);
                buffChan1.CopyTo(channelsTag, 6);
                channelCount++;
                if (!string.IsNullOrEmpty(channels.channel2))
                {
                    byte[] buffChan2 = BitConverter.GetBytes(UInt16.Parse(channels.channel2));
                    Array.Reverse(buffChan2);
                    buffChan2.CopyTo(channelsTag, 8);
                    channelCount++;
                    if (!string.IsNullOrEmpty(channels.channel3))
                    {
                        byte[] buffChan3 = BitConverter.GetBytes(UInt16.Parse(channels.channel3));
                        Array.Reverse(buffChan3);
                        buffChan3.CopyTo(channelsTag, 10);
                        channelCount++;
                        if (!string.IsNullOrEmpty(channels.channel4))
                        {
                            byte[] buffChan4 = BitConverter.GetBytes(UInt16.Parse(channels.channel4));
                            Array.Reverse(buffChan4);
                            buffChan4.CopyTo(channelsTag, 12);
                            channelCount++;
                        }
                    }
                }
            }

            byte[] buffChanLen = BitConverter.GetBytes((UInt16)(channelCount * 2));
            Array.Reverse(buffChanLen);
            buffChanLen.CopyTo(channelsTag, 4);
            return channelsTag.Take(6 + channelCount * 2).ToArray();
        }

        /// <summary>
        /// Always returns 8 bytes. The two control bytes start at 0xFF 0xFF, and each set channel
        /// clears bits in one nibble. channel1 uses the low nibble of byte 7, channel2 its high
        /// nibble, channel3 the low nibble of byte 6, and channel4 its high nibble.
        /// </summary>
        private static byte[] getByteChannelsTag(byte[] oid, Channels channels)
        {
            // OID 2Byte | 长度2Byte | 回路控制数据2Byte
            byte[] channelsTag = new byte[6 + 2];
            oid.CopyTo(channelsTag, 0);
            byte[] chanEn = { 0xff, 0xff };
            if (!string.IsNullOrEmpty(channels.channel1))
            {
                byte temp = Byte.Parse(channels.channel1, System.Globalization.NumberStyles.HexNumber);
                // OR-ing with 0xF0 leaves the other nibble untouched, so channel1 "0" turns FF FF
                // into FF F0.
                chanEn[1] &= (byte)(temp | (byte)0xf0);
            }
            if (!string.IsNullOrEmpty(channels.channel2))
            {
                byte temp = Byte.Parse(channels.channel2, System.Globalization.NumberStyles.HexNumber);
                // Shifting moves the value's low nibble into the high nibble, so channel2 "0"
                // gives FF 0F.
                chanEn[1] &= (byte)((temp << 4) | (byte)0x0f);
            }
            if (!string.IsNullOrEmpty(channels.channel3))
            {
                byte temp = Byte.Parse(channels.channel3, System.Globalization.NumberStyles.HexNumber);
                chanEn[0] &= (byte)(temp | (byte)0xf0);
            }
            if (!string.IsNullOrEmpty(channels.channel4))
            {
                byte temp = Byte.Parse(channels.channel4, System.Globalization.NumberStyles.HexNumber);
                chanEn[0] &= (byte)((temp << 4) | (byte)0x0f);
            }

            chanEn.CopyTo(channelsTag, 6);

            // Byte 4 stays 0, so the length field reads 2.
            channelsTag[5] = 02;

            return channelsTag;
        }

        /// <summary>
        /// A fixed 20-byte frame. Its built-in length bytes 0x00 0x10 equal 20 − 4, which matches
        /// the rule in buildConfigFrame. The device code and byte 14 are placed the same way as in
        /// the config frame.
        /// </summary>
        public static byte[] buildQueryFrame(string devCode)
        {
            byte[] configFrame = { 0xa3, 0x20, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00, 0x01, 0x00, 0x01, 0x20, 0x00, 0x00, 0x01 };
            byte[] devByte = strToHexByte(devCode);
            devByte.CopyTo(configFrame, 4);
            Array.Copy(devByte, 4, configFrame, 11, 2);
            if (devCode.Substring(0, 2) == "72")
            {
                configFrame[14] = 0x91;
            }
            else
            {
                configFrame[14] = 0x90;
            }
            return configFrame;
        }

        private static byte[] strToHexByte(string hexString)
        {
            // Spaces are dropped and an odd-length string is padded with a trailing "0", so "ABC"
            // becomes bytes AB C0. Non-hex characters make Convert.ToByte throw.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += "0";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
    }
}
