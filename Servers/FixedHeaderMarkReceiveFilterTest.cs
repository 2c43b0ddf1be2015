/*
 * A concrete filter for frames that start with 0xA3 0x20 and a two-byte length field. Each
 * complete frame, mark and header included, is appended as one hex line to a shared file and then
 * parsed into a StringRequestInfo.
 */
using System;
using System.Text;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;
using System.IO;

namespace SensorHub.Servers
{
    // 有长度位的话，就可以继承基础filter了
    public class FixedHeaderMarkReceiveFilterTest : FixedHeaderMarkReceiveFilter<StringRequestInfo>
    {
        private static readonly byte[] BeginMark = new byte[] { 0xA3, 0x20 };
        /// <summary>
        /// Static, so every filter instance shares one lock for the file.
        /// </summary>
        private static readonly object SyncObj = new object();
        public FixedHeaderMarkReceiveFilterTest() : base(BeginMark, 2)
        {

        }

        /// <summary>
        /// 拿到消息体长度
        /// </summary>
        /// <param name="headerLength">长度位字节数组</param>
        /// <returns></returns>
        protected override int GetBodyLengthFromHeader(byte[] headerLength)
        {
            // The field is big-endian: bytes 01 02 give 1 * 256 + 2 = 258 body bytes.
            int length = headerLength[0] * 256 + headerLength[1];
            return length;
        }
        /// <summary>
        /// 获取一个完整的消息包后执行的处理逻辑
        /// </summary>
        protected override StringRequestInfo ProcessMatchedRequest(byte[] readBuffer)
        {
            // Hex text of the whole frame; bytes A3 20 give "A320".
            string mes = BitConverter.ToString(readBuffer).Replace("-", "");

            // Sessions write the shared file one at a time; OpenWrite opens it exclusively.
            lock (SyncObj)
            {
                FileStream fs1;
                fs1 = File.OpenWrite("E:\\ak.txt");
                Byte[] title = System.Text.Encoding.Default.GetBytes(mes + "\r\n"); //写入报文部分，将收到的报文写入文件
                // OpenWrite starts at position 0, so moving to the end appends instead of
                // overwriting.
                fs1.Position = fs1.Length;
                fs1.Write(title, 0, title.Length);
                fs1.Flush();
                fs1.Close();
            }

            // Hex text holds no ':', so the whole string becomes the request key and the body is
            // empty.
            var parser = new BasicRequestInfoParser(":", ",");
            return parser.ParseRequestInfo(mes);
        }
    }
}
