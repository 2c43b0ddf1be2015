/*
 * Calls Common's message helpers directly and checks the JSON they produce in the Kafka output,
 * along with a Redis publish and read through RedisHelper. Each test gets a live RaldezaSession.
 * The constructor sends one frame as a concentrator and waits for the reply, then looks up the
 * session ID the server stored for that concentrator. The session is passed into sendMessage and
 * kafkaProduce, and Dispose closes the TCP client after each test.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SensorHub.Liquid;
using SensorHub.Servers;
using SensorHub.Servers.JsonFormat;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// Sharing the servers collection means these tests run against the same running servers as the
    /// other server tests and not in parallel with them.
    /// </summary>
    [Collection("servers")]
    public class MessageTests : IDisposable
    {
        private readonly TcpClient client;
        private readonly RaldezaSession session;

        /// <summary>
        /// A concentrator session of the running RaldezaServer, for the messages' log lines.
        /// </summary>
        public MessageTests(ServerFixture fixture)
        {
            string hub = "0000000000E1";
            client = Device.Connect(fixture.Port("RaldezaServer"));
            // An empty tag string is enough for the server to answer and record the concentrator.
            client.GetStream().Write(Device.Frame(hub, 0x01, 0x05, 0x05, 0x01, ""));
            // Reading the reply before the lookup makes sure the frame has been handled, so the
            // map already holds the concentrator.
            Device.ReadFrame(client);
            session = ((RaldezaServer)fixture.Bootstrap.GetServerByName("RaldezaServer")).GetSessionByID(Common.concentratorWithSessionIdMap[hub]);
        }

        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>
        /// The messages to the topic for the device; producing has waited for their delivery.
        /// </summary>
        private static List<JObject> Messages(long from, string topic, string devCode)
        {
            // The topic prefix and the devCode together pick out this test's messages; the JSON
            // starts after the topic and its tab.
            Func<string, bool> match = line => line.StartsWith(topic + "\t") && line.Contains("\"devCode\":\"" + devCode + "\"");
            return Device.Lines(Device.KafkaOut, from, match).Where(match).Select(line => JObject.Parse(line.Substring(topic.Length + 1))).ToList();
        }

        [Fact]
        public void SendMessage_SendsOneEventOfTheAlarmsAndOneDataMessageOfTheReadings()
        {
            long end = Device.End(Device.KafkaOut);
            var alarms = new List<string> { "LiquidPressureFail", "LiquidUltrasonicError" };
            var datas = new List<DatasJson> { new LiquidDatasJson("20261214080000", 1.5f), new LiquidDatasJson("20261214081500", 2.5f) };

            // The arguments after the device code are cell 80, pci 101, rsrp -90 and snr 12, as
            // asserted on the data body; the last list is empty.
            Common.sendMessage(session, "Liquid", "1100000000E1", 80, 101, -90, 12, alarms, datas, new List<string>());

            List<JObject> messages = Messages(end, KafkaUtils.TOPIC, "1100000000E1");
            // The alarms give one Event, which comes before the single Data message carrying both
            // readings.
            Assert.Equal(new[] { "Event", "Data" }, messages.Select(m => (string)m["mType"]));
            Assert.All(messages, m => Assert.Equal("Liquid", (string)m["devType"]));
            // logTime must be exactly fourteen digits.
            Assert.All(messages, m => Assert.Matches("^\\d{14}$", (string)m["mBody"]["logTime"]));
            JToken eventBody = messages[0]["mBody"], dataBody = messages[1]["mBody"];
            Assert.Equal("LiquidEvent", (string)eventBody["bType"]);
            Assert.Equal(alarms, eventBody["eventType"].Values<string>());
            Assert.Equal("LiquidData", (string)dataBody["bType"]);
            Assert.Equal((80, 101, -90, 12), ((int)dataBody["cell"], (int)dataBody["pci"], (int)dataBody["rsrp"], (int)dataBody["snr"]));
            Assert.Equal(new[] { 1.5, 2.5 }, dataBody["datas"].Select(d => (double)d["level"]));
            Assert.Equal("20261214081500", (string)dataBody["datas"][1]["uptime"]);
        }

        [Fact]
        public void KafkaProduce_PutsLoopStatesInTheDataBodyOnlyWhenGiven()
        {
            long end = Device.End(Device.KafkaOut);
            var datas = new List<DatasJson> { new LiquidDatasJson("20261214080000", 1.5f) };
            var loopStates = new List<State> { new State { state = 1 }, new State { state = 0 } };

            // The first call passes loop states and the second passes null; the network values are
            // null in both calls.
            Common.kafkaProduce(session, "LampNB", "7100000000E1", -1, null, null, null, null, datas, null, loopStates);
            Common.kafkaProduce(session, "LampNB", "7100000000E2", -1, null, null, null, null, datas, null, null);

            JToken withStates = Messages(end, "LampNB", "7100000000E1").Single()["mBody"];
            Assert.Equal(new[] { 1, 0 }, withStates["loopStates"].Select(s => (int)s["state"]));
            JObject withoutStates = (JObject)Messages(end, "LampNB", "7100000000E2").Single()["mBody"];
            // A null loop-state list and a null pci leave their keys out entirely instead of
            // writing null.
            Assert.False(withoutStates.ContainsKey("loopStates"));
            Assert.False(withoutStates.ContainsKey("pci"));
        }

        [Fact]
        public void RedisHelper_PublishesAPlainStringUnchangedAndReadsAMissingKeyAsEmpty()
        {
            var redis = new RedisHelper(0);
            string channel = "test-" + Guid.NewGuid();
            var received = new BlockingCollection<string>();
            // Subscribing before publishing is needed, because Redis pub/sub does not keep a
            // message for later subscribers.
            redis.Subscribe(channel, (c, message) => received.Add(message));

            // The message contains a comma and quotes, and it must come back with no extra
            // quoting.
            redis.Publish(channel, "110000000001,\"plain\"");

            // Waits up to 5000 ms for the handler to run.
            Assert.True(received.TryTake(out string got, 5000));
            Assert.Equal("110000000001,\"plain\"", got);
            // A missing key reads as null or empty, and either result is accepted.
            Assert.True(string.IsNullOrEmpty(redis.StringGet("missing-" + Guid.NewGuid())));
        }
    }
}
