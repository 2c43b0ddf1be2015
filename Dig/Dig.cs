/*
 * Handles uplink frames from excavation monitoring devices: it binds each device code to its
 * current session, turns the frame's tags into alarms and buffered sample data, and replies with a
 * frame carrying the system time. Data packets numbered 1 to 10 are stitched into one 37,500-value
 * buffer per device, and the packet coded 0A marks that device finished. When every device of a
 * five-device group keyed by system time has finished, calculate writes each buffer to a text
 * file, runs the MATLAB-built excavation algorithm and stores its three outputs. After five stored
 * results for the same group, a majority vote picks the reported mark, distance and angle. With
 * fewer results, the group key is published again over Redis. The static maps and DigServer's maps
 * are shared by all sessions and are used under DigServer.SyncObj in ExecuteCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SensorHub.Servers;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketBase.Command;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers.Commands;
using mExcaMonitor;
using SensorHub.Servers.JsonFormat;
using SensorHub.Utility;
using Newtonsoft.Json;
using MathWorks.MATLAB.NET.Arrays;

namespace SensorHub.Dig
{
    /// <summary>
    /// The request must carry at least nine positional parameters; indexing a shorter Parameters
    /// array throws before anything is logged.
    /// </summary>
    public class Dig : CommandBase<RaldezaSession, StringRequestInfo>
    {
        /// <summary>
        /// Per-instance helper used to publish the DigAlarm and DigGroup channel messages.
        /// </summary>
        private RedisHelper redis = new RedisHelper(0);
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {

            #region 基本参数
            String oid = requestInfo.Parameters[0];
            String cmd = requestInfo.Parameters[1];
            String proto = requestInfo.Parameters[2];
            String devcode = requestInfo.Parameters[3];
            String oc = requestInfo.Parameters[4];
            String groupcode = requestInfo.Parameters[5];
            String pdu = requestInfo.Parameters[6];
            String code = requestInfo.Parameters[7];
            String udp_tag = requestInfo.Parameters[8];
            String deviceType = "开挖监测仪";
            // The operation type derived from the PDU decides three things: the early SetResponse
            // exit, the reply's operation byte, and the OnlineRequest configuration push.
            String commandType = Common.getOpeTypeByPdu(pdu);

            #endregion
            session.Logger.Info("设备类型:" + deviceType);
            session.Logger.Info("操作类型:" + commandType);
            session.Logger.Info("序号:" + code);
            session.Logger.Info("会话:" + session.HubAddr + "," + session.SessionID);

            // Acknowledgements of earlier set commands are answered and stop here, before session
            // binding and tag parsing.
            if (commandType == "SetResponse")
            {
                Common.sendSetResponse(session, devcode, "Dig");
                return;
            }
            // A null HubAddr means this connection has not yet been bound to a device; binding
            // sets it to devcode, so later frames on the same connection skip this block.
            if (session.HubAddr == null)
            {
                lock (DigServer.SyncObj)
                {
                    // Reconnect case: the device's previous session is closed and the map is
                    // pointed at the new session. No DigOnline event is sent on this path.
                    if (DigServer.digWithSessionIdMap.ContainsKey(devcode))
                    {
                        String tmpSessionId = DigServer.digWithSessionIdMap[devcode];
                        RaldezaSession tempManagerSession = session.AppServer.GetSessionByID(tmpSessionId);
                        if (tempManagerSession != null)
                        {
                            if (tempManagerSession.Connected)
                            {
                                // HubAddr is cleared before the old session is closed.
                                tempManagerSession.HubAddr = null;
                                tempManagerSession.Close();
                            }
                        }
                        DigServer.digWithSessionIdMap[devcode] = session.SessionID;
                    }
                    else
                    {
                        // First binding of this device code: it is registered and a DigOnline
                        // event is sent to the third-party server.
                        DigServer.digWithSessionIdMap.Add(devcode, session.SessionID);
                        DateTime dtNow = DateTime.Now;
                        DateTime dtFrom = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                        // This is the difference between local now and the epoch in local time,
                        // giving a Unix-style millisecond timestamp.
                        long timestamp = (long)(dtNow - dtFrom).TotalMilliseconds;
                        // Gives a 14-digit string of year, month, day, hour, minute and second.
                        String nowTime = dtNow.ToString("yyyy") + dtNow.ToString("MM") + dtNow.ToString("dd") + dtNow.ToString("HH") + dtNow.ToString("mm") + dtNow.ToString("ss");
                        DataJson dataJson = new DataJson("DigOnline", -1, null, nowTime);
                        Json json = new Json("Event", "Dig", devcode, dataJson, timestamp);
                        String jsonmsg = JsonConvert.SerializeObject(json);
                        if (Common.SendMessage(jsonmsg))
                        {
                            session.Logger.Info("往第三方发送数据：" + jsonmsg);
                        }
                        else
                        {
                            session.Logger.Info("未连接上第三方服务器");
                        }
                    }
                }
                session.HubAddr = devcode;
            }
            List<Tag> tags = Common.getTags(udp_tag, session);
            string sysTimeCode = "";
            List<String> alarmList = new List<string>();
            List<DatasJson> datasJsonList = new List<DatasJson>();
            string systemTime = "";

            foreach (Tag tag in tags)
            {
                if (tag is UploadTag)
                {
                    var uploadtag = tag as UploadTag;
                    switch (uploadtag.BizType)
                    {
                        // Business type 20 carries one slice of the device's sample buffer. The
                        // sequence code is hexadecimal and 1-based, so code "03" gives
                        // PacketNumber 2, which is written at offset 7500.
                        case 20:
                            var tagHandler = new SpeedTagHandler();
                            tagHandler.resolve(tag, session);
                            int PacketNumber = Convert.ToInt32(code, 16) - 1;
                            if (tagHandler.Data!=null)
                            {
                                lock (DigServer.SyncObj)
                                {
                                    if (!digDataValueMap.ContainsKey(devcode))
                                    {
                                        // 750*50 = 37,500 floats, enough for ten slices of 3750;
                                        // the buffer is allocated on the first slice that arrives.
                                        digDataValueMap.Add(devcode, new float[750*50]);
                                    }
                                    float[] packetValues = tagHandler.Data as float[];
                                    float[] devValues = digDataValueMap[devcode];
                                    // Only packet numbers 0 to 9 are written, and only if the
                                    // slice fits in the room left after its offset. PacketNumber 9
                                    // starts at 33,750 and leaves 3750 slots. Slices that fail
                                    // this check are dropped without logging.
                                    if (PacketNumber >= 0 && PacketNumber < 10 && packetValues != null
                                        && packetValues.Length <= devValues.Length - 3750 * PacketNumber)
                                    {
                                        packetValues.CopyTo(devValues, 3750 * PacketNumber);
                                    }
                                }
                                
                            }
                            break;
                        case 6:
                            session.Logger.Info("开挖监测仪心跳");
                            break;
                        default:
                            session.Logger.Info("未知业务类型！");
                            break;
                    }
                    // Upload tags are fully handled by the switch, so the type checks below are
                    // skipped.
                    continue;
                }
                if (tag != null && tag is SystemDateTag)
                {
                    var SysDateTag = tag as SystemDateTag;
                    sysTimeCode = SysDateTag.CollectDate;
                }
                else if (tag != null && tag is SystemTimeTag)
                {
                    var SysTimeTag = (SystemTimeTag)tag;
                    // The system time reported in this frame later selects the wake-up group in
                    // digGroupDevcodeMap.
                    systemTime = SysTimeTag.SysTime;
                }
                else if (tag != null && tag is SensorException0Tag)
                {
                    var sensorExceptionTag = tag as SensorException0Tag;
                    int state = sensorExceptionTag.state;
                    // State 0 means channel one reports no exception, so nothing is recorded.
                    if (state == 0)
                    {
                        continue;
                    }
                    else
                    {
                        // The device code is published on DigAlarm and the state is named through
                        // getDigAlarm: 1 gives DigAlarm, 2 gives DigLowBatteryAlarm, and 5 gives
                        // DigUnknown.
                        redis.Publish("DigAlarm", devcode);
                        alarmList.Add(getDigAlarm(state));
                        session.Logger.Info("通道一发送容错信息：oid：" + tag.Oid + ";value:" + state);
                    }
                }
                else if (tag != null && tag is SensorException1Tag)
                {
                    var sensorExceptionTag = tag as SensorException1Tag;
                    int state = sensorExceptionTag.state;
                    if (state == 0)
                    {
                        continue;
                    }
                    // Any non-zero channel-two state is recorded as DigLowBatteryAlarm, because
                    // the constant 2 is passed instead of the state.
                    alarmList.Add(getDigAlarm(2));
                    session.Logger.Info("通道二发送容错信息：oid：" + tag.Oid + ";value:" + state);
                }
                else
                {
                    continue;
                }
            }
            // Alarms, possibly none, go out with an empty data list. Computed results are sent
            // separately from calculate.
            Common.sendMessage(session, "Dig", devcode, -1, alarmList, datasJsonList);

            var raldezaSender = new RaldezaSender(null);
            byte[] resp4G = raldezaSender.build433RspConfigFrame(devcode);
            // byte.MaxValue means this command type gets no reply. Returning there also skips the
            // completion check and the configuration push below.
            byte operType = Common.getRespOperType(commandType, true);
            //没有则忽略
            if (operType == byte.MaxValue)
            { return; }

            resp4G[13] = operType;
            resp4G[10] = 0x03;
            resp4G[14] = 0x92;
            resp4G[15] = 0x01;
            var systemTimeConfig = new SystemTimeConfig(null);
            byte[] configByte = systemTimeConfig.getConfig();
            // The system-time configuration bytes overwrite the frame from offset 16, so the built
            // frame must be at least that long plus the config length.
            configByte.CopyTo(resp4G, 16);
            session.Logger.Info("下发回复信息：" + BitConverter.ToString(resp4G).Replace("-", ""));
            // Length + 2 bytes are sent from the frame returned by Common.CRC, which is two more
            // than the frame built here.
            session.Send(Common.CRC(resp4G), 0, resp4G.Length + 2);
            // "0A" is the tenth and last slice (PacketNumber 9). The comparison is an exact string
            // match, so "0a" does not trigger completion.
            if (code == "0A")
            {
                lock (DigServer.SyncObj)
                {
                    if (DigServer.digDataFinishMap.ContainsKey(devcode))
                    {
                        // Devices must already be in digDataFinishMap as members of the current
                        // wake-up group; otherwise their completion is ignored.
                        DigServer.digDataFinishMap[devcode] = true;
                    }
                    else
                    {
                        session.Logger.Info("设备[" + devcode + "]未在当前唤醒组中！");
                        return;
                    }
                
                    // If any member of the group has not finished, processing waits. Only the
                    // frame that completes the last member calls calculate, and it does so while
                    // still holding the lock.
                    if (DigServer.digGroupDevcodeMap.ContainsKey(systemTime))
                    {
                        foreach (string groupDevcode in DigServer.digGroupDevcodeMap[systemTime])
                        {
                            if (!(DigServer.digDataFinishMap.ContainsKey(groupDevcode) && DigServer.digDataFinishMap[groupDevcode]))
                            {
                                return;
                            }
                        }
                        calculate(session, systemTime);
                    }
                }
            }
            else if ((commandType == "OnlineRequest"))
            {
                RedisHelper redis = new RedisHelper(0);
                // A configuration string stored in Redis under the device code is pushed only if
                // one exists.
                String configStr = redis.StringGet(devcode);
                if (String.IsNullOrEmpty(configStr))
                {
                    return;
                }
                else
                {
                    // Blocks this handler thread for five seconds before sending the
                    // configuration.
                    System.Threading.Thread.Sleep(5000);
                    byte[] frame = SensorHub.LampNBServer.ConfigBuild.buildConfigFrame(devcode, configStr);
                    frame[10] = 3; frame[13] = 3; frame[14] = 0x92;
                    var scConfig = new SystemTimeConfig(null);
                    // getConfig receives the first 16 bytes as the header, and the rest of the
                    // original frame is appended after its result, so the system time sits between
                    // header and payload.
                    frame = scConfig.getConfig(frame.Take(16).ToArray()).Concat(frame.Skip(16)).ToArray();//系统时间插在头之后
                    // The big-endian length in bytes 2–3 is recomputed as the total minus 4; a
                    // 40-byte frame gives 0x00, 0x24.
                    frame[2] = (byte)((frame.Length - 4) >> 8); frame[3] = (byte)(frame.Length - 4);
                    session.Logger.Info("主动下发配置信息：" + BitConverter.ToString(frame).Replace("-", ""));
                    session.Send(Common.CRC(frame), 0, frame.Length + 2);
                }
            }
        }
        /// <summary>
        /// Both maps are static, so they are shared by every command instance. digDataValueMap
        /// holds each device's 37,500-value buffer, and calResult holds the algorithm outputs per
        /// comma-joined group key across rounds.
        /// </summary>
        private static Dictionary<String, float[]> digDataValueMap = new Dictionary<String, float[]>();
        private static Dictionary<String, List<object[]>> calResult = new Dictionary<String, List<object[]>>();
        /// <summary>
        /// Called under DigServer.SyncObj once every device of the group for this timestamp has
        /// finished. On success it clears the group's buffers, finish flags and group entry.
        /// </summary>
        private void calculate(RaldezaSession session, string timestamp)
        {
            string[] groupCode = DigServer.digGroupDevcodeMap[timestamp];
            // The algorithm takes exactly five inputs. Any other group size returns without
            // clearing state.
            if (groupCode.Length != 5)
            {
                session.Logger.Info("错误，不是5个设备编号,不满足计算条件");
                return;
            }
            // If any member lacks a buffer, the whole group's flags, buffers and group entry are
            // discarded so the next round starts fresh.
            if (groupCode.Any(deviceId => !digDataValueMap.ContainsKey(deviceId)))
            {
                session.Logger.Info("错误，有设备没有上传倾角数据,不满足计算条件");
                foreach (string deviceId in groupCode)
                {
                    DigServer.digDataFinishMap.Remove(deviceId);
                    digDataValueMap.Remove(deviceId);
                }
                DigServer.digGroupDevcodeMap.Remove(timestamp);
                return;
            }
            session.Logger.Info("将数据存入文件！");
            // The hex time string is converted for use in file names.
            string unixTime = StringUtil.Hex2DecTime(timestamp);
            foreach (string deviceId in groupCode)
            {
                writeFile(deviceId, unixTime);
            }
            session.Logger.Info("开始调用算法！");
            // The key keeps the group's order, so the same devices listed in another order would
            // collect results under a separate key.
            string key = groupCode[0] + "," + groupCode[1] + "," + groupCode[2] + "," + groupCode[3] + "," + groupCode[4];
            try
            {
                mExcaMonitor.excavationMonitoring excav = new mExcaMonitor.excavationMonitoring();
                MWNumericArray values1 = digDataValueMap[groupCode[0]];
                MWNumericArray values2 = digDataValueMap[groupCode[1]];
                MWNumericArray values3 = digDataValueMap[groupCode[2]];
                MWNumericArray values4 = digDataValueMap[groupCode[3]];
                MWNumericArray values5 = digDataValueMap[groupCode[4]];
                // The leading 3 asks for three outputs, read back as mark, distance and angle in
                // objects[0], [1] and [2]. The float[] buffers are converted to MATLAB numeric
                // arrays by assignment.
                object[] objects = excav.mExcaMonitor(3, values1, values2, values3, values4, values5);
                session.Logger.Info("调用算法计算结果：" + objects[0] + "," + objects[1] + "," + objects[2]);
                if (!calResult.ContainsKey(key))
                {
                    calResult.Add(key, new List<object[]>());
                }
                calResult[key].Add(objects);
            }
            catch (Exception e)
            {
                // An exception propagates before the cleanup below, so the group's buffers and
                // flags stay in place.
                throw e;
            }

            foreach (string deviceId in groupCode)
            {
                digDataValueMap.Remove(deviceId);
                DigServer.digDataFinishMap.Remove(deviceId);
            }
            DigServer.digGroupDevcodeMap.Remove(timestamp);
            session.Logger.Info("计算结果组数：" + calResult[key].Count);
            // Five or more rounds for the same key trigger a vote, and the key's results are
            // cleared after sending.
            if (calResult[key].Count >= 5)
            {
                session.Logger.Info("计算结果大于等于5组，开始分析！");
                int mark = 0;
                double distance = 0, angle = 0;
                double tempDistance1 = 0, tempAngle1 = 0;
                double tempDistance2 = 0, tempAngle2 = 0;
                int zeroNum = 0, oneNum = 0, twoNum = 0;
                foreach (object[] outputArgs in (calResult[key]))
                {
                    session.Logger.Info("转换开始！");
                    int mark0 = int.Parse(outputArgs[0].ToString());
                    double distance0 = double.Parse(outputArgs[1].ToString());
                    double angle0 = double.Parse(outputArgs[2].ToString());
                    session.Logger.Info("转换结果：" + mark0 + "," + distance0 + "," + angle0);
                    // Marks other than 0, 1 and 2 are counted nowhere. For marks 1 and 2, the
                    // distance and angle kept are those of the last round with that mark.
                    if (mark0 == 0)
                    {
                        zeroNum++;
                    }
                    else if (mark0 == 1)
                    {
                        oneNum++;
                        tempDistance1 = distance0; tempAngle1 = angle0;
                    }
                    else if (mark0 == 2)
                    {
                        twoNum++;
                        tempDistance2 = distance0; tempAngle2 = angle0;
                    }
                }
                // For marks [0,1,1,2,0]: zeroNum=2, oneNum=2, twoNum=1. 2 > 3 fails and 2 > 1
                // holds, so mark 1 is chosen. A tie between ones and twos goes to mark 2, and mark
                // 0 reports zero distance and angle.
                if (zeroNum > oneNum + twoNum)
                {
                    mark = 0;
                }
                else if (oneNum > twoNum)
                {
                    mark = 1;
                    distance = tempDistance1;
                    angle = tempAngle1;
                }
                else
                {
                    mark = 2;
                    distance = tempDistance2;
                    angle = tempAngle2;
                }
                //发送计算结果到第三方服务器
                List<DatasJson> datasJsonList = new List<DatasJson>();
                datasJsonList.Add(new DigDatasJson(mark, distance, angle));
                // The voted result is reported under the first device code of the group.
                Common.sendMessage(session, "Dig", groupCode[0], -1, null, datasJsonList);
                calResult.Remove(key);
                session.Logger.Info("开挖类型mark：" + mark + ",距离distance：" + distance + ",角度angle：" + angle);
            }
            else
            {
                session.Logger.Info("计算结果不足5次，继续下发唤醒点名指令：" + key);
                // Publishing the group key on DigGroup asks for another wake-up round, while
                // results so far stay in calResult.
                redis.Publish("DigGroup", key);
                return;
            }
        }
        /// <summary>
        /// Appends the device's whole buffer as space-separated values to
        /// File\{devcode}_{timestamp}.txt under the application base directory. AppendAllText
        /// creates the file if missing but needs the folder to exist.
        /// </summary>
        private void writeFile(string devcode, string timestamp)
        {
            StringBuilder pressList = new StringBuilder();
            float[] narray = digDataValueMap[devcode];
            for (int i = 0; i < narray.Length; i++)
            {
                double value = narray[i];
                pressList.Append(value + " ");
            }
            var basePath = AppDomain.CurrentDomain.BaseDirectory + @"File\";
            var filename = devcode + "_" + timestamp + ".txt";
            System.IO.File.AppendAllText(basePath + filename, pressList.ToString());
        }
        /// <summary>
        /// Maps an exception state to its alarm name; any state outside 0–2 becomes DigUnknown.
        /// </summary>
        private string getDigAlarm(int state)
        {
            switch (state)
            {
                case 0:
                    return "DigNormal";
                case 1:
                    return "DigAlarm";
                case 2:
                    return "DigLowBatteryAlarm";
                default:
                    return "DigUnknown";
            }
        }
    }
}
