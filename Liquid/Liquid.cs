/*
 * Handles one liquid-level device frame from a SuperSocket session. First it drops repeated
 * terminal requests, tracking each device's received serial numbers as a bitmask in a static
 * MemoryCache. Next it turns the frame's tags into level readings, alarms, radio statistics and
 * startup identifiers, and passes them to Common.sendMessage. When the PDU has its 0x80 bit set,
 * it sends a reply: through Common for type "03", otherwise as a 433 frame that carries the cached
 * mask and then clears it. The cache check-and-set is done under a lock on SyncObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;
using System.Runtime.Caching;
using SensorHub.Servers.JsonFormat;

namespace SensorHub.Liquid
{
    public class Liquid : CommandBase<RaldezaSession, StringRequestInfo>
    {
        /// <summary>
        /// Guards the read-modify-write of a device's serial mask, so two frames from the same
        /// device cannot each miss the other's bit. It is an instance field, while memoryCache is
        /// static.
        /// </summary>
        private readonly object SyncObj = new object();
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {
            // Parameters are positional, and indexes 0 to 9 are read. A request with fewer than
            // ten parameters throws here. pduSerial and pduPdu are hex strings.
            string ipOrDev = requestInfo.Parameters[0];
            string pduConfig = requestInfo.Parameters[1];
            string pduFinal = requestInfo.Parameters[2];
            string pduDevCode = requestInfo.Parameters[3];
            string pduType = requestInfo.Parameters[4];
            string pduOpe = requestInfo.Parameters[5];
            string pduPdu = requestInfo.Parameters[6];
            string pduSerial = requestInfo.Parameters[7];
            string pduBody = requestInfo.Parameters[8];
            string freqCategory = requestInfo.Parameters[9];
            string devName = "Liquid";

            // A category containing "-" gets a bare HTTP 200 reply and a closed session. Nothing
            // returns here, so the rest of the method still runs.
            if (freqCategory.Contains("-"))
            {
                session.Send("HTTP/1.1 200 OK\r\n\r\n\r\n");
                session.Close();
            }

            if (pduType == "01") //如果是终端请求，添加去重处理
            {
                // This is a fast check without the lock. The shift takes the serial minus one,
                // because minus binds tighter than >>. For example, serial "05" tests bit 4, and a
                // mask of 0b10110 gives (22 >> 4) & 1 = 1, so the frame is dropped.
                object value = memoryCache.Get(pduDevCode);
                if (value != null && (((int)value >> Convert.ToInt32(pduSerial, 16) - 1) & 1) == 1)
                {
                    session.Logger.Info("已缓存数据序列号：" + Convert.ToString((int)value, 2));
                    session.Logger.Info("该数据已缓存！");
                    return;
                }
                else
                {
                    // The mask is read again under the lock because another frame may have set it
                    // since the unlocked read.
                    lock (SyncObj)
                    {
                        //再次去判断是否有缓存
                        value = memoryCache.Get(pduDevCode);
                        if (value != null)
                        {
                            session.Logger.Info("已缓存数据序列号：" + Convert.ToString((int)value, 2));
                            if (((int)value >> Convert.ToInt32(pduSerial, 16) - 1 & 1) == 1)
                            {
                                session.Logger.Info("该数据已缓存！");
                                return;
                            }
                            else
                            {
                                CacheItemPolicy policy = new CacheItemPolicy();
                                // Each Set restarts a one-minute absolute expiry, so the mask
                                // lasts one minute past the most recent new serial.
                                policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                                int serialMask = (int)value;
                                // For example, mask 0b0001 with serial "03" ORs in 1 << 2, which
                                // gives 0b0101.
                                serialMask |= 1 << Convert.ToInt32(pduSerial, 16) - 1;
                                memoryCache.Set(pduDevCode, serialMask, policy);
                                session.Logger.Info("设置已经接收数据序列号：" + Convert.ToString(serialMask, 2));
                            }
                        }
                        else
                        {
                            // The first serial seen for a device, or seen after expiry or removal,
                            // starts a new mask holding only its own bit.
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                            int serialMask = 0;
                            serialMask |= 1 << Convert.ToInt32(pduSerial, 16) - 1;
                            memoryCache.Set(pduDevCode, serialMask, policy);
                            session.Logger.Info("设置已经接收数据序列号：" + Convert.ToString(serialMask, 2));
                        }
                    }
                }
            }

            string equType = "液位监测仪";
            // The operation type decides the path: "SetResponse" only triggers
            // Common.sendSetResponse, and every other type parses tags and may send a reply.
            string pduOperType = Common.getOpeTypeByPdu(pduPdu);
            session.Logger.Info("AD接收数据:" + requestInfo.Body);
            session.Logger.Info("设备类型:" + equType);
            session.Logger.Info("操作类型:" + pduOperType);
            session.Logger.Info("会话:" + session.HubAddr + "," + session.SessionID);
            if (pduOperType == "SetResponse")
            {
                Common.sendSetResponse(session, pduDevCode, devName);
            }
            else
            {
                // cell and pci stay -1, and rsrp and snr stay null, when their tags are absent,
                // and sendMessage receives them that way.
                List<Tag> tags = Common.getTags(pduBody, session);
                string collectDate = "";
                int cell = -1;
                int pci = -1;
                Int32? rsrp = null;
                Int32? snr = null;
                List<string> inAlarmValue = new List<string>();
                List<DatasJson> dataValueJsons = new List<DatasJson>();
                List<string> devinfoValueJsons = new List<string>();
                // Tag order matters. collectDate is read when the upload tag is handled, so only a
                // SystemDateTag that comes earlier in the list affects the timestamps.
                foreach (Tag tag in tags)
                {
                    if (tag is UploadTag)
                    {
                        UploadTag temptag = (tag as UploadTag);
                        switch (temptag.BizType)
                        {
                            case 0x03:
                                {
                                    TagHandler handler = new LiquidTagHandler();
                                    handler.resolve(tag, session);
                                    // The base time is the system date joined with the handler's
                                    // collection time. Reading i is placed at i * Interval minutes
                                    // later. With Interval 15, i = 2 is 30 minutes after the base.
                                    DateTime dt = Convert.ToDateTime(collectDate + " " + handler.CollecTime);
                                    for (int i = 0; i < handler.DataList.Count; i++)
                                    {
                                        // Null entries are out-of-range readings. They are
                                        // skipped, but their index still counts, so later readings
                                        // keep their spacing.
                                        if (handler.DataList[i] == null)
                                        {
                                            continue;
                                        }
                                        DateTime newDt = dt.AddMinutes(i * (handler.Interval));
                                        // This builds a 14-digit yyyyMMddHHmmss timestamp string.
                                        string strTime = newDt.ToString("yyyy") + newDt.ToString("MM") + newDt.ToString("dd") + newDt.ToString("HH") + newDt.ToString("mm") + newDt.ToString("ss");
                                        dataValueJsons.Add(new LiquidDatasJson(strTime, (float)handler.DataList[i]));
                                    }
                                    break;
                                }
                            default:
                                session.Logger.Info("未知业务类型！");
                                break;
                        }
                    }
                    else if (tag is CellTag)
                    {
                        CellTag cellTag = tag as CellTag;
                        cell = cellTag.Cell;
                    }
                    else if (tag is PCITag)
                    {
                        PCITag pciTag = (PCITag)tag;
                        pci = pciTag.PCI;
                    }
                    else if (tag is RSRPTag)
                    {
                        RSRPTag rsrpTag = (RSRPTag)tag;
                        rsrp = rsrpTag.RSRP;
                    }
                    else if (tag is SNRTag)
                    {
                        SNRTag snrTag = (SNRTag)tag;
                        snr = snrTag.SNR;
                    }
                    else if (tag is SystemDateTag)
                    {
                        SystemDateTag sysTag = tag as SystemDateTag;
                        collectDate = sysTag.CollectDate;
                    }
                    else if (tag is SensorException0Tag)
                    {
                        SensorException0Tag sensorExcTag = tag as SensorException0Tag;
                        int state = sensorExcTag.state;
                        // A state of 0 adds no alarm, and any non-zero state is mapped to an alarm
                        // name.
                        if (state != 0)
                        {
                            inAlarmValue.Add(getLiquidAlarm(state));
                            session.Logger.Info("通道一发送容错信息：oid：" + tag.Oid + ";value:" + state);
                        }
                    }
                    else if (tag is SensorException1Tag)
                    {
                        SensorException1Tag sensorExcTag = tag as SensorException1Tag;
                        int state = sensorExcTag.state;
                        if (state != 0)
                        {
                            // Channel two states are shifted by 3 into the ultrasonic names. For
                            // example, state 1 becomes 4, which is "LiquidUltrasonicFail".
                            inAlarmValue.Add(getLiquidAlarm(state + 3));
                            session.Logger.Info("通道二发送容错信息：oid：" + tag.Oid + ";value:" + state);
                        }
                    }
                    else if (tag is SensorStartupTag)
                    {
                        SensorStartupTag tempTag = (tag as SensorStartupTag);
                        string IMEI = tempTag.IMEI;
                        string ICCID = tempTag.ICCID;
                        // IMEI is added before ICCID, and sendMessage receives them in that order.
                        devinfoValueJsons.Add(IMEI);
                        devinfoValueJsons.Add(ICCID);
                        session.Logger.Info("设备开机上报，设备编号DEVCODE：" + pduDevCode + " IMEI:" + IMEI + " ICCID:" + ICCID);
                    }
                }
                // This runs for every non-SetResponse frame, even when all the lists are empty.
                Common.sendMessage(session, devName, pduDevCode, cell, pci, rsrp, snr, inAlarmValue, dataValueJsons, devinfoValueJsons);
                byte[] btPdu = new byte[2];
                // The second argument is true only when freqCategory is exactly "433". A result of
                // byte.MaxValue means no reply is sent.
                btPdu[0] = Common.getRespOperType(pduOperType, freqCategory == "433");
                if (btPdu[0] == byte.MaxValue) return;
                btPdu[1] = 0x87;
                // A reply is built only when the PDU's 0x80 bit is set. Otherwise the method ends
                // after sendMessage.
                if (isFinished(pduPdu))
                {
                    try
                    {
                        // Type "03" goes through Common.senderGPRSConfig. Any other type,
                        // including "01", goes to sender433Config with route flag 1.
                        if (pduType == "03")
                        {
                            Common.senderGPRSConfig(session, pduDevCode, btPdu, freqCategory);
                        }
                        else
                        {
                            sender433Config(session, pduDevCode, btPdu, 1);
                        }
                    }
                    catch (Exception er)
                    {
                        // Errors while building or sending the reply are logged and do not leave
                        // the command.
                        session.Logger.Error(er.ToString());
                    }
                }

            }
        }

        /// <summary>
        /// Fills a 433 response frame in place. It writes the route flag at byte 10, the two PDU
        /// bytes at 13 and 14, the system time config from byte 16, and the device's cached serial
        /// mask at 34 and 35. It then sends the frame and its CRC, and removes the cache entry so
        /// the next round of serials starts empty.
        /// </summary>
        private void sender433Config(RaldezaSession session, string devCode, byte[] btPdu, byte routeflag)
        {
            RaldezaSender sender = new RaldezaSender(null);
            byte[] btconfig = sender.build433RspConfigFrame(devCode);
            btconfig[10] = routeflag;
            btPdu.CopyTo(btconfig, 13);
            object value = memoryCache.Get(devCode);
            if (value != null)
            {
                // On a little-endian machine btgroup[0] is the mask's low byte. Writing [1] and
                // then [0] stores the low 16 bits high byte first, and bits above 16 are not sent.
                byte[] btgroup = BitConverter.GetBytes((int)value);
                btconfig[34] = btgroup[1];
                btconfig[35] = btgroup[0];
            }

            SystemTimeConfig time = new SystemTimeConfig(null);

            byte[] back = time.getConfig(new byte[0]);
            back.CopyTo(btconfig, 16);
            session.Logger.Info("下发回复信息：" + BitConverter.ToString(btconfig).Replace("-", ""));
            // Common.CRC's result is sent for btconfig.Length + 2 bytes.
            session.Send(Common.CRC(btconfig), 0, btconfig.Length + 2);
            memoryCache.Remove(devCode);
        }

        /// <summary>
        /// Parses the hex string passed in, which the caller gives as pduPdu, and tests bit 0x80.
        /// For example, "87" gives 0x87 &amp; 0x80 = 0x80, which is true, and "07" gives false.
        /// </summary>
        private bool isFinished(string pduType)
        {
            short value = short.Parse(pduType, System.Globalization.NumberStyles.HexNumber);
            int newvalue = value & 0x80;
            return newvalue == 0x80;
        }
        private string getLiquidAlarm(int state)
        {
            // States 0 to 2 name pressure conditions, 3 to 5 name ultrasonic ones, and anything
            // else names an unknown state.
            switch (state)
            {
                case 0:
                    return "LiquidPressureNormal";
                case 1:
                    return "LiquidPressureFail";
                case 2:
                    return "LiquidPressureError";
                case 3:
                    return "LiquidUltrasonicNormal";
                case 4:
                    return "LiquidUltrasonicFail";
                case 5:
                    return "LiquidUltrasonicError";
                default:
                    return "LiquidUnknown";
            }
        }
        /// <summary>
        /// Keyed by device code, with boxed int masks as values. It is shared by every instance and
        /// read by both ExecuteCommand and sender433Config.
        /// </summary>
        private static MemoryCache memoryCache = new MemoryCache("Liquid");
    }
}
