// A small stand-in for a Kafka broker, written for SensorHub's tests and local runs.
// It speaks just enough of the Kafka wire protocol for a librdkafka producer:
// ApiVersions, Metadata and Produce (RecordBatch v2, uncompressed). It is a single
// broker (node 0 on 127.0.0.1:<port>) where every topic exists with one partition 0.
// Each produced record is printed as "topic<TAB>value" to stdout and appended to a file.
// Usage: KafkaBroker <port> <outputFile>
using System.Net;
using System.Net.Sockets;
using System.Text;
using KafkaBroker;

const short ApiProduce = 0, ApiFetch = 1, ApiMetadata = 3, ApiApiVersions = 18;
const short ErrNone = 0, ErrUnsupportedVersion = 35, ErrUnsupportedCompression = 76, ErrInvalidRecord = 87;
// (key, min, max): the only APIs and versions this broker implements; all use non-flexible
// encodings except ApiVersions v3, whose response header is v0 anyway. Fetch v4 is listed only
// because librdkafka enables RecordBatch v2 (its MsgVer2 feature) only if the broker has both
// Produce v3 and Fetch v4; a Fetch request gets an empty answer (no data).
(short Key, short Min, short Max)[] supported =
    [(ApiProduce, 3, 3), (ApiFetch, 4, 4), (ApiMetadata, 1, 4), (ApiApiVersions, 0, 3)];

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: KafkaBroker <port> <outputFile>");
    return 2;
}
var outLock = new object();
var output = new StreamWriter(new FileStream(args[1], FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
    new UTF8Encoding(false)) { AutoFlush = true };
var offsets = new Dictionary<string, long>(); // topic -> next offset (partition 0); guarded by outLock

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.Error.WriteLine($"KafkaBroker listening on 127.0.0.1:{port}, writing to {args[1]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    try
    {
        using (client)
        using (var stream = client.GetStream())
        {
            client.NoDelay = true;
            var sizeBuf = new byte[4];
            while (true)
            {
                if (!ReadFully(stream, sizeBuf)) return;
                int size = new WireReader(sizeBuf).Int32();
                if (size < 8 || size > 100 * 1024 * 1024) return;
                var req = new byte[size];
                if (!ReadFully(stream, req)) return;
                var r = new WireReader(req);
                short apiKey = r.Int16(), apiVersion = r.Int16();
                int correlationId = r.Int32();
                r.NullableString(); // client_id
                byte[]? body = apiKey switch
                {
                    ApiApiVersions => ApiVersions(apiVersion),
                    ApiMetadata when apiVersion is >= 1 and <= 4 => Metadata(r, apiVersion),
                    ApiProduce when apiVersion == 3 => Produce(r),
                    ApiFetch when apiVersion == 4 => new WireWriter().Int32(0).Int32(0).ToArray(), // throttle, no topics
                    _ => throw new NotSupportedException($"api key {apiKey} v{apiVersion}"),
                };
                if (body == null) continue; // acks=0: no response
                // All responses use header v0 (just the correlation id): no flexible versions are
                // advertised apart from ApiVersions v3, whose response header is always v0.
                var resp = new WireWriter().Int32(4 + body.Length).Int32(correlationId).ToArray();
                stream.Write(resp);
                stream.Write(body);
            }
        }
    }
    catch (Exception e) when (e is IOException or SocketException or FormatException
                                  or NotSupportedException or OverflowException)
    {
        Console.Error.WriteLine($"KafkaBroker: closing connection: {e.Message}");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"KafkaBroker: closing connection after unexpected error: {e}");
    }
}

static bool ReadFully(NetworkStream s, byte[] buf)
{
    for (int got = 0, n; got < buf.Length; got += n)
        if ((n = s.Read(buf, got, buf.Length - got)) == 0) return false;
    return true;
}

byte[] ApiVersions(short version)
{
    var w = new WireWriter();
    if (version > 3)
    {
        // Unsupported: v0 body with UNSUPPORTED_VERSION and the supported list (KIP-511),
        // so the client retries with a version it shares with us.
        w.Int16(ErrUnsupportedVersion).Int32(supported.Length);
        foreach (var (k, min, max) in supported) w.Int16(k).Int16(min).Int16(max);
        return w.ToArray();
    }
    w.Int16(ErrNone);
    if (version >= 3) w.UVarInt((uint)supported.Length + 1); else w.Int32(supported.Length);
    foreach (var (k, min, max) in supported)
    {
        w.Int16(k).Int16(min).Int16(max);
        if (version >= 3) w.UVarInt(0); // tagged fields
    }
    if (version >= 1) w.Int32(0); // throttle_time_ms
    if (version >= 3) w.UVarInt(0); // tagged fields
    return w.ToArray();
}

