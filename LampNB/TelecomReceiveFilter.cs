/*
 * Cuts frames between fixed begin and end byte marks, takes the JSON body after the last newline,
 * and Base64-decodes its service.data.Value payload. The payload is CRC-checked, split into fixed
 * header fields, and its data section is TEA-decrypted and trimmed to the declared length. The
 * result is rebuilt as a "key:field,field,..." line keyed by device type and parsed into a
 * StringRequestInfo. Payloads that are too short or inconsistent yield null.
 */
using System;
using System.Text;
using SuperSocket.Facility.Protocol;
using SuperSocket.SocketBase.Protocol;
using SensorHub.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SensorHub.LampNB
{
    public class TelecomReceiveFilter : BeginEndMarkReceiveFilter<StringRequestInfo>
    {
        private static readonly byte[] BeginMark = new byte[] { 0x50, 0x4f, 0x53, 0x54 };

        private static readonly byte[] EndMark = new byte[] { 0x7D, 0x7D };

        private readonly object SyncObj = new object();

        public TelecomReceiveFilter()
            : base(BeginMark, EndMark)
        {
            
        }

        protected override StringRequestInfo ProcessMatchedRequest(byte[] readBuffer, int offset, int length)
        {
            //Analysis json, 通过HTTP接收
            string requestJson = Encoding.Default.GetString(readBuffer, offset, length);
            // Everything up to the last newline is dropped, so only the final line, which must
            // hold the JSON, is parsed.
            requestJson = requestJson.Substring(requestJson.LastIndexOf('\n') + 1);

            JObject jsonObject = (JObject)JsonConvert.DeserializeObject(requestJson);
            string deviceId = jsonObject["deviceId"].ToString();

            string text = jsonObject["service"]["data"]["Value"].ToString();
            string result;
            BasicRequestInfoParser basicRequestInfoParser = new BasicRequestInfoParser(":", ",");

            //计算CRC
            Byte[] byteData = Convert.FromBase64String(text);
            // The 16 header bytes plus the 2-byte CRC need at least 18 bytes.
            if (byteData.Length < 18)
            {
                return null;
            }
            // The trailing CRC is swapped before the check, and CRC16_AD over the whole buffer
            // must format as 0000 for the frame to pass; on failure the order is restored and the
            // raw hex is sent under the key CRCError.
            Array.Reverse(byteData, byteData.Length - 2, 2);
            string crc = StringUtil.To16HexString(String.Format("{0:X}", CodeUtils.CRC16_AD(byteData)));
            if (!crc.Equals("0000"))
            {
                Array.Reverse(byteData, byteData.Length - 2, 2);
                result = "CRCError:Telecom," + BitConverter.ToString(byteData, 0, byteData.Length).Replace("-", "");
                return basicRequestInfoParser.ParseRequestInfo(result);
            }

            string raw = BitConverter.ToString(byteData, 0, byteData.Length).Replace("-", "");

            //depart the package
            string frameHead = raw.Substring(0, 2);//1byte
            string sn = raw.Substring(2, 2);//1byte
            string lengthStr = raw.Substring(4, 4);//2byte

            string devCode = raw.Substring(8, 12);//6byte
            string routeFlag = raw.Substring(20, 2);//1byte
            string port = raw.Substring(22, 4);//2byte
            string pdu = raw.Substring(26, 4);//2byte
            string security = raw.Substring(30, 2);//1byte
            // The data section starts at byte 16 and excludes the final 2 CRC bytes, so a 26-byte
            // payload gives 8 data bytes, which are decrypted in place.
            byte[] data = new byte[raw.Length / 2 - 18];
            Array.Copy(byteData, 16, data, 0, raw.Length / 2 - 18);
            Servers.TEA.decrypt(ref data, data.Length);
            string dataHex = BitConverter.ToString(data, 0, data.Length).Replace("-", "");
            // The length field is doubled into hex characters and 24 is subtracted; for example
            // 0x0014 gives 20*2-24 = 16 characters (8 bytes), which must fit within the decrypted
            // data.
            int uploadLength = Convert.ToInt32(lengthStr, 16) * 2 - 24;
            if (uploadLength < 0 || uploadLength > dataHex.Length)
            {
                return null;
            }
            string uploadRaw = dataHex.Substring(0, uploadLength);

            result = Servers.Common.getDeviceTypeByPdu(pdu) + ":" + frameHead + "," + sn + "," + lengthStr + "," + devCode + ","
                + routeFlag + "," + port + "," + pdu + "," + security + "," + uploadRaw + "," + deviceId;

            return basicRequestInfoParser.ParseRequestInfo(result);
        }
    }
}
