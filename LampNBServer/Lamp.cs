/*
 * Handles one parsed lamp-monitor request. Set responses are published straight away. Otherwise
 * the tag payload is decoded into per-measurement float lists, signal values, startup identifiers,
 * fault states and upgrade fields. The lists are then matched by sample index into LampData
 * records, whose null fields are left out of the JSON. If any upgrade field arrived, the session
 * goes into the remote upgrade exchange; otherwise it gets the configuration reply and the records
 * are published to the topic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;
using SensorHub.Servers;

namespace SensorHub.LampNBServer
{
    public class Lamp : CommandBase<RaldezaSession, StringRequestInfo>
    {
        /// <summary>
        /// Needs at least ten parameters; indexes 0, 1 and 7 are not read here. These reads and the
        /// set-response path sit outside the try block, so their exceptions are not caught by this
        /// method.
        /// </summary>
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {
            var datalen = requestInfo.Parameters[2];
            var item = requestInfo.Parameters[3];
            var routeFlag = requestInfo.Parameters[4];
            var DevFlag = requestInfo.Parameters[5];
            var PduBuf = requestInfo.Parameters[6];
            var tagData = requestInfo.Parameters[8];
            var deviceId = requestInfo.Parameters[9];
          
            // Default topic; it switches to "LamphouseNB" later for items starting with "72".
            string topicName = "LampNB";
            // A device id containing "-" gets an HTTP 200 reply and the connection is closed,
            // but processing does not return and carries on with the same request.
            if (deviceId.Contains("-"))
            {
                session.Send("HTTP/1.1 200 OK" + "\r\n" + "\r\n" + "\r\n"); //返回http  ok请求 非阻塞主动关闭
                session.Close(); //主动关闭连接 
            }
            
            string deviceType = "路灯监测仪";
            // The operation type decides whether the request is a set response, and later feeds
            // the first reply byte.
            string operType = Common.getOpeTypeByPdu(PduBuf);

            session.Logger.Info("AD接收数据:" + requestInfo.Body);
            session.Logger.Info("设备类型:" + deviceType);
            session.Logger.Info("操作类型:" + operType);
            session.Logger.Info("会话:" + session.HubAddr + "," + session.SessionID);

            // A set response is published by item and the method returns, with no tag decoding and
            // no reply sent from here.
            if (operType == "SetResponse")
            {
                Common.kafkaSetResponseProduce(session, item, topicName);
                return;
            }

            List<Servers.Commands.RALDEZACommands.Tag> tags = Common.getTags(tagData, session);//解析Tag数据
            // These stay null when their tags are absent and are passed as null to kafkaProduce.
            int? PCI = null;
            int? RSRP = null;
            int? SNR = null;

            // Upgrade fields; a non-empty VERSION or a non-zero SIZE or OFFSET selects the upgrade
            // path below.
            string VERSION = "";
            uint OFFSET = 0;
            uint SIZE = 0;


            // Each startup tag appends IMEI and then ICCID, so two startup tags give four entries
            // in that order.
            List<string> addr = new List<string>();
            List<int> states = new List<int>();

            // One list per measurement. Each upload tag appends all its decoded values, so two
            // tags of the same type join end to end.
            List<float> powerVals = new List<float>();
            List<float> powerActives = new List<float>();
            List<float> powerReactives = new List<float>();
            List<float> tensionVals = new List<float>();

            List<float> activeEnergys = new List<float>();
            List<float> reactiveEnergys = new List<float>();

            List<Servers.JsonFormat.DatasJson> dataJsons = new List<Servers.JsonFormat.DatasJson>();

            // Stays null unless a fault tag arrives after voltage data has been collected.
            List<Servers.JsonFormat.State> sStates = null;

            try
            {
                foreach (var tag in tags)
                {
                    if (tag is Servers.Commands.RALDEZACommands.UploadTag)
                    {
                        var uploadTag = tag as Servers.Commands.RALDEZACommands.UploadTag;
                        // The business type chooses the handler; its DataList holds boxed floats,
                        // which are cast back as they are copied.
                        switch (uploadTag.BizType)
                        {
                            case 14:
                                ElectricityTagHandler electricity = new ElectricityTagHandler();
                                electricity.resolve(tag, session);
                                for (int i = 0; i < electricity.DataList.Count; i++)
                                {
                                    powerVals.Add((float)electricity.DataList[i]);
                                }
                                break;
                            case 15://路灯基波电压
                                LampNB.VoltageTagHandler voltage = new LampNB.VoltageTagHandler();
                                voltage.resolve(tag, session);
                                for (int i = 0; i < voltage.DataList.Count; i++)
                                {
                                    tensionVals.Add((float)voltage.DataList[i]);
                                }
                                break;
                            case 22:
                                ActivePowerTagHandler activePower = new ActivePowerTagHandler();
                                activePower.resolve(tag, session);
                                for (int i = 0; i < activePower.DataList.Count; i++)
                                {
                                    powerActives.Add((float)activePower.DataList[i]);
                                }
                                break;
                            case 23:
                                ReactivePowerTagHandler reactivePower = new ReactivePowerTagHandler();
                                reactivePower.resolve(tag, session);
                                for (int i = 0; i < reactivePower.DataList.Count; i++)
                                {
                                    powerReactives.Add((float)reactivePower.DataList[i]);
                                }
                                break;
                            case 27:
                                ActiveEnergyTagHandler activeEnergyTagHandler = new ActiveEnergyTagHandler();
                                activeEnergyTagHandler.resolve(tag, session);
                                for (int i = 0; i < activeEnergyTagHandler.DataList.Count; i++)
                                {
                                    activeEnergys.Add((float)activeEnergyTagHandler.DataList[i]);
                                }
                                break;
                            case 28:
                                ReactiveEnergyTagHandler reactiveEnergyTagHandler = new ReactiveEnergyTagHandler();
                                reactiveEnergyTagHandler.resolve(tag, session);
                                for (int i = 0; i < reactiveEnergyTagHandler.DataList.Count; i++)
                                {
                                    reactiveEnergys.Add((float)reactiveEnergyTagHandler.DataList[i]);
                                }
                                break;
                            // Types 24 to 26 and unknown types are only logged, and their values
                            // are not recorded.
                            case 24:
                            case 25:
                            case 26:
                            default:
                                session.Logger.Info("未知业务类型！");
                                break;
                        }
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SystemDateTag)
                    {
                        var systemDateTag = tag as Servers.Commands.RALDEZACommands.SystemDateTag;
                        string reportTime = systemDateTag.CollectDate;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SensorException0Tag)//容错信息
                    {
                        var tagExce0 = tag as Servers.Commands.RALDEZACommands.SensorException0Tag;

                        // Tag order matters here. If a voltage tag came earlier, the states go to
                        // sStates for the JSON state list and states stays empty, so the records
                        // below get state 0. Otherwise they go into states and are matched to
                        // records by index.
                        if (tensionVals.Count > 0)//通道一 调光
                        {
                            sStates = new List<Servers.JsonFormat.State>();
                            foreach (var val in tagExce0.states)
                            {
                                Servers.JsonFormat.State jsonState = new Servers.JsonFormat.State();
                                jsonState.state = val;
                                sStates.Add(jsonState);
                            }
                        }
                        else
                        {
                            states = tagExce0.states;
                        }
                        session.Logger.Info("通道一发送容错信息：oid：" + tag.Oid);
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.PCITag)
                    {
                        var pciTag = (Servers.Commands.RALDEZACommands.PCITag)tag;
                        PCI = pciTag.PCI;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.RSRPTag)
                    {
                        var rsrpTag = (Servers.Commands.RALDEZACommands.RSRPTag)tag;
                        RSRP = (int)rsrpTag.RSRP;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SNRTag)
                    {
                        var snrTag = (Servers.Commands.RALDEZACommands.SNRTag)tag;
                        SNR = (int)snrTag.SNR;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SensorStartupTag)
                    {
                        var sensorStartupTag = tag as Servers.Commands.RALDEZACommands.SensorStartupTag;
                        string IMEI = sensorStartupTag.IMEI;
                        string ICCID = sensorStartupTag.ICCID;
                        // IMEI is stored before ICCID, and the pair is published in addr.
                        addr.Add(IMEI);
                        addr.Add(ICCID);
                        session.Logger.Info("设备开机上报，设备编号DEVCODE：" + item + " IMEI:" + IMEI + " ICCID:" + ICCID);
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SoftwareVersionTag)
                    {
                        var versionTag = (Servers.Commands.RALDEZACommands.SoftwareVersionTag)tag;
                        VERSION = versionTag.Version;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.OffsetTag)
                    {
                        var offsetTag = (Servers.Commands.RALDEZACommands.OffsetTag)tag;
                        OFFSET = offsetTag.Offset;
                    }
                    else if (tag != null && tag is Servers.Commands.RALDEZACommands.SizeTag)
                    {
                        var sizeTag = (Servers.Commands.RALDEZACommands.SizeTag)tag;
                        SIZE = sizeTag.Size;
                    }
                }

                // All six measurement lists are indexed by the voltage count; a list with fewer
                // samples than voltage leaves that measurement out of the later records.
                if (tensionVals.Count > 0)
                {
                    // Returns null past the end of a list. For example, with 3 voltage samples and
                    // 2 active-power samples, the third record has activePower null, which is left
                    // out of its JSON.
                    Func<List<float>, int, float?> sample = (list, i) => i < list.Count ? list[i] : (float?)null;
                    for (int iHour = 0; iHour < tensionVals.Count; iHour++)
                    {
                        // With no states every record gets state 0. Otherwise states needs at
                        // least as many entries as there are voltage samples, or the index throws,
                        // the catch logs it and nothing is sent.
                        if (states.Count == 0)//关
                        {
                            LampData alldatas = new LampData(0, sample(powerVals, iHour), tensionVals[iHour], sample(powerActives, iHour), sample(powerReactives, iHour), sample(activeEnergys, iHour), sample(reactiveEnergys, iHour));
                            dataJsons.Add(alldatas);
                        }
                        else
                        {
                            LampData alldatas = new LampData(states[iHour], sample(powerVals, iHour), tensionVals[iHour], sample(powerActives, iHour), sample(powerReactives, iHour), sample(activeEnergys, iHour), sample(reactiveEnergys, iHour));
                            dataJsons.Add(alldatas);
                        }
                    }

                    // Exactly four current samples add one more record holding only state and
                    // current. It takes states[3] when there are exactly four states, otherwise 0.
                    // For example, 3 voltage and 4 current samples give three full records plus
                    // this one; with 4 voltage samples the fourth current value appears twice.
                    if (powerVals.Count == 4)
                    {
                        if (states.Count == 4)//强制开 
                        {
                            LampData datastate03 = new LampData(states[3], powerVals[3]);//可能强制开
                            dataJsons.Add(datastate03);
                        }
                        else    //关
                        {
                            LampData datastate03 = new LampData(0, powerVals[3]);
                            dataJsons.Add(datastate03);
                        }
                    }
                }
                else if (states.Count > 0)
                {
                    LampData datastate = new LampData(states[0]);
                    dataJsons.Add(datastate);
                }

                // The reply is two bytes: the response operation type, then 0x91 for items whose
                // code starts with "72", whose messages go under "LamphouseNB", and 0x90 for all
                // others.
                byte[] respPdu = new byte[2];
                // The true flag selects the response form of the operation type for the first
                // byte.
                respPdu[0] = Common.getRespOperType(operType, true);
                // Needs the item to have at least two characters, or Substring throws into the
                // catch.
                if (item.Substring(0, 2) == "72")
                {
                    respPdu[1] = 0x91;
                    topicName = "LamphouseNB";
                }
                else
                {
                    respPdu[1] = 0x90;
                }
                // On the upgrade path only the version is published and the upgrade continues. The
                // records, signal values and addresses from this request are not published.
                if (VERSION != "" || SIZE != 0 || OFFSET != 0)
                {
                    Common.kafkaProduceVersionData(session, topicName, item, VERSION);
                    Common.remoteUpgrade(session, operType, topicName, item, respPdu, VERSION, SIZE, OFFSET, deviceId);
                }       
                else
                {
                    // The configuration reply is sent before the data is published; -1 and the
                    // null argument are passed unchanged.
                    Common.senderNBConfig(session, item, respPdu, deviceId);
                    Common.kafkaProduce(session, topicName, item, -1, PCI, RSRP, SNR, null, dataJsons, addr, sStates);
                    
                }
            }
            catch (Exception ex)
            {
                // Any failure during tag handling, record building or sending is logged, and the
                // request ends without a reply.
                session.Logger.Error(ex.ToString());
            }
           
        }
    }

    /// <summary>
    /// JSON record for one sample. Every nullable field declares null as its default, and defaults
    /// are ignored when serializing, so fields left null are left out of the output.
    /// </summary>
    public class LampData : Servers.JsonFormat.DatasJson
    {
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public int? state
        {
            get;
            set;
        }
        [JsonProperty("electricity", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? electricity
        {
            get;
            set;
        }
        [JsonProperty("voltage", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? voltage
        {
            get;
            set;
        }
        [JsonProperty("activePower", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? activePower
        {
            get;
            set;
        }
        [JsonProperty("reactivePower", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? reactivePower
        {
            get;
            set;
        }
        [JsonProperty("activeEnergy", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? activeEnergy
        {
            get;
            set;
        }
        [JsonProperty("reactiveEnergy", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue((string)null)]
        public float? reactiveEnergy
        {
            get;
            set;
        }

        public LampData(int? state, float? electricity, float? voltage, float? activePower, float? reactivePower, float? activeEnergy, float? reactiveEnergy)
        {
            this.state = state;
            this.electricity = electricity;
            this.voltage = voltage;
            this.activePower = activePower;
            this.reactivePower = reactivePower;
            this.activeEnergy = activeEnergy;
            this.reactiveEnergy = reactiveEnergy;
            // uptime is the server's local clock at construction, as 14 digits, not the device's
            // collect time.
            this.uptime = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        /// <summary>
        /// Used for the extra current-only record; the other measurements stay null and are left
        /// out of the JSON.
        /// </summary>
        public LampData(int? state, float? electricity)
        {
            this.state = state;
            this.electricity = electricity;
            this.uptime = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        /// <summary>
        /// State-only record, used when no voltage samples arrived.
        /// </summary>
        public LampData(int? state)
        {
            this.state = state;
            this.uptime = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
    }
}
