// A plain stand-in for the telecom NB-IoT platform's northbound HTTP API, written for
// SensorHub's tests and local runs. It implements only what SensorHub calls:
//   POST /iocm/app/sec/v1.1.0/login              (form appId=..&secret=..) -> 200 token JSON, else 401
//   POST /iocm/app/cmd/v1.4.0/deviceCommands     (Authorization: Bearer <token>) -> 201, else 401
// Anything else -> 404. Each accepted command is printed and appended to <outputFile> as one line:
//   <deviceId>\t<serviceId>\t<method>\t<Value para>
// Usage: TelecomPlatform <port> <appId> <secret> <outputFile>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

static class TelecomPlatform
{
    static string appId, secret;
    static StreamWriter output;
    static readonly object outputLock = new object();
    static readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

    static int Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: TelecomPlatform <port> <appId> <secret> <outputFile>");
            return 2;
        }
        appId = args[1];
        secret = args[2];
        output = new StreamWriter(new FileStream(args[3], FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.Error.WriteLine("telecom stand-in listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            Task.Run(() => Handle(ctx));
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        int status = 404;
        string body = "{\"error_code\":\"NOT_FOUND\"}";
        try
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string text;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            if (ctx.Request.HttpMethod == "POST" && path == "/iocm/app/sec/v1.1.0/login")
                (status, body) = Login(text);
            else if (ctx.Request.HttpMethod == "POST" && path == "/iocm/app/cmd/v1.4.0/deviceCommands")
                (status, body) = Command(ctx.Request.Headers["Authorization"], text);
        }
        catch (Exception e)
        {
            status = 400;
            body = JsonSerializer.Serialize(new { error_code = "BAD_REQUEST", error_desc = e.Message });
        }
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception) { /* client went away */ }
    }

    static (int, string) Login(string form)
    {
        string gotId = null, gotSecret = null;
        foreach (string pair in form.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
            string value = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            if (key == "appId") gotId = value;
            else if (key == "secret") gotSecret = value;
        }
        if (gotId != appId || gotSecret != secret)
            return (401, "{\"error_code\":\"UNAUTHORIZED\",\"error_desc\":\"wrong appId or secret\"}");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Tokens stay valid until the process exits, unlike the platform, where a token lapses
        // after the expiresIn it was issued with; here the 3600 is never enforced, and the refresh
        // token is not kept, so it can't be used.
        tokens[token] = true;
        return (200, JsonSerializer.Serialize(new
        {
            accessToken = token,
            tokenType = "bearer",
            refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            expiresIn = 3600,
            scope = "default",
        }));
    }

    static (int, string) Command(string authorization, string json)
    {
        const string prefix = "Bearer ";
        if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !tokens.ContainsKey(authorization.Substring(prefix.Length).Trim()))
            return (401, "{\"error_code\":\"UNAUTHORIZED\",\"error_desc\":\"invalid access token\"}");
        JsonNode root = JsonNode.Parse(json);
        string deviceId = (string)root?["deviceId"];
        JsonNode command = root?["command"];
        string serviceId = (string)command?["serviceId"];
        string method = (string)command?["method"];
        string value = command?["paras"]?["Value"]?.ToString();
        string line = deviceId + "\t" + serviceId + "\t" + method + "\t" + value;
        lock (outputLock)
        {
            Console.WriteLine(line);
            output.WriteLine(line);
            output.Flush();
        }
        // The command is only written to the output line and never passed on to a device, as the
        // platform would do; the reply is fixed apart from the random commandId and the echoed
        // deviceId.
        return (201, JsonSerializer.Serialize(new
        {
            commandId = Guid.NewGuid().ToString("N"),
            deviceId = deviceId,
            status = "DEFAULT",
        }));
    }
}
