using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers.JsonFormat;
using SensorHub.Utility;

namespace SensorHub.Servers
{
    /// <summary>
    /// Shared protocol work: PDU names, tags, CRC, the frames sent back to devices, and the
    /// messages sent to the third party and to the Kafka topics.
    /// </summary>
    public static class Common
    {
        public static Dictionary<string, string> concentratorWithSessionIdMap = new Dictionary<string, string>();
        public static Dictionary<string, int> concentratorWithHeartbeatMap = new Dictionary<string, int>();

        /// <summary>
        /// Operation types by their code, the first PDU byte; the reply to a request is the next
        /// code.
        /// </summary>
        private static readonly Dictionary<byte, string> OPERATION_TYPES = new Dictionary<byte, string>
        {
            { 0x01, "GetRequest" }, { 0x02, "GetResponse" },
            { 0x03, "SetRequest" }, { 0x04, "SetResponse" },
            { 0x05, "TrapRequest" }, { 0x06, "TrapResponse" },
            { 0x07, "OnlineRequest" }, { 0x08, "OnlineResponse" },
            { 0x0A, "WakeupRequest" }, { 0x0B, "WakeupResponse" }
        };

        /// <summary>
        /// Command names by device type, the second PDU byte without its high bit.
        /// </summary>
        private static readonly Dictionary<int, string> DEVICE_TYPES = new Dictionary<int, string>
        {
            { 0x05, "Concentrator" }, { 0x07, "Liquid" }, { 0x10, "Lamp" }, { 0x11, "Lamp" }, { 0x12, "Dig" }
        };

        private static readonly Dictionary<string, Func<string, int, string, Tag>> TAG_TYPES = new Dictionary<string, Func<string, int, string, Tag>>
        {
            { UploadTag.UPLOAD_TAG_OID, (oid, len, value) => new UploadTag(oid, len, value) },
            { SystemDateTag.SYSTEM_DATE_TAG_OID, (oid, len, value) => new SystemDateTag(oid, len, value) },
            { SystemTimeTag.SYSTEM_TIME_TAG_OID, (oid, len, value) => new SystemTimeTag(oid, len, value) },
            { SensorException0Tag.SENSOR_EXCEPTION0_TAG_OID, (oid, len, value) => new SensorException0Tag(oid, len, value) },
            { SensorException1Tag.SENSOR_EXCEPTION1_TAG_OID, (oid, len, value) => new SensorException1Tag(oid, len, value) },
            { CellTag.CELL_TAG_OID, (oid, len, value) => new CellTag(oid, len, value) },
            { PCITag.PCI_TAG_OID, (oid, len, value) => new PCITag(oid, len, value) },
            { RSRPTag.RSRP_TAG_OID, (oid, len, value) => new RSRPTag(oid, len, value) },
            { SNRTag.SNR_TAG_OID, (oid, len, value) => new SNRTag(oid, len, value) },
            { SensorStartupTag.SENSOR_STARTUP_TAG_OID, (oid, len, value) => new SensorStartupTag(oid, len, value) },
            { SoftwareVersionTag.SOFTWARE_VERSION_TAG_OID, (oid, len, value) => new SoftwareVersionTag(oid, len, value) },
            { SizeTag.SIZE_TAG_OID, (oid, len, value) => new SizeTag(oid, len, value) },
            { OffsetTag.OFFSET_TAG_OID, (oid, len, value) => new OffsetTag(oid, len, value) },
            { SM4KeyTag.SM4KEY_TAG_OID, (oid, len, value) => new SM4KeyTag(oid, len, value) }
        };

        public static string getOpeTypeByPdu(string pdu)
        {
            string name;
            return OPERATION_TYPES.TryGetValue(Convert.ToByte(pdu.Substring(0, 2), 16), out name) ? name : "Unknown";
        }

        public static string getDeviceTypeByPdu(string pdu)
        {
            string name;
            return DEVICE_TYPES.TryGetValue(Convert.ToInt32(pdu.Substring(2, 2), 16) & 0x7F, out name) ? name : "Unknown";
        }

        /// <summary>
        /// The reply code for a request, or 255 when the operation gets no reply. The same codes
        /// serve the 433 and the cellular links.
        /// </summary>
        public static byte getRespOperType(string opeType, bool is433)
        {
            foreach (KeyValuePair<byte, string> type in OPERATION_TYPES)
            {
                if (type.Value == opeType && opeType.EndsWith("Request"))
                {
                    return (byte)(type.Key + 1);
                }
            }
            return byte.MaxValue;
        }

