/*
 * Unit-checks the protocol pieces without a running server. It covers RaldezaReceiveFilter
 * splitting a device frame into parameters, Common's tag parser and operation lookups, the telecom
 * filter's good and broken-CRC paths, and a TEA round trip. Frames are built with Device.Frame and
 * Device.TelecomPost, as in the server tests.
 */
using System.Text;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SuperSocket.SocketBase.Protocol;
using Xunit;

namespace SensorHub.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void DeviceFrame_ThroughRaldezaReceiveFilter_GivesCommandAndTags()
        {
            string tags = Device.Tag(SystemDateTag.SYSTEM_DATE_TAG_OID, "180C1F")
                + Device.Tag(UploadTag.UPLOAD_TAG_OID, "03" + "000F" + "081E00" + Device.Float(1.5f) + Device.Float(2.25f))
                + Device.Tag(CellTag.CELL_TAG_OID, "55")
                + Device.Tag(SensorException0Tag.SENSOR_EXCEPTION0_TAG_OID, "0201");
            // Type 0x87 is the liquid type with the last-frame bit, and the filter keys it as
            // Liquid.
            byte[] frame = Device.Frame("110000000001", 0x01, 0x05, 0x87, 0x03, tags);

            // The whole frame is given at once, so rest 0 means nothing is left over.
            StringRequestInfo request = new RaldezaReceiveFilter().Filter(frame, 0, frame.Length, false, out int rest);

            Assert.Equal(0, rest);
            Assert.Equal("Liquid", request.Key);
            // The length field counts the 12 bytes from devcode to serial plus the tag bytes, at
            // two hex characters per byte.
            string length = (12 + tags.Length / 2).ToString("X4");
            // The parameters hold the fields in frame order, with op and type joined as 0587, and
            // 433 is added for route byte 01.
            Assert.Equal(new[] { "A3", "20", length, "110000000001", "01", "0001", "0587", "03", tags, "433" }, request.Parameters);
            List<Tag> list = Common.getTags(request.Parameters[8], null);
            Assert.Equal("TrapRequest", Common.getOpeTypeByPdu(request.Parameters[6]));
            // TrapRequest is answered with op 06, while TrapResponse maps to byte.MaxValue.
            Assert.Equal(0x06, Common.getRespOperType("TrapRequest", true));
            Assert.Equal(byte.MaxValue, Common.getRespOperType("TrapResponse", true));

            Assert.Equal("2024-12-31", Assert.IsType<SystemDateTag>(list[0]).CollectDate);
            UploadTag upload = Assert.IsType<UploadTag>(list[1]);
            // Collect time 08 1E 00 becomes 08:30:00, and Len 8 covers the two 4-byte samples,
            // which are kept as raw hex.
            Assert.Equal((3, 15, "08:30:00", 8, Device.Float(1.5f) + Device.Float(2.25f)),
                (upload.BizType, upload.CollectInter, upload.CollectTime, upload.Len, upload.DataValue));
            Assert.Equal(0x55, Assert.IsType<CellTag>(list[2]).Cell);
            SensorException0Tag exception = Assert.IsType<SensorException0Tag>(list[3]);
            Assert.Equal(2, exception.state);
            // Value 0201 gives states 2 then 1, and state 2.
            Assert.Equal(new[] { 2, 1 }, exception.states);
        }

        [Fact]
        public void TelecomReceiveFilter_DecryptsAGoodPacketAndNamesABrokenCrc()
        {
            string tags = Device.Tag(CellTag.CELL_TAG_OID, "42");
            byte[] frame = Device.Frame("710000000001", 0x03, 0x05, 0x10, 0x01, tags);
            byte[] post = Device.TelecomPost("dev-1", frame);

            // Type 0x10 keys as Lamp; after the eight frame fields come the tags and the
            // platform's device ID.
            StringRequestInfo good = new SensorHub.LampNB.TelecomReceiveFilter().Filter(post, 0, post.Length, false, out int rest);
            Assert.Equal("Lamp", good.Key);
            Assert.Equal(new[] { tags, "dev-1" }, good.Parameters.Skip(8));

            string text = Encoding.UTF8.GetString(post);
            string value = text.Split("\"Value\":\"")[1].Split('"')[0];
            byte[] packet = Convert.FromBase64String(value);
            // Flipping the last byte breaks only the CRC, so the filter returns a CRCError request
            // carrying Telecom and the packet hex.
            packet[packet.Length - 1] ^= 0xFF;
            byte[] broken = Encoding.UTF8.GetBytes(text.Replace(value, Convert.ToBase64String(packet)));

            StringRequestInfo error = new SensorHub.LampNB.TelecomReceiveFilter().Filter(broken, 0, broken.Length, false, out rest);
            Assert.Equal("CRCError", error.Key);
            Assert.Equal(new[] { "Telecom", Device.Hex(packet) }, error.Parameters);
        }

        [Fact]
        public void Tea_RoundTripsSixteenBytes()
        {
            byte[] plain = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] data = (byte[])plain.Clone();

            // Encryption works in place; both 8-byte halves must change, and decryption must then
            // restore all 16 bytes.
            TEA.encrypt(ref data, data.Length);
            Assert.NotEqual(plain.Take(8), data.Take(8));
            Assert.NotEqual(plain.Skip(8), data.Skip(8));
            TEA.decrypt(ref data, data.Length);

            Assert.Equal(plain, data);
        }
    }
}
