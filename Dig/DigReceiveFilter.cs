/*
 * Splits the inclinometer TCP stream into frames and turns each frame into a StringRequestInfo.
 * The base filter finds the two-byte begin mark and reads the next two bytes as the length. It
 * then hands the whole frame to ProcessMatchedRequest, which hex-encodes it, slices fixed fields
 * by character offset and joins them into a "Dig:"-keyed, comma-separated line for
 * BasicRequestInfoParser.
 */
using System;
using SensorHub.Utility;
using SensorHub.Servers;

using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Dig
{
    /// <summary>
    /// 倾角 协议解析
    /// </summary>
    public class DigReceiveFilter : FixedHeaderMarkReceiveFilter<StringRequestInfo>
    {
        private static readonly byte[] BeginMark = new byte[] { 0xA3, 0x20 };

        public DigReceiveFilter() : base(BeginMark, 2)
        {
        }

        protected override int GetBodyLengthFromHeader(byte[] headerLength)
        {
            // The length is big-endian, and 2 more bytes are added to it; e.g. header bytes 00 1E
            // give 0*256+30+2 = 32 body bytes.
            return headerLength[0] * 256 + headerLength[1] + 2;//此处为包头 帧长度，减去包尾
        }

        /// <summary>
        /// 解析 帧数据
        /// </summary>
        protected override StringRequestInfo ProcessMatchedRequest(byte[] src)
        {
            // Offsets below count hex characters, two per byte, so the field starting at byte n
            // starts at character 2n.
            string srcStr = BitConverter.ToString(src, 0, src.Length).Replace("-", "");
            string Begin = srcStr.Substring(0, 2); // 帧头 
            string Version = srcStr.Substring(2, 2); // 协议版本与类型(固定值) 0x20
            string FrameLength = srcStr.Substring(4, 4); // 帧长度
            string ModuleID = srcStr.Substring(8, 12); // 模组ID(固定值) 0x000000000001
            string FunctionID = srcStr.Substring(20, 2); // 功能字(固定值) 0x10 B
            string CommandID = srcStr.Substring(22, 4); // 命令字
            string Question = srcStr.Substring(26, 4); // 问题编号
            string CommandType = srcStr.Substring(30, 2); // 命令类型 0x00
            // Data length is the frame length in bytes times two, minus 24 characters for the
            // twelve field bytes between the length and the data; e.g. FrameLength 001E (30) gives
            // 60-24 = 36 characters.
            string data = srcStr.Substring(32, Convert.ToInt32(FrameLength, 16) * 2 - 24); // 命令数据
            string freqCategory = "4G";
            String rawData = "Dig:" + Begin + "," + Version + "," + FrameLength + "," + ModuleID + "," + FunctionID + "," + CommandID + "," + Question + "," + CommandType + "," + data + "," + freqCategory; //拼接字符串 用,分隔开，用来 解析成 StringRequestInfo数据
            BasicRequestInfoParser requestInfoParser = new BasicRequestInfoParser(":", ",");//指定分割符 http://docs.supersocket.net/v1-6/en-US/Process-string-based-request-protocol
            // The parser turns "Dig" into the key and the ten comma-separated parts into the
            // parameters.
            return requestInfoParser.ParseRequestInfo(rawData);//返回解析结果
        }
    }
}