        /// <summary>
        /// Tags as hex text: OID (8), value length in bytes (4), value. A malformed rest is logged
        /// and the tags read before it are kept; an unknown OID gives a plain Tag.
        /// </summary>
        public static List<Tag> getTags(string tags, RaldezaSession session)
        {
            List<Tag> tagList = new List<Tag>();
            int pos = 0;
            try
            {
                while (pos < tags.Length)
                {
                    string oid = tags.Substring(pos, 8);
                    int len = Convert.ToInt32(tags.Substring(pos + 8, 4), 16);
                    string value = tags.Substring(pos + 12, len * 2);
                    Func<string, int, string, Tag> create;
                    tagList.Add(TAG_TYPES.TryGetValue(oid, out create) ? create(oid, len, value) : new Tag(oid, len, value));
                    pos += 12 + len * 2;
                }
            }
            catch (Exception e)
            {
                session.Logger.Error("TAG解析错误：" + tags.Substring(pos) + "," + e.Message);
            }
            return tagList;
        }

        /// <summary>
        /// The frame followed by its CRC16_AD, high byte first.
        /// </summary>
        public static byte[] CRC(byte[] frame)
        {
            return frame.Concat(getCRC(frame)).ToArray();
        }

        public static byte[] getCRC(byte[] data)
        {
            ushort crc = CodeUtils.CRC16_AD(data);
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }

        /// <summary>
        /// The folder the service runs from.
        /// </summary>
        public static string GetWindowsServiceInstallPath(string serviceName)
        {
            return AppContext.BaseDirectory.TrimEnd('/', '\\');
        }

        /// <summary>
        /// Reply over the session's own link: header with the route flag and the PDU, the system
        /// time, and an empty received-serial mask.
        /// </summary>
        public static void sender433Config(RaldezaSession session, string devCode, byte[] btPdu, byte routeflag)
        {
            byte[] btconfig = new RaldezaSender(session).build433RspConfigFrame(devCode);
            btconfig[10] = routeflag;
            btPdu.CopyTo(btconfig, 13);
            send(session, btconfig);
        }

        /// <summary>
        /// Tells a device that a newer file waits: its size and its CRC.
        /// </summary>
        public static void sender433UpdateConfig(RaldezaSession session, string devCode, byte[] btPdu, byte routeflag, uint size, byte[] crc)
        {
            send(session, buildReplyFrame(devCode, btPdu, routeflag, buildTag(SizeTag.SIZE_TAG_OID, bigEndian(size)), buildTag(SizeTag.FILE_CRC_TAG_OID, crc)));
        }

        /// <summary>
        /// Sends a device the piece of the update file it asked for.
        /// </summary>
        public static void sender433UpdateDataConfig(RaldezaSession session, string devCode, byte[] btPdu, byte routeflag, byte[] packData)
        {
            send(session, buildReplyFrame(devCode, btPdu, routeflag, buildTag(OffsetTag.FILE_DATA_TAG_OID, packData)));
        }

        /// <summary>
        /// Reply to a cellular device over the link it came in on, route flag 0x03: the same
        /// connection for RaldezaServer's frames ("433"), else the telecom platform, whose device
        /// id such a frame carries in place of the frequency category.
        /// </summary>
        public static void senderGPRSConfig(RaldezaSession session, string devCode, byte[] btPdu, string freqCategory)
        {
            if (freqCategory == "433")
            {
                sender433Config(session, devCode, btPdu, 0x03);
            }
            else
            {
                senderNBConfig(session, devCode, btPdu, freqCategory);
            }
        }

        /// <summary>
        /// Reply to an NB-IoT device through the telecom platform.
        /// </summary>
        public static void senderNBConfig(RaldezaSession session, string devCode, byte[] btPdu, string deviceId)
        {
            sendNB(session, deviceId, buildReplyFrame(devCode, btPdu, 0x03));
        }

