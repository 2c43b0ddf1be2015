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
            string file = Path.Combine(Directory.GetCurrentDirectory(), "E:\\ak.txt");
            long end = Device.End(file);
            byte[] frame = CodeUtils.String2ByteArray("A320000C0102030405060708090A0B0C");

            using (TcpClient client = Device.Connect(fixture.Port("RaldezaServerTest")))
            {
                client.GetStream().Write(frame, 0, 3);
                Thread.Sleep(300);
                client.GetStream().Write(frame, 3, frame.Length - 3);
                Assert.Contains(Device.Hex(frame), Device.Lines(file, end, line => line == Device.Hex(frame)));
            }
        }
    }
}
