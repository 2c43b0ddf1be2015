/*
 * Runs the inclinometer TCP server. It receives frames through DigReceiveFilter, reports offline
 * devices and pushes configuration frames to groups of devices named on the Redis channel
 * DigGroup. Static maps, guarded by SyncObj in the shown code, link a device code to its session
 * ID, record which devices are still waiting for data, and map a group key built from the
 * collection-time bytes to its device codes. A group message is acted on only when every listed
 * device has a mapped session; otherwise it is dropped from the in-progress list so that an
 * identical later message can try again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Timers;

using SensorHub.Servers;
using SensorHub.Utility;
using Newtonsoft.Json;
using SensorHub.Servers.JsonFormat;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Dig
{
    /// <summary>
    /// 倾角 服务端
    /// </summary>
    public class DigServer : AppServer<RaldezaSession>
    {
        /// <summary>
        /// Maps a device code (the session's HubAddr) to its session ID; the entry is removed on
        /// close and read when configuration is sent.
        /// </summary>
        public static Dictionary<string, string> digWithSessionIdMap = new Dictionary<string, string>();
        private RedisHelper redis = new RedisHelper(0);
        /// <summary>
        /// Timer period in milliseconds, read from the Interval app setting when the type is first
        /// used.
        /// </summary>
        private static int interval = Convert.ToInt32(ConfigurationManager.AppSettings["Interval"]);//倾角仪测量时间间隔 
        private Timer timer = new Timer(interval);
        /// <summary>
        /// Maps a group key (the hex of the six collection-time bytes) to the device codes last
        /// configured under it.
        /// </summary>
        public static Dictionary<string, string[]> digGroupDevcodeMap = new Dictionary<string, string[]>();
        /// <summary>
        /// Maps a device code to whether its data has arrived; the value is reset to false for each
        /// device that is sent a configuration frame.
        /// </summary>
        public static Dictionary<string, bool> digDataFinishMap = new Dictionary<string, bool>();
        public static readonly object SyncObj = new object();
        /// <summary>
        /// Messages now being handled, so a repeated delivery of the same group string is ignored
        /// until the first one finishes or fails.
        /// </summary>
        private List<string> messageList = new List<string>();
        public DigServer() : base(new DefaultReceiveFilterFactory<DigReceiveFilter, StringRequestInfo>())
        {
        }
        //服务端启动 进行 分组订阅
        protected override void OnStarted()
        {
            // Each message is a comma-separated list of device codes to configure as one group.
            redis.Subscribe("DigGroup", (channel, message) => sendConfigToDevice(message));
        }
        //客户端关闭
        protected override void OnSessionClosed(RaldezaSession session, CloseReason reason)
        {
            //成功获取客户端传来的桥梁id数据
            if (session.HubAddr != null && session.HubAddr != "")
            {
                // The map is shared with sendConfigToDevice, so it is changed only under SyncObj.
                lock (SyncObj)
                {
                    if (digWithSessionIdMap.ContainsKey(session.HubAddr))
                        digWithSessionIdMap.Remove(session.HubAddr);//移除失联传感器id与sessid对应关系
                }
                                                                //构建 DigOffline json Res/Event/DigOffline
                DateTime time = DateTime.Now;
                // The epoch is shifted to local time, so subtracting it from local now gives
                // milliseconds since the epoch.
                DateTime UnixTimeStampStartTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                long timeStamp = (long)(time - UnixTimeStampStartTime).TotalMilliseconds;
                string timestr = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd") + time.ToString("HH") + time.ToString("mm") + time.ToString("ss");
                // The offline event puts -1 where sendMessage puts a cell number, and it carries
                // no data list.
                string DigOfflineJson = JsonConvert.SerializeObject(new Servers.JsonFormat.Json("Event", "Dig", session.HubAddr, new DataJson("DigOffline", -1, null, timestr), timeStamp));
                //发送消息到第三方平台
                if (Common.SendMessage(DigOfflineJson))//如果成功 发送Res/Event/DigOffline到第三方平台
                    session.Logger.Info("往第三方发送数据：" + DigOfflineJson);
                else//如果失败
                    session.Logger.Info("未连接上第三方服务器");
            }
            // Base handling runs for every close, including sessions that never reported an
            // address.
            base.OnSessionClosed(session, reason);
        }

        /// <summary>
        /// Wraps the readings in a devName + "Data" record for one device and cell and sends it. An
        /// empty or null list is skipped, and send failures and exceptions are only logged, never
        /// rethrown.
        /// </summary>
        private void sendMessage(string devName, string devCode, int cell, List<DatasJson> datasList)
        {
            //构建 json Res/Data
            DateTime time = DateTime.Now;
            string timestr = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd") + time.ToString("HH") + time.ToString("mm") + time.ToString("ss");
            DateTime UnixTimeStampStartTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            long timeStamp = (long)(time - UnixTimeStampStartTime).TotalMilliseconds;

            try
            {
                if (datasList != null && datasList.Count > 0)
                {
                    string json = JsonConvert.SerializeObject(new Servers.JsonFormat.Json("Data", devName, devCode, new DataJson(devName + "Data", cell, datasList, timestr), timeStamp));

                    //发送消息到第三方平台
                    if (Common.SendMessage(json))//如果成功 
                        base.Logger.Info("往第三方发送数据：" + json);
                    else//如果失败
                        base.Logger.Info("未连接上第三方服务器");
                }
                else
                {
                    base.Logger.Info("倾角传感器数据为空，不上传！");
                }
            }
            catch (Exception ex)
            {
                base.Logger.Error("往第三方发送数据出错：" + ex.Message);
            }
        }
        /// <summary>
        /// Each call adds one more handler to the same timer, so two calls run both actions on
        /// every tick.
        /// </summary>
        public void SetInterval(Action<ElapsedEventArgs> action)
        {
            timer.Elapsed += (sender, e) => action(e);
            timer.Enabled = true;
        }

        /// <summary>
        /// 订阅的消息，来进行配置
        /// </summary>
        private void sendConfigToDevice(string message)
        {
            base.Logger.Info("收到订阅的消息,channel:" + "DigGroup" + ",message:" + message);
            // Stops a duplicate of a message that is still in progress.
            if (messageList.Contains(message))
            {
                base.Logger.Info("该消息已接收缓存");
                return;
            }
            else
            {
                messageList.Add(message);
            }
            System.Threading.Thread.Sleep(500);//线程调度等待，延时500毫秒，等待建立redis连接
            //将Dig服务端建立的digWithSessionIdMap[BridgeId,Sessionid]对应关系取出
            //分组1
            lock (SyncObj)
            {
                // Every device must be connected before anything is sent; one missing code drops
                // the whole group.
                string[] devCodeArr = message.Split(',');
                foreach (string devCode in devCodeArr)
                {
                    if (!digWithSessionIdMap.ContainsKey(devCode))
                    {
                        base.Logger.Info("设备[" + devCode + "]连接未建立！");
                        messageList.Remove(message);
                        return;
                    }
                }
                RaldezaSender raldezaSender = new RaldezaSender(null);
                // Template frame; its device-code bytes are overwritten for each device below.
                byte[] devConfigContent = raldezaSender.buildConfigFrame("000000000000");
                // The frame is the template plus seven bytes for the command appended at its end;
                // e.g. a 26-byte template gives 33 bytes.
                int frameHeaderFootLen = devConfigContent.Length + 7;//配置帧除数据加命令之外的长度
                byte[] frame = new byte[frameHeaderFootLen];//
                devConfigContent.CopyTo(frame, 0);
                frame[10] = 0x03;//Type
                frame[15] = 0x01;//配置命令
                new byte[] { 0xa, 0x92 }.CopyTo(frame, 13);
                //Len
                byte[] Devicelength = new byte[2];
                // The length is written big-endian at byte offsets 2 and 3 and counts every byte
                // after the first four; e.g. 33 bytes gives 29 (0x001D).
                byte[] bLength = System.BitConverter.GetBytes(frameHeaderFootLen - 4);
                Devicelength[0] = bLength[1];
                Devicelength[1] = bLength[0];//发送命令帧长度
                Devicelength.CopyTo(frame, 2);
                // The same six bytes are written into the frame at offset 22 and later used as the
                // group key.
                byte[] collecTime = { StringUtil.YEAR_Delay, StringUtil.MON_Delay, StringUtil.DAY_Delay, StringUtil.HOR_Delay, StringUtil.MIN_Delay, StringUtil.SEC_Delay };


                collecTime.CopyTo(frame, 22);//到秒
                byte[] deviceCommand = new byte[] { 48, 0, 0, 1, 0, 1, 0 };//基本默认值

                // The seven command bytes fill the extra space right after the template.
                deviceCommand.CopyTo(frame, devConfigContent.Length);
                //循环传多个桥梁 id设备编号,同时初始化digDataFinishMap[bridgeId,false]---3G最好分开发，这样通信故障也会好些
                foreach (string devCode in devCodeArr)
                {
                    // Marks the device as waiting for data before its frame is sent.
                    if (!digDataFinishMap.ContainsKey(devCode))
                        digDataFinishMap.Add(devCode, false);//先添加数据接收状态设置为false，确保线程是同步的
                    else
                        digDataFinishMap[devCode] = false;
                    // The device-code bytes go at offset 4, and the code's bytes 4 and 5 are
                    // copied again to offsets 11 and 12.
                    byte[] devnBytes = CodeUtils.String2ByteArray(devCode);
                    devnBytes.CopyTo(frame, 4);
                    Array.Copy(devnBytes, 4, frame, 11, 2);
                    // CRC16_AD of the frame, formatted as hex and split into two bytes in text
                    // order, is appended after the frame.
                    string FCS = StringUtil.To16HexString(string.Format("{0:X}", (int)CodeUtils.CRC16_AD(frame)));
                    byte[] frameChecksumCode = { CodeUtils.String2Byte(FCS.Substring(0, 2)), CodeUtils.String2Byte(FCS.Substring(2, 2)) };//校验码
                    byte[] frameConfig = new byte[frame.Length + 2];
                    frame.CopyTo(frameConfig, 0);
                    frameChecksumCode.CopyTo(frameConfig, frame.Length);
                    // 发送所配置命令
                    RaldezaSession session = GetSessionByID(digWithSessionIdMap[devCode]);
                    // A session that has gone away ends the loop early; devices earlier in the
                    // list have already been sent their frame.
                    if (session == null)
                    {
                        base.Logger.Info("设备[" + devCode + "]连接未建立！");
                        messageList.Remove(message);
                        return;
                    }
                    session.Logger.Info("主动下发配置信息：" + BitConverter.ToString(frameConfig).Replace("-", ""));
                    session.Send(frameConfig, 0, frameConfig.Length);
                }
                // Later groups with the same collection-time bytes replace the device list stored
                // under this key.
                string GroupDevCode = BitConverter.ToString(collecTime, 0, collecTime.Length).Replace("-", "");
                if (digGroupDevcodeMap.ContainsKey(GroupDevCode))
                    digGroupDevcodeMap[GroupDevCode] = devCodeArr;
                else
                    digGroupDevcodeMap.Add(GroupDevCode, devCodeArr);
                // Frees the message, so a later identical message is handled again.
                messageList.Remove(message);
            }
        }
    }
}