        /// <summary>
        /// The NB-IoT form of the concentrator's upgrade: the newest file in the install folder +
        /// \Update\ + the topic name is offered to a device with an older version, and a
        /// GetRequest gets the piece of it that it names. Anything else gets the plain reply.
        /// </summary>
        public static void remoteUpgrade(RaldezaSession session, string operType, string topicName, string devCode, byte[] btPdu, string version, uint size, uint offset, string deviceId)
        {
            string updateInstallPath = GetWindowsServiceInstallPath(ConfigurationManager.AppSettings["ServiceName"]) + "\\Update\\" + topicName;
            string filename = Directory.GetFiles(updateInstallPath).Max();
            if (!string.IsNullOrEmpty(version))
            {
                string updateVersion = filename == null ? "" : filename.Substring(filename.LastIndexOf('_') + 2);
                if (version.CompareTo(updateVersion) < 0)
                {
                    byte[] content = File.ReadAllBytes(filename);
                    sendNB(session, deviceId, buildReplyFrame(devCode, btPdu, 0x03, buildTag(SizeTag.SIZE_TAG_OID, bigEndian((uint)content.Length)), buildTag(SizeTag.FILE_CRC_TAG_OID, getCRC(content))));
                    return;
                }
            }
            else if (operType == "GetRequest" && size > 0)
            {
                byte[] piece = File.ReadAllBytes(filename).Skip((int)offset).Take((int)size).ToArray();
                sendNB(session, deviceId, buildReplyFrame(devCode, btPdu, 0x03, buildTag(OffsetTag.FILE_DATA_TAG_OID, piece)));
                return;
            }
            senderNBConfig(session, devCode, btPdu, deviceId);
        }

        private static void send(RaldezaSession session, byte[] frame)
        {
            session.Logger.Info("下发回复信息：" + BitConverter.ToString(frame).Replace("-", ""));
            session.Send(CRC(frame), 0, frame.Length + 2);
        }

        /// <summary>
        /// As LineReceiveFilter sends a config: the body after the 16-byte header is TEA-encrypted
        /// in 8-byte blocks, the CRC is added and the frame goes base64 as the Value of a command
        /// to the device.
        /// </summary>
        private static void sendNB(RaldezaSession session, string deviceId, byte[] frame)
        {
            session.Logger.Info("下发回复信息：" + BitConverter.ToString(frame).Replace("-", ""));
            byte[] sendPdu = new byte[(frame.Length - 16 + 7) / 8 * 8];
            Array.Copy(frame, 16, sendPdu, 0, frame.Length - 16);
            TEA.encrypt(ref sendPdu, sendPdu.Length);
            CommandPara commandPara = new CommandPara();
            commandPara.paraName = "Value";
            commandPara.paraValue = Convert.ToBase64String(CRC(frame.Take(16).Concat(sendPdu).ToArray()));

            NASDK sdk = new NASDK();
            TokenResult tokenResult = sdk.getToken();
            if (tokenResult == null)
            {
                session.Logger.Error("获取Token失败！");
                return;
            }
            int statusCode = sdk.sendCommand(tokenResult.accessToken, deviceId, null, "Config", "Config", commandPara, null);
            session.Logger.Info("电信平台下发回复信息，返回的Http状态码：" + statusCode);
        }

        /// <summary>
        /// The 28-byte header and system-time frame with the route flag, the PDU and the given
        /// tags, its length field set to match.
        /// </summary>
        private static byte[] buildReplyFrame(string devCode, byte[] btPdu, byte routeflag, params byte[][] tags)
        {
            byte[] frame = new RaldezaSender(null).buildConfigFrame(devCode).Concat(tags.SelectMany(tag => tag)).ToArray();
            frame[2] = (byte)((frame.Length - 4) >> 8);
            frame[3] = (byte)(frame.Length - 4);
            frame[10] = routeflag;
            btPdu.CopyTo(frame, 13);
            return frame;
        }

        private static byte[] buildTag(string oid, byte[] value)
        {
            byte[] tag = new byte[6 + value.Length];
            CodeUtils.String2ByteArray(oid).CopyTo(tag, 0);
            tag[4] = (byte)(value.Length >> 8);
            tag[5] = (byte)value.Length;
            value.CopyTo(tag, 6);
            return tag;
        }

