/*
 * Checks liquid-level uploads through RaldezaServer. Frames go in over TCP, and the published JSON
 * is read back from the Kafka output. Replies come from the connection or, for the platform route,
 * from the platform output via LampTests.Command. Levels builds the upload tag, and Messages
 * collects one device's messages under the SensorHub topic. The first test depends on call order:
 * a repeated serial is cached and ignored, the last-frame reply carries a mask of the serials
 * received, and after a reply the mask starts over.
 */
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using SensorHub.Servers.Commands.RALDEZACommands;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// Liquid-level devices' 433 frames through RaldezaServer.
    /// </summary>
    [Collection("servers")]
    public class LiquidTests
    {
        /// <summary>
        /// The type byte carries bit 0x80 on the last frame of a batch, so 0x07 | 0x80 is 0x87.
        /// </summary>
        private const int TrapRequest = 0x05, LiquidType = 0x07, LastFrame = 0x80;
        private static readonly string Date = Device.Tag(SystemDateTag.SYSTEM_DATE_TAG_OID, "180105"); // 2024-01-05

        private readonly ServerFixture fixture;

        public LiquidTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Upload_IsForwardedOnce_AndTheLastFrameGetsTheReceivedSerialMask()
        {
            const string dev = "1100000000A1";
            long kafka = Device.End(Device.KafkaOut);
            // The start-up value is the ASCII hex of a 15-digit IMEI followed by a 20-digit ICCID,
            // and the server gives them back as imei and iccid.
            string startup = Device.Hex(Encoding.ASCII.GetBytes("861234567890123" + "89860012345678901234"));
            // Collect time 08 1E 00 is 08:30:00 and samples are 15 minutes apart, so 1.5, 12.5 and
            // 2.5 fall at 08:30, 08:45 and 09:00.
            byte[] first = Device.Frame(dev, 1, TrapRequest, LiquidType, 1, Date + Levels("081E00", 1.5f, 12.5f, 2.5f)
                + Device.Tag(CellTag.CELL_TAG_OID, "55") + Device.Tag(SensorStartupTag.SENSOR_STARTUP_TAG_OID, startup));

            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServer")))
            {
                // Serial 1 without the last-frame bit: readings (12.5 is out of range and dropped,
                // the next one keeps its own time), the start-up report, no reply.
                Send(client, first);
                // Waits until the start-up message arrives, then takes the single data message
                // among all the lines read.
                List<JObject> messages = Messages(kafka, dev, m => (string)m["mType"] == "Startup");
                JObject data = messages.Single(m => (string)m["mType"] == "Data");
                Assert.Equal("[{\"level\":1.5,\"uptime\":\"20240105083000\"},{\"level\":2.5,\"uptime\":\"20240105090000\"}]",
                    data["mBody"]["datas"].ToString(Newtonsoft.Json.Formatting.None));
                // Cell tag value 55 hex is 85.
                Assert.Equal(85, (int)data["mBody"]["cell"]);
                JObject started = messages.Single(m => (string)m["mType"] == "Startup");
                Assert.Equal(("861234567890123", "89860012345678901234"), ((string)started["mBody"]["imei"], (string)started["mBody"]["iccid"]));

                // The same serial again within the minute is dropped.
                long log = Device.End(Device.Log("RaldezaServer"));
                Send(client, first);
                Assert.Contains(Device.Lines(Device.Log("RaldezaServer"), log, l => l.Contains("该数据已缓存")), l => l.Contains("该数据已缓存"));

                // Serial 3, the last frame: its readings, channel two's state 2, and the reply (the
                // first frame read, so serial 1 got none) with serials 1 and 3 in the mask.
                Send(client, Device.Frame(dev, 1, TrapRequest, LiquidType | LastFrame, 3, Date + Levels("091E00", 3.5f)
                    + Device.Tag(SensorException1Tag.SENSOR_EXCEPTION1_TAG_OID, "02")));
                // Reply byte 10 echoes the frame's second Frame argument, byte 13 is response op
                // 06, and byte 14 is the type with bit 0x80 set.
                byte[] reply = Device.ReadFrame(client);
                Assert.Equal(new byte[] { 0x01, 0x06, 0x87 }, new[] { reply[10], reply[13], reply[14] });
                // The mask at bytes 34 and 35 sets bit n-1 for serial n: serials 1 and 3 give
                // 0x0001 | 0x0004 = 0x0005.
                Assert.Equal("0005", Device.Hex(reply.Skip(34).Take(2).ToArray()));

                // After the reply the mask starts empty: serial 1 is taken again.
                Send(client, Device.Frame(dev, 1, TrapRequest, LiquidType | LastFrame, 1, Date + Levels("0A0000", 4.5f)));
                Assert.Equal("0001", Device.Hex(Device.ReadFrame(client).Skip(34).Take(2).ToArray()));

                // Reading stops once the 10:00:00 reading of the last frame (collect time 0A 00
                // 00) is in.
                messages = Messages(kafka, dev, m => m.ToString().Contains("20240105100000"));
                // Sent twice, the 08:30 reading is still published once; 09:30 comes from the
                // serial-3 frame with collect time 09 1E 00.
                Assert.Single(messages, m => m.ToString().Contains("20240105083000"));
                Assert.Single(messages, m => m.ToString().Contains("20240105093000"));
                // Exception tag value 02 yields exactly one event type.
                Assert.Equal(new[] { "LiquidUltrasonicError" }, messages.Single(m => (string)m["mType"] == "Event")["mBody"]["eventType"].Select(e => (string)e));
            }
        }

        [Fact]
        public void CellularRoute_IsAnsweredOverTheSameConnection_AndATruncatedTagKeepsTheTagsBeforeIt()
        {
            const string dev = "1100000000A2";
            long kafka = Device.End(Device.KafkaOut);
            long log = Device.End(Device.Log("RaldezaServer"));
            // The last tag stops after its OID and length.
            string truncated = CellTag.CELL_TAG_OID + "0001";

            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServer")))
            {
                // Frames with route byte 3 are answered on this same socket, and the truncated
                // cell tag after the levels must not cost the readings parsed before it.
                Send(client, Device.Frame(dev, 3, TrapRequest, LiquidType | LastFrame, 1, Date + Levels("0B0000", 5.5f) + truncated));
                byte[] reply = Device.ReadFrame(client);
                Assert.Equal(dev, Device.Hex(reply.Skip(4).Take(6).ToArray()));
                Assert.Equal(new byte[] { 0x03, 0x06, 0x87 }, new[] { reply[10], reply[13], reply[14] });
            }

            JObject data = Messages(kafka, dev, m => (string)m["mType"] == "Data").Single();
            // Collect time 0B 00 00 is 11:00:00, the time of the only sample.
            Assert.Equal("20240105110000", (string)data["mBody"]["datas"][0]["uptime"]);
            Assert.Equal(5.5f, (float)data["mBody"]["datas"][0]["level"]);
            // The error log line quotes the hex of the truncated tag, starting from its OID.
            Assert.Contains(Device.Lines(Device.Log("RaldezaServer"), log, l => l.Contains("ERROR TAG解析错误：" + truncated)),
                l => l.Contains("ERROR TAG解析错误：" + truncated));
        }

        [Fact]
        public void FrameThroughTheTelecomPlatform_IsForwardedAndAnsweredThroughThePlatform()
        {
            const string dev = "1100000000A3";
            string deviceId = Guid.NewGuid().ToString();
            long kafka = Device.End(Device.KafkaOut), telecom = Device.End(Device.TelecomOut);
            // The liquid frame goes in through the lamp server's telecom entry, so its reply is
            // read from the platform output rather than from the socket.
            byte[] post = Device.TelecomPost(deviceId, Device.Frame(dev, 3, TrapRequest, LiquidType | LastFrame, 1, Date + Levels("0C0000", 6.5f)));

            using (TcpClient client = Device.Connect(fixture.Port("LampServer")))
            {
                client.GetStream().Write(post, 0, post.Length);
                byte[] reply = LampTests.Command(telecom, deviceId);
                Assert.Equal(new byte[] { 0x03, 0x06, 0x87 }, new[] { reply[10], reply[13], reply[14] });
            }
            // The 12:00:00 time comes from collect time 0C 00 00.
            Assert.Equal("20240105120000", (string)Messages(kafka, dev, m => (string)m["mType"] == "Data").Single()["mBody"]["datas"][0]["uptime"]);
        }

        /// <summary>
        /// A level upload tag: business type 0x03, 15 minutes apart, from the collect time hh mm ss (hex bytes).
        /// </summary>
        private static string Levels(string collectTime, params float[] levels)
        {
            // Each level adds its Device.Float hex after the 3-byte time, so n levels give n
            // samples 15 minutes apart.
            return Device.Tag(UploadTag.UPLOAD_TAG_OID, "03" + "000F" + collectTime + string.Concat(levels.Select(Device.Float)));
        }

        private static void Send(TcpClient client, byte[] frame)
        {
            client.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The device's messages on the broker since the given end, once one matches.
        /// </summary>
        private static List<JObject> Messages(long from, string dev, Func<JObject, bool> until)
        {
            // Each line is the topic, a tab and the JSON, so parsing starts after the first tab.
            Func<string, JObject> parse = line => JObject.Parse(line.Substring(line.IndexOf('\t') + 1));
            Func<string, bool> mine = line => line.StartsWith("SensorHub\t") && line.Contains("\"devCode\":\"" + dev + "\"");
            // until is tried only on this device's lines, and the returned list keeps every line
            // of this device that was read, not just the match.
            return Device.Lines(Device.KafkaOut, from, line => mine(line) && until(parse(line))).Where(mine).Select(parse).ToList();
        }
    }
}
