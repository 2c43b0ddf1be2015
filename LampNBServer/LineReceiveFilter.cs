/*
 * Turns each CRLF-terminated JSON line from a TCP client into an encrypted device frame and sends
 * it to a device through the platform SDK. The filter parses the line, picks control, config or
 * query to build a frame, zero-pads and TEA-encrypts everything after a 16-byte header, passes the
 * result through Common.CRC and Base64-encodes it, then fetches a token and issues a Config
 * command. Every return path yields null, so no request reaches session command handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Collections.Generic;
using System.Text;

namespace SensorHub.LampNBServer
{
    public class LineReceiveFilter : TerminatorReceiveFilter<StringRequestInfo>//按行
    {
        private static readonly byte[] line = new byte[] { 0x0D, 0x0A };// \r\n

        public LineReceiveFilter()
            : base(line)
        {

        }

        protected override StringRequestInfo ProcessMatchedRequest(byte[] readBuffer, int offset, int length)
        {
            byte[] configDataByte = new byte[length];
            Array.Copy(readBuffer, offset, configDataByte, 0, length);
            string configData = Encoding.Default.GetString(configDataByte);

            // The line must be a JSON object carrying teleDeviceId and devcode, since both are
            // read unconditionally.
            JObject configObj = (JObject)JsonConvert.DeserializeObject(configData);
            Session.Logger.Info("接收配置控制信息：" + configObj.ToString());

            string deviceId = configObj["teleDeviceId"].ToString();
            string devCode = configObj["devcode"].ToString();

            byte[] controlFrame = null;
            // Priority is control, then config, then query; an empty control or config string
            // falls through to the next key, while query is taken with any value.
            if (configObj.Property("control") != null && configObj["control"].ToString() != "")
            {
                string control = configObj["control"].ToString();
                controlFrame = ConfigBuild.buildConfigFrame(devCode, control);
            }
            else if (configObj.Property("config") != null && configObj["config"].ToString() != "")
            {
                string config = configObj["config"].ToString();
                controlFrame = ConfigBuild.buildConfigFrame(devCode, config);
            }

            else if (configObj.Property("query") != null)
            {
                string query = configObj["query"].ToString();//暂时不用value
                controlFrame = ConfigBuild.buildQueryFrame(devCode);
            }
            else
            {
                Session.Logger.Info("无效的下发信息！");
                return null;
            }

            Session.Logger.Info("下发配置控制信息：" + BitConverter.ToString(controlFrame).Replace("-", ""));

            // The first 16 bytes of the built frame stay in clear and only the remainder is
            // encrypted, so the frame must be at least 16 bytes long.
            byte[] dataPart = new byte[controlFrame.Length - 16];
            Array.Copy(controlFrame, 16, dataPart, 0, controlFrame.Length - 16);
            //调用加密算法
            byte[] sendPdu;
            // Zero-pads the data to a multiple of 8 bytes, the TEA block size; e.g. 13 data bytes
            // give num 5 and a 16-byte buffer ending in 3 zero bytes.
            int num = dataPart.Length % 8;
            if (num != 0)
            {
                sendPdu = new byte[dataPart.Length + 8 - num];
                dataPart.CopyTo(sendPdu, 0);
                for (int i = 0; i < 8 - num; i++)
                {
                    sendPdu[dataPart.Length + i] = 0x00;
                }
            }
            else
            {
                sendPdu = new byte[dataPart.Length];
                dataPart.CopyTo(sendPdu, 0);
            }

            TEA.encrypt(ref sendPdu, sendPdu.Length);
            // The outgoing frame is the clear 16-byte header followed by the padded, encrypted
            // data, so it can be longer than controlFrame.
            byte[] controlFrameSend = new byte[16 + sendPdu.Length];
            Array.Copy(controlFrame, controlFrameSend, 16);
            sendPdu.CopyTo(controlFrameSend, 16);
            byte[] crc = Common.CRC(controlFrameSend);
            string base64Str = Convert.ToBase64String(crc);

            NASDK sdk = new NASDK();
            TokenResult tokenResult = sdk.getToken();
            if (tokenResult == null)
            {
                Session.Logger.Error("获取Token失败！");
                return null;
            }
            string accessToken = tokenResult.accessToken;
            Session.Logger.Info("获取Token成功！");

            CommandPara commandPara = new CommandPara();
            commandPara.paraName = "Value";
            commandPara.paraValue = base64Str;
            // A fresh token is fetched for every line, and only HTTP 201 is logged as success.
            int statusCode = sdk.sendCommand(accessToken, deviceId, null, "Config", "Config", commandPara, null);
            if (statusCode == 201)
            {
                Session.Logger.Info("电信平台下发配置信息成功！");
            }
            else
            {
                Session.Logger.Info("电信平台下发配置信息失败，返回的Http状态码：" + statusCode);
            }

            return null;
        }

    }
}
