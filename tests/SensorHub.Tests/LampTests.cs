/*
 * Drives the lamp servers end to end over TCP. A device frame is wrapped in a telecom-platform
 * POST to LampServer, and the test then reads the published JSON from the Kafka output and the
 * reply frame from the platform output. Device.End records where each output ends before a step,
 * so Device.Lines only looks at lines written after that point. Command decodes the platform's
 * record of a downlink frame, and LiquidTests reuses it. Config and query lines go to
 * LampConfigServer as JSON text ended by CRLF.
 */
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Utility;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// NB-IoT lamps: reports posted by the telecom platform to LampServer, and configs sent
    /// through LampConfigServer, both answered through the telecom platform stand-in.
    /// </summary>
    [Collection("servers")]
    public class LampTests
    {
        private readonly ServerFixture fixture;

        public LampTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds an upload tag: business type as one hex byte, interval 000F (15), collect time
        /// 08:00:00, then the two samples' float hex; as asserted below, first ends up in datas[0]
        /// and second in datas[1].
        /// </summary>
        private static string Upload(int bizType, float first, float second)
        {
            return Device.Tag(UploadTag.UPLOAD_TAG_OID, bizType.ToString("X2") + "000F" + "080000" + Device.Float(first) + Device.Float(second));
        }

        /// <summary>
        /// Posts to LampServer and returns what it answers before closing.
        /// </summary>
        private string Post(byte[] post)
        {
            // Reads once into a 256-byte buffer, so only the start of a longer answer comes back;
            // the status line is all the tests check.
            using (TcpClient client = Device.Connect(fixture.Port("LampServer")))
            {
                client.GetStream().Write(post, 0, post.Length);
                byte[] buffer = new byte[256];
                int read = client.GetStream().Read(buffer, 0, buffer.Length);
                return Encoding.ASCII.GetString(buffer, 0, read);
            }
        }

        /// <summary>
        /// The frame the stand-in received for a telecom device: base64, CRC checked, the part
        /// after the 16-byte header TEA-decrypted.
        /// </summary>
        internal static byte[] Command(long from, string deviceId)
        {
            // Waits for this device's line in the platform output and requires exactly one; fields
            // are tab-separated, with the command kind in field 1 and the base64 packet in field
            // 3.
            string line = Device.Lines(Device.TelecomOut, from, l => l.StartsWith(deviceId + "\t")).Single(l => l.StartsWith(deviceId + "\t"));
            string[] fields = line.Split('\t');
            Assert.Equal("Config", fields[1]);
            byte[] packet = Convert.FromBase64String(fields[3]);
            // The last two bytes are the CRC: Common.CRC of the bare frame must give back the
            // whole packet, frame plus CRC.
            byte[] frame = packet.Take(packet.Length - 2).ToArray();
            Assert.Equal(Common.CRC(frame), packet);
            // Only the part after the 16-byte header is encrypted: mark 2, length 2, devcode 6,
            // one byte from Frame's second argument, two devcode bytes, op, type and serial.
            byte[] body = frame.Skip(16).ToArray();
            // TEA.decrypt works in place on the array passed by ref; the header is then put back
            // in front so callers can index the frame as it was sent.
            TEA.decrypt(ref body, body.Length);
            return frame.Take(16).Concat(body).ToArray();
        }

        [Fact]
        public void LampReportIsPublishedAndAnsweredThroughThePlatform()
        {
            // pci 0101 is 257, rsrp FFA6 read as a signed 16-bit value is -90, and snr 000A is 10,
            // as asserted below; the exception tag value 0102 becomes loop states 1 and 2.
            string tags = Upload(14, 0.5f, 0.75f) + Upload(15, 220.5f, 221.5f) + Device.Tag(SensorException0Tag.SENSOR_EXCEPTION0_TAG_OID, "0102")
                + Upload(22, 100f, 101f) + Upload(23, 10f, 11f) + Upload(27, 1000f, 1001f) + Upload(28, 50f, 51f)
                + Device.Tag(PCITag.PCI_TAG_OID, "0101") + Device.Tag(RSRPTag.RSRP_TAG_OID, "FFA6") + Device.Tag(SNRTag.SNR_TAG_OID, "000A");
            // Type 0x10 publishes to topic LampNB and 0x11 to LamphouseNB, and each bType is the
            // topic plus Data.
            foreach (var (devCode, devType, topic) in new[] { ("7100000000C1", 0x10, "LampNB"), ("7200000000C1", 0x11, "LamphouseNB") })
            {
                string deviceId = Guid.NewGuid().ToString();
                // Ends are taken inside the loop so each pass only sees its own output.
                long kafka = Device.End(Device.KafkaOut), telecom = Device.End(Device.TelecomOut);

                // A fresh device ID per pass lets Command pick out this pass's downlink.
                string answer = Post(Device.TelecomPost(deviceId, Device.Frame(devCode, 3, 0x05, devType, 1, tags)));
                Assert.StartsWith("HTTP/1.1 200 OK", answer);

                string line = Device.Lines(Device.KafkaOut, kafka, l => l.Contains(devCode)).Single(l => l.Contains(devCode));
                Assert.StartsWith(topic + "\t", line);
                JObject message = JObject.Parse(line.Substring(topic.Length + 1));
                Assert.Equal("Data", (string)message["mType"]);
                JObject body = (JObject)message["mBody"];
                Assert.Equal(topic + "Data", (string)body["bType"]);
                Assert.Equal(257, (int)body["pci"]);
                Assert.Equal(-90, (int)body["rsrp"]);
                Assert.Equal(10, (int)body["snr"]);
                Assert.Equal(new[] { 1, 2 }, body["loopStates"].Select(s => (int)s["state"]));
                JArray datas = (JArray)body["datas"];
                Assert.Equal(2, datas.Count);
                // Business types 14, 15, 22, 23, 27 and 28 map in that order to the fields listed;
                // datas[1] holds each second sample, and state is 0.
                Assert.Equal(new[] { 0.75f, 221.5f, 101f, 11f, 1001f, 51f, 0f },
                    new[] { "electricity", "voltage", "activePower", "reactivePower", "activeEnergy", "reactiveEnergy", "state" }.Select(k => (float)datas[1][k]));

                byte[] reply = Command(telecom, deviceId);
                // Reply bytes 4 to 14 are the devcode, 03, the devcode's last two bytes, response
                // op 06 and the device type with bit 0x80 set, so 0x10 gives 90.
                Assert.Equal(devCode + "03" + devCode.Substring(8, 4) + "06" + (devType | 0x80).ToString("X2"), Device.Hex(reply.Skip(4).Take(11).ToArray()));
            }
        }

        [Fact]
        public void MeasurementWithFewerSamplesThanVoltage_IsLeftOutOfTheLaterRecords()
        {
            const string devCode = "7100000000C4";
            long kafka = Device.End(Device.KafkaOut);
            string electricity = Device.Tag(UploadTag.UPLOAD_TAG_OID, "0E" + "000F" + "080000" + Device.Float(0.5f));

            // Voltage carries two samples but electricity only one, so the second record has no
            // electricity key and reads as null.
            Post(Device.TelecomPost(Guid.NewGuid().ToString(), Device.Frame(devCode, 3, 0x05, 0x10, 1, Upload(15, 220.5f, 221.5f) + electricity)));

            string line = Device.Lines(Device.KafkaOut, kafka, l => l.Contains(devCode)).Single(l => l.Contains(devCode));
            JArray datas = (JArray)JObject.Parse(line.Substring("LampNB\t".Length))["mBody"]["datas"];
            Assert.Equal(new float?[] { 0.5f, null }, datas.Select(d => (float?)d["electricity"]));
            Assert.Equal(new[] { 220.5f, 221.5f }, datas.Select(d => (float)d["voltage"]));
        }

        [Fact]
        public void BadCrcIsLoggedAndNothingIsPublished()
        {
            string deviceId = Guid.NewGuid().ToString();
            long kafka = Device.End(Device.KafkaOut), log = Device.End(Device.Log("LampServer"));
            // The post is rebuilt with the same packet but with its last CRC byte flipped, so only
            // the CRC check can fail.
            string post = Encoding.UTF8.GetString(Device.TelecomPost(deviceId, Device.Frame("7100000000C2", 3, 0x05, 0x10, 1, Upload(15, 220f, 221f))));
            string value = post.Split("\"Value\":\"")[1].Split('"')[0];
            byte[] packet = Convert.FromBase64String(value);
            packet[packet.Length - 1] ^= 0xFF;

            using (TcpClient client = Device.Connect(fixture.Port("LampServer")))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(post.Replace(value, Convert.ToBase64String(packet)));
                client.GetStream().Write(bytes, 0, bytes.Length);
                List<string> lines = Device.Lines(Device.Log("LampServer"), log, l => l.Contains("Unknown request: CRCError"));
                // The error line names the request key, the source Telecom and the packet hex,
                // which begins with the A320 mark.
                Assert.Contains(lines, l => l.Contains("Unknown request: CRCError, Telecom,A320") && l.Contains("7100000000C2"));
            }
            // The one-second wait gives a wrongly published message time to appear before the
            // absence check.
            Thread.Sleep(1000);
            Assert.DoesNotContain(Device.Lines(Device.KafkaOut, kafka, l => false, 0), l => l.Contains("7100000000C2"));
        }

        [Fact]
        public void ConfigAndQueryLinesAreSentThroughThePlatform()
        {
            string deviceId = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
            long telecom = Device.End(Device.TelecomOut), log = Device.End(Device.Log("LampConfigServer"));
            string config = "{\"collectCycle\":30,\"elecMaxAlarm\":{\"channel1\":\"1.5\"}}";
            using (TcpClient client = Device.Connect(fixture.Port("LampConfigServer")))
            {
                // Config is a JSON string inside the JSON line, not a nested object.
                byte[] line = Encoding.UTF8.GetBytes(new JObject { ["teleDeviceId"] = deviceId, ["devcode"] = "7100000000C3", ["config"] = config }.ToString(Newtonsoft.Json.Formatting.None) + "\r\n");
                client.GetStream().Write(line, 0, line.Length);
                byte[] frame = Command(telecom, deviceId);
                // Length 0x1E is 30: the 12 bytes from devcode to serial plus 18 bytes of tags. Op
                // 03 and type 0x90, which is 0x10 with bit 0x80, open the downlink.
                Assert.Equal("A320001E" + "7100000000C3" + "0300C3" + "0390" + "01", Device.Hex(frame.Take(16).ToArray()));
                // collectCycle 30 becomes 001E, and channel1's string 1.5 is sent as a float; each
                // tag is a 4-byte OID, a 2-byte length and the value, so the two tags take 8 plus
                // 10 bytes.
                Assert.Equal(Device.Tag("10000105", "001E") + Device.Tag("10000901", Device.Float(1.5f)), Device.Hex(frame.Skip(16).Take(18).ToArray()));

                telecom = Device.End(Device.TelecomOut);
                line = Encoding.UTF8.GetBytes("{\"teleDeviceId\":\"" + other + "\",\"devcode\":\"7200000000C3\",\"query\":\"\"}\r\n");
                client.GetStream().Write(line, 0, line.Length);
                // A query for type 0x11 gives length 0x10, the 12 bytes from devcode to serial
                // plus one 4-byte item, and type byte 0x91.
                Assert.Equal("A32000107200000000C30300C301910120000001", Device.Hex(Command(telecom, other).Take(20).ToArray()));

                telecom = Device.End(Device.TelecomOut);
                // A line with neither config nor query only gets logged, and nothing is sent for
                // that device.
                line = Encoding.UTF8.GetBytes("{\"teleDeviceId\":\"" + deviceId + "\",\"devcode\":\"7100000000C3\"}\r\n");
                client.GetStream().Write(line, 0, line.Length);
                Assert.Contains(Device.Lines(Device.Log("LampConfigServer"), log, l => l.Contains("无效的下发信息")), l => l.Contains("无效的下发信息"));
            }
            Thread.Sleep(1000);
            Assert.DoesNotContain(Device.Lines(Device.TelecomOut, telecom, l => false, 0), l => l.Contains(deviceId));
        }
    }
}
