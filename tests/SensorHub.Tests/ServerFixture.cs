using System.Net.Sockets;
using System.Text;
using SensorHub.Servers;
using SensorHub.Utility;
using SuperSocket.SocketBase;
using SuperSocket.SocketEngine;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// Starts every server App.config lists, once for all tests, as Program does.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public IBootstrap Bootstrap { get; } = BootstrapFactory.CreateBootstrap();

        public ServerFixture()
        {
            Assert.True(Bootstrap.Initialize());
            Assert.Equal(StartResult.Success, Bootstrap.Start());
        }

        public int Port(string server)
        {
            return Bootstrap.AppServers.Single(s => s.Name == server).Port;
        }

        public void Dispose()
        {
            Bootstrap.Stop();
        }
    }

    [CollectionDefinition("servers")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Builds device frames and reads what the program and the stand-ins write.
    /// </summary>
    public static class Device
    {
        private static readonly string Run = Environment.GetEnvironmentVariable("SENSORHUB_RUN") ?? "/tmp/sensorhub";
        public static readonly string KafkaOut = Path.Combine(Run, "kafka.out");
        public static readonly string TelecomOut = Path.Combine(Run, "telecom.out");

        public static string Log(string server)
        {
            return Path.Combine(AppContext.BaseDirectory, "Logs", server + ".log");
        }

        public static string Tag(string oid, string valueHex)
        {
            return oid + (valueHex.Length / 2).ToString("X4") + valueHex;
        }

        public static string Float(float value)
        {
            return Hex(BitConverter.GetBytes(value));
        }

        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// A device frame with its CRC: A3 20, length, device code, route, code bytes 4-5, operation
        /// type, device type, serial, tags.
        /// </summary>
        public static byte[] Frame(string devCode, int route, int opType, int devType, int serial, string tags)
        {
            string hex = "A320" + (12 + tags.Length / 2).ToString("X4") + devCode + route.ToString("X2")
                + devCode.Substring(8, 4) + opType.ToString("X2") + devType.ToString("X2") + serial.ToString("X2") + tags;
            return Common.CRC(CodeUtils.String2ByteArray(hex));
        }

        /// <summary>
        /// The telecom platform's POST of a device frame: the part after the 16-byte header
        /// TEA-encrypted, the CRC swapped in, base64 as the Value.
        /// </summary>
        public static byte[] TelecomPost(string deviceId, byte[] frameWithCrc)
        {
            byte[] body = new byte[(frameWithCrc.Length - 18 + 7) / 8 * 8];
            Array.Copy(frameWithCrc, 16, body, 0, frameWithCrc.Length - 18);
            TEA.encrypt(ref body, body.Length);
            byte[] packet = Common.CRC(frameWithCrc.Take(16).Concat(body).ToArray());
            string json = "{\"notifyType\":\"deviceDataChanged\",\"deviceId\":\"" + deviceId + "\",\"service\":{\"serviceId\":\"Lamp\",\"data\":{\"Value\":\""
                + Convert.ToBase64String(packet) + "\"},\"eventTime\":\"20261214T080000Z\"}}";
            return Encoding.UTF8.GetBytes("POST /notify HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: "
                + json.Length + "\r\n\r\n" + json);
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = new TcpClient("127.0.0.1", port);
            client.ReceiveTimeout = 15000;
            return client;
        }

        /// <summary>
        /// Reads one frame sent by the program: header, length, body and CRC.
        /// </summary>
        public static byte[] ReadFrame(TcpClient client)
        {
            byte[] head = ReadExactly(client.GetStream(), 4);
            return head.Concat(ReadExactly(client.GetStream(), head[2] * 256 + head[3] + 2)).ToArray();
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public static long End(string file)
        {
            return File.Exists(file) ? new FileInfo(file).Length : 0;
        }

        /// <summary>
        /// The lines written to the file after the given end, once one of them matches, or after
        /// the timeout.
        /// </summary>
        public static List<string> Lines(string file, long from, Func<string, bool> until, int timeoutMs = 20000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                List<string> lines = new List<string>();
                if (File.Exists(file))
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Position = Math.Min(from, stream.Length);
                        lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
                    }
                }
                if (lines.Any(until) || DateTime.Now > deadline)
                {
                    return lines;
                }
                Thread.Sleep(100);
            }
        }
    }
}
