/*
 * Drives DigServer over TCP as excavation monitors: each test builds frames from tag helpers,
 * sends them and checks that every reply ends in its own CRC. It then looks for the resulting
 * messages in the Kafka stub's output, lines of topic, tab and JSON, read from an offset noted
 * before the test. Redis is used three ways: a comma-separated code list published on DigGroup
 * wakes a group, DigAlarm is subscribed to for alarms, and a string key named by a device code
 * holds that device's stored config. Each test uses its own codes, so no two tests share a device.
 */
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SensorHub.Dig;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Utility;
using StackExchange.Redis;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// Excavation monitors on DigServer: online and offline events, group wake-up through Redis
    /// channel DigGroup, the five rounds of ten speed packets that end in one DigData message,
    /// alarms and the stored config sent on an OnlineRequest.
    /// </summary>
    [Collection("servers")]
    public class DigTests
    {
        /// <summary>
        /// One connection for every test in the class, opened on first use; it needs Redis on local
        /// port 6379.
        /// </summary>
        private static readonly ConnectionMultiplexer Redis = ConnectionMultiplexer.Connect("127.0.0.1:6379");
        /// <summary>
        /// The upload payload that each device sends first to come online; the reply carries the
        /// server's current time.
        /// </summary>
        private const string Heartbeat = "06" + "001E" + "080000";
        private readonly int port;

        public DigTests(ServerFixture fixture)
        {
            port = fixture.Port("DigServer");
        }

        /// <summary>
        /// Five consecutive codes ending in hex first to first+4: Codes(1) gives 1200000000B1 to
        /// 1200000000B5, and Codes(6) gives B6 to BA.
        /// </summary>
        private static string[] Codes(int first)
        {
            return Enumerable.Range(first, 5).Select(i => "1200000000B" + i.ToString("X")).ToArray();
        }

        /// <summary>
        /// Blocks on the single reply, so callers move in lockstep with the server.
        /// </summary>
        private static byte[] Send(TcpClient client, string devCode, int opType, int serial, string tags)
        {
            client.GetStream().Write(Device.Frame(devCode, 0x03, opType, 0x12, serial, tags));
            byte[] frame = Device.ReadFrame(client);
            // Common.CRC returns its input with the check bytes appended, so this holds only when
            // the last two bytes are the CRC of the rest.
            Assert.Equal(Common.CRC(frame.SkipLast(2).ToArray()), frame);
            return frame;
        }

        /// <summary>
        /// Reads six bytes from at as year after 2000, month, day, hour, minute and second.
        /// </summary>
        private static DateTime Time(byte[] frame, int at)
        {
            return new DateTime(2000 + frame[at], frame[at + 1], frame[at + 2], frame[at + 3], frame[at + 4], frame[at + 5]);
        }

        private static void WaitForMessage(long from, string devCode, string bType)
        {
            Func<string, bool> match = line => line.Contains("\"devCode\":\"" + devCode + "\"") && line.Contains("\"bType\":\"" + bType + "\"");
            Assert.Contains(Device.Lines(Device.KafkaOut, from, match), line => match(line));
        }

        [Fact]
        public void Heartbeats_GroupPublish_AndClose_GiveOnlineRepliesWakeupsAndOffline()
        {
            string[] codes = Codes(1);
            long kafka = Device.End(Device.KafkaOut);
            List<TcpClient> clients = codes.Select(code => Device.Connect(port)).ToList();
            for (int i = 0; i < 5; i++)
            {
                byte[] reply = Send(clients[i], codes[i], 0x05, 0x01, Device.Tag(UploadTag.UPLOAD_TAG_OID, Heartbeat));
                // Bytes 4 to 21 echo the code, 03, the code's last two bytes and 06 where the
                // request had 05, then the system-time tag with length 6; the time that follows
                // must be within a few seconds of now.
                Assert.Equal(codes[i] + "03" + codes[i].Substring(8) + "069201" + SystemTimeTag.SYSTEM_TIME_TAG_OID + "0006", Device.Hex(reply[4..22]));
                Assert.InRange(Time(reply, 22), DateTime.Now.AddSeconds(-3), DateTime.Now.AddSeconds(1));
                WaitForMessage(kafka, codes[i], "DigOnline");
            }

            Redis.GetSubscriber().Publish(RedisChannel.Literal("DigGroup"), string.Join(",", codes));

            List<byte[]> wakeups = clients.Select(Device.ReadFrame).ToList();
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(codes[i] + "03" + codes[i].Substring(8) + "0A9201", Device.Hex(wakeups[i][4..16]));
                Assert.Equal(Common.CRC(wakeups[i].SkipLast(2).ToArray()), wakeups[i]);
                // All five wakeups must carry the same six time bytes, which the next check places
                // 25 to 31 s ahead.
                Assert.Equal(wakeups[0][22..28], wakeups[i][22..28]);
            }
            Assert.InRange(Time(wakeups[0], 22), DateTime.Now.AddSeconds(25), DateTime.Now.AddSeconds(31));

            // Closing the sockets must make the server publish DigOffline for every code.
            clients.ForEach(client => client.Close());
            foreach (string code in codes)
            {
                WaitForMessage(kafka, code, "DigOffline");
            }
        }

        [Fact]
        public void FiveRoundsOfTenSpeedPackets_WriteFilesAndEndInOneDigData()
        {
            string[] codes = Codes(6);
            long kafka = Device.End(Device.KafkaOut);
            List<TcpClient> clients = codes.Select(code => Device.Connect(port)).ToList();
            for (int i = 0; i < 5; i++)
            {
                Send(clients[i], codes[i], 0x05, 0x01, Device.Tag(UploadTag.UPLOAD_TAG_OID, Heartbeat));
            }
            Redis.GetSubscriber().Publish(RedisChannel.Literal("DigGroup"), string.Join(",", codes));

            HashSet<string> collectTimes = new HashSet<string>();
            for (int round = 0; round < 5; round++)
            {
                // Each round starts with a fresh wakeup on every client; the fifth wakeup's time
                // bytes become the round's collect time.
                string collectTime = Device.Hex(clients.Select(Device.ReadFrame).ToList()[4][22..28]);
                collectTimes.Add(collectTime);
                // Rounds 0-1: the first sensor a little stronger (mark 2); rounds 2-4: the fourth far stronger (mark 1).
                int strong = round < 2 ? 0 : 3;
                for (int i = 0; i < 5; i++)
                {
                    // The readings are 000100 (256) for the usual sensors, 000200 (512) for the
                    // strong one in rounds 0-1 and 000A00 (2560) in rounds 2-4.
                    string reading = "00" + (i != strong ? "01" : round < 2 ? "02" : "0A") + "00";
                    for (int seq = 1; seq <= 10; seq++)
                    {
                        // Sequence numbers run 1 to 10, and the round's collect time goes with
                        // each packet; that time also names the data file checked below.
                        Send(clients[i], codes[i], 0x05, seq, Device.Tag(SystemTimeTag.SYSTEM_TIME_TAG_OID, collectTime)
                            + Device.Tag(UploadTag.UPLOAD_TAG_OID, "14" + "001E" + "080000" + reading));
                    }
                }
            }

            WaitForMessage(kafka, codes[0], "DigData");
            // Assert.Single requires exactly one DigData for the group's first device, though five
            // rounds ran.
            List<string> data = Device.Lines(Device.KafkaOut, kafka, line => false, 1000).Where(line => line.Contains("\"bType\":\"DigData\"") && line.Contains(codes[0])).ToList();
            JToken result = JObject.Parse(Assert.Single(data).Split('\t')[1])["mBody"]["datas"][0];
            // Under the MATLAB stub's rule, a round of 256, 256, 256, 2560, 256 (the common scale
            // cancels) gives a mean of 716.8, and 2560/716.8 = 3.57 ≥ 3, so mark 1, distance
            // 10*716.8/2560 = 2.8 and angle (3 - 2)*45 = 45; a round from rounds 0-1 would give
            // mark 2, since 512/307.2 = 1.67.
            Assert.Equal((1, 2.8, 45.0), ((int)result["mark"], (double)result["distance"], (double)result["angle"]));

            // Each file holds the device's 37500 readings; packet n's reading sits at 3750 * (n - 1).
            foreach (string code in codes)
            {
                foreach (string collectTime in collectTimes)
                {
                    // The name is the base directory, File\, the code, an underscore and the
                    // collect time converted by Hex2DecTime.
                    string file = AppDomain.CurrentDomain.BaseDirectory + @"File\" + code + "_" + StringUtil.Hex2DecTime(collectTime) + ".txt";
                    double[] values = File.ReadAllText(file).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
                    Assert.Equal(0, values.Length % 37500);
                    // Only indices 0, 3750, 7500 and so on may be nonzero, so every packet's
                    // reading must arrive nonzero and every padding value must stay zero.
                    Assert.Equal(Enumerable.Range(0, values.Length / 3750).Select(k => k * 3750), Enumerable.Range(0, values.Length).Where(k => values[k] != 0));
                }
            }
            clients.ForEach(client => client.Close());
        }

        [Fact]
        public void SpeedReading_WeighsItsFirstByteBy65536()
        {
            SpeedTagHandler handler = new SpeedTagHandler();
            handler.resolve(Common.getTags(Device.Tag(UploadTag.UPLOAD_TAG_OID, "14" + "001E" + "080000" + "010203"), null)[0], null);
            // Bytes 01 02 03 give 65536 + 2*256 + 3 = 66051, times 5 = 330255, then / 83.88607 /
            // 100000 ≈ 0.03937.
            Assert.Equal((65536 + 2 * 256 + 3) * 5 / 83.88607f / 100000f, ((float[])handler.Data)[0]);
        }

        [Fact]
        public void OneDevice_AlarmLastPacketOutsideAGroupAndStoredConfig()
        {
            const string code = "1200000000BB", configured = "1200000000BC";
            long kafka = Device.End(Device.KafkaOut), log = Device.End(Device.Log("DigServer"));
            List<string> alarms = new List<string>();
            // The handler runs on a Redis thread, so both sides lock the list.
            Redis.GetSubscriber().Subscribe(RedisChannel.Literal("DigAlarm"), (channel, message) => { lock (alarms) alarms.Add(message); });

            // Started first: the config follows the OnlineRequest's reply after 5 s.
            Redis.GetDatabase(0).StringSet(configured, "{\"collectCycle\":30}");
            using TcpClient online = Device.Connect(port);
            // Request type 07 gets an immediate reply with 08 at byte 13; the config frame comes
            // later on the same socket and is read at the end.
            online.GetStream().Write(Device.Frame(configured, 0x03, 0x07, 0x12, 0x01, Device.Tag(UploadTag.UPLOAD_TAG_OID, Heartbeat)));
            Assert.Equal(0x08, Device.ReadFrame(online)[13]);

            using TcpClient client = Device.Connect(port);
            // Channel one's state 1 is an alarm, channel two's state 0 none.
            Send(client, code, 0x05, 0x01, Device.Tag(SensorException0Tag.SENSOR_EXCEPTION0_TAG_OID, "01") + Device.Tag(SensorException1Tag.SENSOR_EXCEPTION1_TAG_OID, "00"));
            WaitForMessage(kafka, code, "DigEvent");
            Assert.Contains(Device.Lines(Device.KafkaOut, kafka, line => false, 0), line => line.Contains(code) && line.Contains("\"eventType\":[\"DigAlarm\"]"));
            // The alarm must also reach Redis channel DigAlarm as the device code within 5 s.
            Assert.True(SpinWait.SpinUntil(() => { lock (alarms) return alarms.Contains(code); }, 5000));

            // The tenth packet comes with no wakeup group formed for this code, and the server
            // must log that the device is outside the current group.
            Send(client, code, 0x05, 0x0A, Device.Tag(UploadTag.UPLOAD_TAG_OID, "14" + "001E" + "080000" + "000100"));
            Assert.Contains(Device.Lines(Device.Log("DigServer"), log, line => line.Contains(code + "]未在当前唤醒组中")), line => line.Contains(code + "]未在当前唤醒组中"));

            byte[] config = Device.ReadFrame(online);
            Assert.Equal(Common.CRC(config.SkipLast(2).ToArray()), config);
            // Bytes 2-3 hold a big-endian length equal to the frame size minus 6.
            Assert.Equal(config.Length - 6, config[2] * 256 + config[3]);
            Assert.Equal("0392", Device.Hex(config[13..15]));
            Assert.Equal(SystemTimeTag.SYSTEM_TIME_TAG_OID + "0006", Device.Hex(config[16..22]));
            Assert.InRange(Time(config, 22), DateTime.Now.AddSeconds(-3), DateTime.Now.AddSeconds(1));
            // After the time comes one tag, 10000105, with value length 0002 and value 001E, the
            // stored collectCycle of 30.
            Assert.Equal("10000105" + "0002" + "001E", Device.Hex(config[28..^2]));
        }
    }
}
