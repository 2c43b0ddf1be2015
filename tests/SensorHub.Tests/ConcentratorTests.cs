using System.Net.Sockets;
using System.Text;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// Concentrator heartbeats and firmware upgrades through RaldezaServer.
    /// </summary>
    [Collection("servers")]
    public class ConcentratorTests
    {
        private const int TrapRequest = 0x05, GetRequest = 0x01, ConcentratorType = 0x05;

        /// <summary>
        /// The newest update file, CON_V1.1: the bytes 0 to 19.
        /// </summary>
        private static readonly byte[] Firmware = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();

        private readonly ServerFixture fixture;
        private readonly string folder;

        public ConcentratorTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // The folder as the program builds it: install folder + \Update\Concentrator (on Linux
            // the backslashes are part of the folder's name).
            folder = AppContext.BaseDirectory.TrimEnd('/', '\\') + "\\Update\\Concentrator";
            Directory.CreateDirectory(folder);
            // A one-byte older version that must not be taken for the newest file.
            File.WriteAllBytes(Path.Combine(folder, "CON_V1.0"), new byte[] { 0xEE });
            File.WriteAllBytes(Path.Combine(folder, "CON_V1.1"), Firmware);
        }

        [Fact]
        public void Heartbeat_IsAnsweredAndAnnounced_AndGetRequestReadsTheNewestFile()
        {
            const string hub = "0000000000A1";
            ManualResetEventSlim published = new ManualResetEventSlim();
            // Subscribes before the heartbeat is sent so that the publish cannot be missed.
            new RedisHelper(0).Subscribe("Config", (channel, message) => { if (message == hub) published.Set(); });
            long kafka = Device.End(Device.KafkaOut);

            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServer")))
            {
                byte[] reply = Send(client, Device.Frame(hub, 1, TrapRequest, ConcentratorType, 1, ""));
                // Bytes 13-14 give the reply's operation and type. The operation is the request's
                // plus one (05 becomes 06, 01 becomes 02), and 0x85 is type 05 with the top bit
                // set.
                Assert.Equal(new byte[] { 0x06, 0x85 }, reply.Skip(13).Take(2));
                // Bytes 4-9 echo the 6-byte hub code.
                Assert.Equal(hub, Device.Hex(reply.Skip(4).Take(6).ToArray()));
                Assert.True(published.Wait(10000), "Config did not receive the hub");
                Assert.True(Device.Lines(Device.KafkaOut, kafka, IsOnline(hub)).Any(IsOnline(hub)), "no ConcentratorOnline event");

                // 8 bytes from offset 4, then from offset 16 only the 4 that remain.
                byte[] piece = Send(client, Device.Frame(hub, 1, GetRequest, ConcentratorType, 2, Offset(4) + Size(8)));
                Assert.Equal(new byte[] { 0x02, 0x85 }, piece.Skip(13).Take(2));
                Assert.Equal(Device.Tag(OffsetTag.FILE_DATA_TAG_OID, Device.Hex(Firmware.Skip(4).Take(8).ToArray())), TagArea(piece));
                piece = Send(client, Device.Frame(hub, 1, GetRequest, ConcentratorType, 3, Offset(16) + Size(8)));
                // Only bytes 16 to 19 remain, so the reply carries 4 bytes although 8 were asked
                // for.
                Assert.Equal(Device.Tag(OffsetTag.FILE_DATA_TAG_OID, Device.Hex(Firmware.Skip(16).ToArray())), TagArea(piece));
            }
        }

        [Fact]
        public void Heartbeat_WithAnOlderVersion_IsOfferedTheFile_WithTheSameVersion_GetsThePlainReply()
        {
            const string hub = "0000000000A2";
            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServer")))
            {
                byte[] update = Send(client, Device.Frame(hub, 1, TrapRequest, ConcentratorType, 1, Version("CON_V1.0")));
                Assert.Equal(Device.Tag(SizeTag.SIZE_TAG_OID, "00000014") + Device.Tag(SizeTag.FILE_CRC_TAG_OID, Device.Hex(Common.getCRC(Firmware))),
                    TagArea(update));

                byte[] plain = Send(client, Device.Frame(hub, 1, TrapRequest, ConcentratorType, 2, Version("CON_V1.1")));
                // 38 bytes in all, 36 of them before the CRC.
                Assert.Equal(36, plain.Length - 2);
                Assert.Equal(RaldezaSender.RECEIVED_SERIAL_TAG_OID + "00020000", TagArea(plain));
            }
        }

        [Fact]
        public void Heartbeat_WithAVersion_WhileNoUpdateFileLies_GetsThePlainReply()
        {
            // xUnit builds a new instance for each test, so the constructor writes both files
            // again before the other tests run.
            Array.ForEach(Directory.GetFiles(folder), File.Delete);
            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServer")))
            {
                byte[] plain = Send(client, Device.Frame("0000000000A3", 1, TrapRequest, ConcentratorType, 1, Version("CON_V1.0")));
                Assert.Equal(RaldezaSender.RECEIVED_SERIAL_TAG_OID + "00020000", TagArea(plain));
            }
        }

        private static Func<string, bool> IsOnline(string hub)
        {
            // Matches substrings, so the order of the JSON fields does not matter.
            return line => line.Contains("\"devCode\":\"" + hub + "\"") && line.Contains("\"bType\":\"ConcentratorOnline\"") && line.Contains("\"mType\":\"Event\"");
        }

        /// <summary>
        /// Sends a frame and reads the reply, checking its CRC.
        /// </summary>
        private static byte[] Send(TcpClient client, byte[] frame)
        {
            client.GetStream().Write(frame, 0, frame.Length);
            byte[] reply = Device.ReadFrame(client);
            // Common.CRC is expected to return its input with the two CRC bytes appended. This
            // equals the reply only when the reply's last two bytes match.
            Assert.Equal(Common.CRC(reply.Take(reply.Length - 2).ToArray()), reply);
            return reply;
        }

        /// <summary>
        /// The tags after the header and the system-time tag (bytes 16-27), as hex.
        /// </summary>
        private static string TagArea(byte[] reply)
        {
            // Skips 16 header bytes and the 12-byte time tag, and drops the 2 CRC bytes. A 38-byte
            // reply leaves 8 bytes.
            return Device.Hex(reply.Skip(28).Take(reply.Length - 30).ToArray());
        }

        private static string Version(string text)
        {
            return Device.Tag(SoftwareVersionTag.SOFTWARE_VERSION_TAG_OID, Device.Hex(Encoding.ASCII.GetBytes(text)));
        }

        private static string Offset(uint offset)
        {
            // X8 gives four big-endian bytes; for example, 16 becomes 00000010.
            return Device.Tag(OffsetTag.OFFSET_TAG_OID, offset.ToString("X8"));
        }

        private static string Size(uint size)
        {
            return Device.Tag(SizeTag.SIZE_TAG_OID, size.ToString("X8"));
        }
    }
}