        private static byte[] bigEndian(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Sends JSON to the third party, the Kafka topic of the kafkaTopic setting; false when
        /// producing fails.
        /// </summary>
        public static bool SendMessage(string message)
        {
            try
            {
                KafkaUtils.produce(KafkaUtils.TOPIC, message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void sendMessage(RaldezaSession session, string devName, string devCode, int cell, List<string> alarms, List<DatasJson> datas)
        {
            sendMessage(session, devName, devCode, cell, null, null, null, alarms, datas, null);
        }

        /// <summary>
        /// Sends the third party an Event of the alarms, a Data message of the readings and a
        /// Startup message of IMEI and ICCID; an empty or null list sends none of its kind.
        /// </summary>
        public static void sendMessage(RaldezaSession session, string devName, string devCode, int cell, int? pci, int? rsrp, int? snr, List<string> alarms, List<DatasJson> datas, List<string> startup)
        {
            foreach (string message in buildMessages(devName, devCode, cell, pci, rsrp, snr, alarms, datas, startup, null))
            {
                sendToThirdParty(session, message);
            }
        }

        /// <summary>
        /// The same messages as sendMessage, to the given topic, the loop states in the Data body.
        /// </summary>
        public static void kafkaProduce(RaldezaSession session, string topicName, string devCode, int cell, int? pci, int? rsrp, int? snr, List<string> alarms, List<DatasJson> datas, List<string> startup, List<State> loopStates)
        {
            foreach (string message in buildMessages(topicName, devCode, cell, pci, rsrp, snr, alarms, datas, startup, loopStates))
            {
                produce(session, topicName, message);
            }
        }

        public static void sendSetResponse(RaldezaSession session, string devCode, string devName)
        {
            sendToThirdParty(session, buildSetResponse(session, devName, devCode));
        }

        public static void kafkaSetResponseProduce(RaldezaSession session, string devCode, string topicName)
        {
            produce(session, topicName, buildSetResponse(session, topicName, devCode));
        }

        public static void kafkaProduceVersionData(RaldezaSession session, string topicName, string devCode, string version)
        {
            long ts;
            string logTime = now(out ts);
            List<object> datas = new List<object> { new Dictionary<string, string> { { "version", version } } };
            produce(session, topicName, JsonConvert.SerializeObject(new JsonInfo("Data", topicName, devCode, new Body(topicName + "Version", -1, datas, logTime), ts)));
        }

        private static List<string> buildMessages(string devName, string devCode, int cell, int? pci, int? rsrp, int? snr, List<string> alarms, List<DatasJson> datas, List<string> startup, List<State> loopStates)
        {
            long ts;
            string logTime = now(out ts);
            List<string> messages = new List<string>();
            if (alarms != null && alarms.Count > 0)
            {
                messages.Add(JsonConvert.SerializeObject(new Json("Event", devName, devCode, new EventJson(devName + "Event", alarms, logTime), ts)));
            }
            if (datas != null && datas.Count > 0)
            {
                messages.Add(JsonConvert.SerializeObject(new Json("Data", devName, devCode, new DataJson(devName + "Data", cell, pci, rsrp, snr, datas, logTime, loopStates), ts)));
            }
            if (startup != null && startup.Count > 1)
            {
                messages.Add(JsonConvert.SerializeObject(new Json("Startup", devName, devCode, new StartupJson(devName + "Startup", startup[0], startup[1]), ts)));
            }
            return messages;
        }

        private static string buildSetResponse(RaldezaSession session, string devName, string devCode)
        {
            long ts;
            ConfigDevRespJson body = new ConfigDevRespJson();
            body.bType = devName + "SetResponse";
            body.concentratorCode = session.HubAddr;
            body.logTime = now(out ts);
            return JsonConvert.SerializeObject(new Json("SetResponse", devName, devCode, body, ts));
        }

        private static void sendToThirdParty(RaldezaSession session, string message)
        {
            if (SendMessage(message))
            {
                session.Logger.Info("往第三方发送数据：" + message);
            }
            else
            {
                session.Logger.Info("未连接上第三方服务器");
            }
        }

        private static void produce(RaldezaSession session, string topic, string message)
        {
            try
            {
                KafkaUtils.produce(topic, message);
                session.Logger.Info("往" + topic + "发送数据：" + message);
            }
            catch (Exception e)
            {
                session.Logger.Error("往" + topic + "发送数据出错：" + e.Message);
            }
        }

        /// <summary>
        /// Local time as yyyyMMddHHmmss, and in ts the milliseconds since 1970 as the servers
        /// count them.
        /// </summary>
        private static string now(out long ts)
        {
            DateTime time = DateTime.Now;
            ts = (long)(time - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalMilliseconds;
            return time.ToString("yyyyMMddHHmmss");
        }
    }
}