byte[] Metadata(WireReader r, short version)
{
    int n = r.Int32(); // -1 (null) = all topics
    var topics = new List<string>();
    for (int i = 0; i < n; i++) topics.Add(r.String());
    lock (outLock)
    {
        foreach (var t in topics) offsets.TryAdd(t, 0);
        if (n <= 0) topics.AddRange(offsets.Keys);
    }
    var w = new WireWriter();
    if (version >= 3) w.Int32(0); // throttle_time_ms
    w.Int32(1).Int32(0).String("127.0.0.1").Int32(port).String(null); // brokers: node 0, rack null
    if (version >= 2) w.String("sensorhub-stub"); // cluster_id
    w.Int32(0); // controller_id
    w.Int32(topics.Count);
    foreach (var t in topics)
    {
        w.Int16(ErrNone).String(t).Int8(0); // error, name, is_internal
        w.Int32(1).Int16(ErrNone).Int32(0).Int32(0); // one partition: error, index 0, leader 0
        w.Int32(1).Int32(0).Int32(1).Int32(0); // replicas [0], isr [0]
    }
    return w.ToArray();
}

byte[]? Produce(WireReader r)
{
    r.NullableString(); // transactional_id
    short acks = r.Int16();
    r.Int32(); // timeout_ms
    var results = new List<(string Topic, List<(int Partition, short Error, long BaseOffset)> Parts)>();
    int nTopics = r.Int32();
    for (int i = 0; i < nTopics; i++)
    {
        string topic = r.String();
        var parts = new List<(int, short, long)>();
        int nParts = r.Int32();
        for (int j = 0; j < nParts; j++)
        {
            int partition = r.Int32();
            int len = r.Int32();
            var records = len < 0 ? null : r.Sub(len);
            short err = ErrNone;
            var values = new List<(int OffsetDelta, string Value)>();
            try { if (records != null) ReadBatches(records, values); }
            catch (NotSupportedException) { err = ErrUnsupportedCompression; }
            catch (Exception e) when (e is FormatException or OverflowException) { err = ErrInvalidRecord; }
            long baseOffset = -1;
            if (err == ErrNone)
                lock (outLock)
                {
                    baseOffset = offsets.GetValueOrDefault(topic);
                    long next = baseOffset;
                    foreach (var (delta, value) in values)
                    {
                        var line = $"{topic}\t{value}";
                        Console.Out.WriteLine(line);
                        output.WriteLine(line);
                        next = Math.Max(next, baseOffset + delta + 1);
                    }
                    Console.Out.Flush();
                    offsets[topic] = next;
                }
            parts.Add((partition, err, baseOffset));
        }
        results.Add((topic, parts));
    }
    if (acks == 0) return null;
    var w = new WireWriter().Int32(results.Count);
    foreach (var (topic, parts) in results)
    {
        w.String(topic).Int32(parts.Count);
        foreach (var (p, err, off) in parts) w.Int32(p).Int16(err).Int64(off).Int64(-1); // log_append_time -1
    }
    w.Int32(0); // throttle_time_ms
    return w.ToArray();
}

// Parses one or more RecordBatch v2 structures; adds (offset delta from the first batch, value).
static void ReadBatches(WireReader r, List<(int, string)> values)
{
    int deltaBase = 0;
    while (!r.AtEnd)
    {
        r.Int64(); // base_offset
        var b = r.Sub(r.Int32()); // batch_length: rest of the batch
        b.Int32(); // partition_leader_epoch
        if (b.Int8() != 2) throw new FormatException("only RecordBatch magic 2 is supported");
        b.Int32(); // crc
        short attributes = b.Int16();
        if ((attributes & 0x07) != 0) throw new NotSupportedException("compressed batch");
        int lastOffsetDelta = b.Int32();
        b.Int64(); b.Int64(); // base_timestamp, max_timestamp
        b.Int64(); b.Int16(); b.Int32(); // producer_id, producer_epoch, base_sequence
        int count = b.Int32();
        for (int i = 0; i < count; i++)
        {
            var rec = b.Sub(b.VarInt());
            rec.Int8(); // attributes
            rec.VarLong(); // timestamp_delta
            int offsetDelta = rec.VarInt();
            rec.Bytes(rec.VarInt()); // key
            var value = rec.Bytes(rec.VarInt());
            values.Add((deltaBase + offsetDelta, value == null ? "" : Encoding.UTF8.GetString(value)));
            // headers follow; not needed
        }
        deltaBase += lastOffsetDelta + 1;
    }
}
