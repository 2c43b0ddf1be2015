using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.IO;
using SensorHub.Servers;
using Newtonsoft.Json;
using SensorHub.Servers.JsonFormat;
using SensorHub.Servers.Commands.RALDEZACommands;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Concentrator
{
    /// <summary>
    /// Handles concentrator heartbeat frames. It binds the session to a hub address and reports the
    /// hub online. It answers with either a plain config reply or firmware update data from the
    /// Update\Concentrator folder.
    /// </summary>
    public class Concentrator : CommandBase<RaldezaSession, StringRequestInfo>
    {
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {
            // Nine parameters are read by position, so a shorter request throws here before
            // anything is logged.
            string crc = requestInfo.Parameters[0];
            string numOfFrame = requestInfo.Parameters[1];
            string curFrameIndex = requestInfo.Parameters[2];
            string hubAddr = requestInfo.Parameters[3];
            string direction = requestInfo.Parameters[4];
            string payloadSize = requestInfo.Parameters[5];
            string pdu = requestInfo.Parameters[6];
            string phySnr = requestInfo.Parameters[7];
            string tags = requestInfo.Parameters[8];

            string opeType = Common.getOpeTypeByPdu(pdu);

            session.Logger.Info("接收集中器心跳数据:" + requestInfo.Body);
            session.Logger.Info("会话:" + session.SessionID);


            List<Tag> tagList = Common.getTags(tags, session);
            string version = "";
            UInt32 offset = 0;
            UInt32 size = 0;
            // When a tag type repeats, the last one wins. Upload tags are ignored on this path.
            foreach (Tag tag in tagList)
            {
                if (tag is UploadTag)
                {
                }
                else if (null != tag && tag is SoftwareVersionTag)
                {
                    SoftwareVersionTag elem = (SoftwareVersionTag)tag;
                    version = elem.Version;
                }
                else if (null != tag && tag is OffsetTag)
                {
                    OffsetTag elem = (OffsetTag)tag;
                    offset = elem.Offset;
                }
                else if (null != tag && tag is SizeTag)
                {
                    SizeTag elem = (SizeTag)tag;
                    size = elem.Size;
                }
            }

            // Built once so that every reply below carries the same two leading bytes, including
            // the update and error paths.
            byte[] response = {Common.getRespOperType(opeType, true), 0x85 };
            // A null HubAddr means this is the first frame seen on this session.
            if (null == session.HubAddr)//集中器添加
            {
                session.Logger.Info("集中器新建立连接");
                session.HubAddr = hubAddr;
                if (Common.concentratorWithSessionIdMap.ContainsKey(hubAddr))//已存在旧连接
                {
                    string oldSessionId = Common.concentratorWithSessionIdMap[hubAddr];
                    RaldezaSession oldEs = session.AppServer.GetSessionByID(oldSessionId);
                    session.Logger.Info("存在旧连接" + hubAddr + "," + oldSessionId);
                    if (null != oldEs && oldEs.Connected)
                    {
                        // HubAddr is cleared before Close so the old session no longer claims this
                        // address once the new session owns it.
                        oldEs.HubAddr = null;
                        oldEs.Close();
                        session.Logger.Info("断开旧连接");
                    }
                    Common.concentratorWithSessionIdMap[hubAddr] = session.SessionID;

                    // A reconnect returns here with no online event and no Config publish. A
                    // version or chunk request in the same frame gets only this reply.
                    Common.sender433Config(session, hubAddr, response,0);
                    return;
                }
                else
                {
                    session.Logger.Info("添加新连接");
                    Common.concentratorWithSessionIdMap.Add(hubAddr, session.SessionID);
                    DateTime nowTime = DateTime.Now;
                    // The Unix epoch is shifted into local time, so subtracting it from local now
                    // gives milliseconds since the epoch. At UTC+8, dt lands eight hours after the
                    // epoch.
                    DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                    long timeStamp = (long)(nowTime - dt).TotalMilliseconds; // 相差毫秒数
                    // Fourteen digits, year through second, with no separators.
                    string timeString = nowTime.ToString("yyyy") + nowTime.ToString("MM") + nowTime.ToString("dd") + nowTime.ToString("HH") + nowTime.ToString("mm") + nowTime.ToString("ss");
                    string sendMessage = JsonConvert.SerializeObject(new Json("Event", "Concentrator", hubAddr, new DataJson("ConcentratorOnline", -1, null, timeString), timeStamp));
                    if (Common.SendMessage(sendMessage))
                    {
                        session.Logger.Info("往第三方发送数据：" + sendMessage);
                    }
                    else
                    {
                        session.Logger.Info("未连接上第三方服务器");
                    }

                    RedisHelper redis = new RedisHelper(0);
                    // Only a brand-new hub address triggers the Config publish.
                    redis.Publish<string>("Config", hubAddr);
                }
            }
            else
            {
                // Counter per hub: the first later heartbeat stores 0 and each following one adds
                // 1. On reaching 10 the online event is resent. The counter resets to 0 only when
                // the send succeeds, so a failed send is retried on every following heartbeat.
                if (Common.concentratorWithHeartbeatMap.ContainsKey(hubAddr))
                {
                    if (++Common.concentratorWithHeartbeatMap[hubAddr] >= 10)
                    {
                        DateTime nowTime = DateTime.Now;
                        DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                        long timeStamp = (long)(nowTime - dt).TotalMilliseconds; // 相差毫秒数
                        string timeString = nowTime.ToString("yyyy") + nowTime.ToString("MM") + nowTime.ToString("dd") + nowTime.ToString("HH") + nowTime.ToString("mm") + nowTime.ToString("ss");
                        string sendMessage = JsonConvert.SerializeObject(new Json("Event", "Concentrator", hubAddr, new DataJson("ConcentratorOnline", -1, null, timeString), timeStamp));
                        if (Common.SendMessage(sendMessage))
                        {
                            session.Logger.Info("往第三方发送数据：" + sendMessage);
                            Common.concentratorWithHeartbeatMap[hubAddr] = 0;
                        }
                        else
                        {
                            session.Logger.Info("未连接上第三方服务器");
                        }
                    }
                }
                else
                {
                    Common.concentratorWithHeartbeatMap.Add(hubAddr, 0);
                }
            }

            // A reported version means the device is asking whether newer firmware exists.
            if (!string.IsNullOrEmpty(version))
            {
                string updateInstallPath = Common.GetWindowsServiceInstallPath(ConfigurationManager.AppSettings["ServiceName"]);
                updateInstallPath += "\\Update" + "\\Concentrator";
                string filename = "";
                string[] files = Directory.GetFiles(updateInstallPath);

                // Picks the path that sorts last in culture-sensitive string order, not by file
                // date. An empty folder leaves filename empty.
                foreach (string f in files)
                {
                    if (string.IsNullOrEmpty(filename))
                    {
                        filename = f;
                    }
                    else
                    {
                        if (filename.CompareTo(f) < 0)
                        {
                            filename = f;
                        }
                    }
                }
                int index = filename.LastIndexOf('_');
                // The version is the text starting two characters after the last underscore, so
                // "fw_V2.1" yields "2.1". An empty folder gives "", which any non-empty version
                // exceeds, so the plain reply is sent.
                string updateVersion = filename == "" ? "" : filename.Substring(index + 2);
                // The comparison is textual: "1.10" sorts before "1.9".
                if (version.CompareTo(updateVersion) < 0)
                {
                    BinaryReader reader = null;
                    try
                    {
                        reader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read));
                        long totalSize = reader.BaseStream.Length;
                        // The whole file is read to compute its check code. The cast limits file
                        // length to the int range.
                        byte[] totalContentBytes = reader.ReadBytes((int)totalSize);
                        byte[] crcByteArray = Common.getCRC(totalContentBytes);
                        // Sends the total size and check code, after which the device fetches the
                        // file in chunks with GetRequest.
                        Common.sender433UpdateConfig(session, hubAddr, response, 0, Convert.ToUInt32(reader.BaseStream.Length), crcByteArray);
                    }
                    catch (IOException e)
                    {
                        session.Logger.Error(e.Message + "\n Cannot read from file.");
                        Common.sender433Config(session, hubAddr, response, 0);
                    }
                    // Close file.
                    if (null != reader)
                    {
                        reader.Close();
                    }
                }
                else
                {
                    Common.sender433Config(session, hubAddr, response, 0);
                }
            }
            else
            {
                // A chunk request asks for size bytes starting at offset in the newest update
                // file.
                if (opeType == "GetRequest" && size > 0)
                {
                    string updateInstallPath = Common.GetWindowsServiceInstallPath(ConfigurationManager.AppSettings["ServiceName"]);
                    updateInstallPath += "\\Update" + "\\Concentrator";

                    string filename = "";

                    string[] files = Directory.GetFiles(updateInstallPath);


                    foreach (string f in files)
                    {
                        if (string.IsNullOrEmpty(filename))
                        {
                            filename = f;
                        }
                        else
                        {
                            if (filename.CompareTo(f) < 0)
                            {
                                filename = f;
                            }
                        }
                    }

                    BinaryReader reader = null;
                    try
                    {
                        reader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read));

                        byte[] packData;
                        // Bytes left after offset, clamped to 0..int.MaxValue. With a 1000-byte
                        // file, offset 900 and size 256, readSize is 100 and a 100-byte chunk is
                        // sent. An offset past the end sends an empty chunk.
                        int readSize = (int)Math.Max(0L, Math.Min((long)int.MaxValue, reader.BaseStream.Length - offset));
                        if (readSize >= size)
                        {
                            packData = new byte[size];
                            reader.BaseStream.Position = offset;
                            reader.Read(packData, 0, (int)size);
                        }
                        else
                        {
                            packData = new byte[readSize];
                            reader.BaseStream.Position = offset;
                            reader.Read(packData, 0, readSize);
                        }
                        Common.sender433UpdateDataConfig(session, hubAddr, response, 0, packData);
                    }
                    catch (IOException e)
                    {
                        session.Logger.Error(e.Message + "\n Cannot read from file.");
                        Common.sender433Config(session, hubAddr, response, 0);
                    }
                    if (null != reader)
                    {
                        reader.Close();
                    }
                }
                else
                {
                    // Every other frame gets the plain config reply.
                    Common.sender433Config(session, hubAddr, response, 0);
                }
            }
        }
    }
}
