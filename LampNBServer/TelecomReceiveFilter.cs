/*
 * Cuts each telecom-platform HTTP POST from the stream between "POST" and "}}", reads the JSON
 * body, and base64-decodes service.data.Value into a device packet. A packet that fails CRC16_AD
 * becomes a "CRCError:Telecom" line holding its raw hex. Otherwise the 16-byte header is split
 * into hex fields, and the TEA-decrypted body is trimmed to the length field. These become a
 * "type:field,..." line ending with the platform deviceId, which BasicRequestInfoParser splits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SensorHub.Servers;
using SensorHub.Utility;
using SuperSocket.Facility.Protocol;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Linq;
using System.Text;

namespace SensorHub.LampNBServer
{
    public class TelecomReceiveFilter : BeginEndMarkReceiveFilter<StringRequestInfo>
    {
        private static readonly byte[] BeginMark = new byte[] { (byte)'P', (byte)'O', (byte)'S', (byte)'T' };
        private static readonly byte[] EndMark = new byte[] { (byte)'}', (byte)'}' };


        private readonly object SyncObj = new object();


        public TelecomReceiveFilter()
            : base(BeginMark, EndMark)
        {

        }

        protected override StringRequestInfo ProcessMatchedRequest(byte[] readBuffer, int offset, int length)
        {
            string teleData = Encoding.Default.GetString(readBuffer, offset, length);

            // Drops the request line and headers; the JSON body is taken as the text after the
            // final newline.
            teleData = teleData.Substring(teleData.LastIndexOf('\n') + 1);

            JObject json = (JObject)JsonConvert.DeserializeObject(teleData);

            string deviceId = json["deviceId"].ToString();
            string deviceDataHex = json["service"]["data"]["Value"].ToString();

            string request;
            BasicRequestInfoParser parser = new BasicRequestInfoParser(":", ",");
            byte[] b = Convert.FromBase64String(deviceDataHex);
            // Swapping the two trailing CRC bytes lets CRC16_AD over the whole packet, CRC
            // included, come out as 0000 when the packet is intact.
            Array.Reverse(b, b.Length - 2, 2);
            string crc = StringUtil.To16HexString(string.Format("{0:X}", (int)CodeUtils.CRC16_AD(b)));
            if (!crc.Equals("0000"))
            {
                Array.Reverse(b, b.Length - 2, 2);

                request = "CRCError:Telecom," + BitConverter.ToString(b, 0, b.Length).Replace("-", "");
            }

            else
            {
                String hex = BitConverter.ToString(b, 0, b.Length).Replace("-", "");
                String bizVsn = hex.Substring(0, 2);
                String bizType = hex.Substring(2, 2);
                String pduLen = hex.Substring(4, 4);
                String mesCode = hex.Substring(8, 12);
                String encryType = hex.Substring(20, 2);
                String destCode = hex.Substring(22, 4);
                String srcCode = hex.Substring(26, 4);
                String reserve = hex.Substring(30, 2);




                //按TEA规则解密pdu,然后添加到请求格式中
                byte[] decryPdu = new byte[hex.Length / 2 - 18];
                // The body runs from byte 16 up to the 2 CRC bytes, so a 40-byte packet gives a
                // 22-byte body.
                Array.Copy(b, 16, decryPdu, 0, hex.Length / 2 - 18);
                TEA.decrypt(ref decryPdu, decryPdu.Length);
                // pduLen counts bytes, so doubling it and taking off 24 header characters gives
                // the hex kept; for example, 0x0020 keeps 40 characters.
                string decryptedPdu = BitConverter.ToString(decryPdu, 0, decryPdu.Length).Replace("-", "").Substring(0, (Convert.ToInt32(pduLen, 16) * 2 - 24));

                // The type comes from the second byte of srcCode with its high bit cleared.
                string sdkDeviceType = Common.getDeviceTypeByPdu(srcCode);
                request = sdkDeviceType + ":" + bizVsn + ","
                    + bizType + "," + pduLen + "," + mesCode + ","
                    + encryType + "," + destCode + "," + srcCode + ","
                    + reserve + "," + decryptedPdu + "," + deviceId;

            }

            return parser.ParseRequestInfo(request);
        }
    }
}
