/*
 * Checks the app servers that the shared ServerFixture starts: all six must accept a TCP
 * connection, and RaldezaServerTest must log an "Unknown request" line for each frame it gets and
 * write that frame as one hex line to its output file. The frame tests first note the current end
 * of the output file and the log, and then read only what follows. They wait on the log before
 * reading the file.
 */
using System.Net.Sockets;
using SensorHub.Utility;
using Xunit;

namespace SensorHub.Tests
{
    [Collection("servers")]
    public class BootstrapTests
    {
        private readonly ServerFixture fixture;

        public BootstrapTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EveryConfiguredServerAcceptsConnections()
        {
            Assert.Equal(6, fixture.Bootstrap.AppServers.Count());
            foreach (var server in fixture.Bootstrap.AppServers)
            {
                using (TcpClient client = Device.Connect(server.Port))
                {
                    Assert.True(client.Connected, server.Name);
                }
            }
        }

        [Fact]
        public void RaldezaServerTest_WritesAFrameSplitInsideItsLengthAsOneHexLine()
        {
            // Path.Combine drops the current directory when the second path is rooted, as
            // E:\ak.txt is on Windows, so file is just that path.
            string file = Path.Combine(Directory.GetCurrentDirectory(), "E:\\ak.txt"), log = Device.Log("RaldezaServerTest");
            long end = Device.End(file), logEnd = Device.End(log);
            byte[] frame = CodeUtils.String2ByteArray("A320000C0102030405060708090A0B0C");

            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServerTest")))
            {
                // Three bytes go first and the rest follows after 300 ms, so the server most
                // likely reads the frame in two parts, split inside its length.
                client.GetStream().Write(frame, 0, 3);
                Thread.Sleep(300);
                client.GetStream().Write(frame, 3, frame.Length - 3);
                // The file is read once the frame is handled: a reader here shares what the
                // program's writer opens exclusively.
                Device.Lines(log, logEnd, line => line.Contains("Unknown request: " + Device.Hex(frame)));
                Assert.Contains(Device.Hex(frame), Device.Lines(file, end, line => true, 0));
            }
        }

        [Fact]
        public void RaldezaServerTest_KeepsTheFramesOfSessionsWritingAtOnce()
        {
            string file = Path.Combine(Directory.GetCurrentDirectory(), "E:\\ak.txt"), log = Device.Log("RaldezaServerTest");
            long end = Device.End(file), logEnd = Device.End(log);
            // There are 800 distinct seven-byte frames, each ending in a four-hex-digit counter;
            // client k writes frames 100k to 100k+99 as one buffer, and all eight clients write at
            // the same time.
            string[] frames = Enumerable.Range(0, 800).Select(i => "A3200003EE" + i.ToString("X4")).ToArray();
            List<TcpClient> clients = Enumerable.Range(0, 8).Select(k => Device.Connect(fixture.Port("RaldezaServerTest"))).ToList();

            Parallel.For(0, 8, k => clients[k].GetStream().Write(CodeUtils.String2ByteArray(string.Concat(frames.Skip(k * 100).Take(100)))));

            // Waits up to 10 s for 800 Unknown-request log lines, one per frame, before the file
            // is read.
            SpinWait.SpinUntil(() => Device.Lines(log, logEnd, line => true, 0).Count(line => line.Contains("Unknown request: A3200003EE")) == frames.Length, 10000);
            // Except leaves every frame that isn't found as a whole line, so two sessions' bytes
            // mixed into one line fail the test.
            Assert.Empty(frames.Except(Device.Lines(file, end, line => true, 0)));
            clients.ForEach(client => client.Close());
        }
    }
}
