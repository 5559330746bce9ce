/*
 * Listens on a loopback port the OS picks and answers one HTTP/1.1 request per TCP connection.
 * Each request is either upgraded to a WebSocket and handed to the Socket callback with its path,
 * or its body is read and answered from the Http callback, falling back to a built-in sign-in.
 * Accept loops in the background and starts Serve per connection, and Serve records each request
 * line and the latest headers under a lock. The sign-in route stores the user and public key that
 * Challenge later hashes. The file also holds a fixture that shares one PlatformStandIn and
 * extension methods that bound how long a task may take.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudDesktop.Client.Tests;

/// <summary>
/// A tiny HTTP/1.1 and WebSocket server on 127.0.0.1 for peers the stand-in cannot play, one request
/// per connection. Mono's HttpListener cannot accept WebSockets, so the upgrade is answered here and
/// Mono's WebSocket.CreateFromStream (present at run time, absent from net48's reference assemblies)
/// wraps the stream. Routes Http leaves unanswered (null) sign a PlatformClient in, remembering its
/// user and public key so that Challenge builds texts it accepts.
/// </summary>
sealed class TestWebSocketServer : IDisposable
{
    internal const string Token = "test-token";
    /// <summary>
    /// CreateFromStream is called with the stream, true for the server side, no subprotocol and a
    /// zero keep-alive interval.
    /// </summary>
    static readonly MethodInfo FromStream = typeof(WebSocket).GetMethod("CreateFromStream", [typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan)])!;
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Api reads from LocalEndpoint after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Connections are kept so Dispose can close them, which ends reads still pending in Serve.
    /// </summary>
    readonly List<TcpClient> clients = [];
    readonly List<string> requests = [];
    /// <summary>
    /// Replaced by each request, so it holds only the newest request's headers.
    /// </summary>
    internal Dictionary<string, string> LastHeaders = [];
    internal string User = "", PublicKey = "";
    /// <summary>
    /// Returning null hands the request to SignIn; the default does so for every path.
    /// </summary>
    internal Func<string, string, (int Status, string Body)?> Http = (_, _) => null;
    /// <summary>
    /// The socket is disposed once this returns, so the default closes each upgraded connection at
    /// once.
    /// </summary>
    internal Func<WebSocket, string, Task> Socket = (_, _) => Task.CompletedTask;

    public TestWebSocketServer() { listener.Start(); _ = Accept(); }
    internal string Api => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api";
    /// <summary>Request lines so far, as "POST /api/client/connect".</summary>
    internal string[] Seen() { lock (requests) return [.. requests]; }

    internal async Task<ClientWebSocket> Connect()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(Api.Replace("http:", "ws:")), default);
        return socket;
    }

    internal string Challenge(string purpose, string id, string context) =>
        string.Join("\n", "BM_DEVICE_V1", purpose, id, Sha(User), context, Sha(PublicKey), "0");

    internal static string Sha(string text) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();

    internal static Task Send(WebSocket socket, object value) =>
        socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(value)), WebSocketMessageType.Text, true, default);

    /// <summary>One whole message; Close also when the connection dropped.</summary>
    internal static async Task<(WebSocketMessageType Type, byte[] Data)> Next(WebSocket socket)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            return (result.MessageType, message.ToArray());
        }
        catch (Exception error) when (error is WebSocketException or IOException or ObjectDisposedException) { return (WebSocketMessageType.Close, []); }
    }

    internal static async Task<JsonElement> Json(WebSocket socket) => JsonDocument.Parse((await Next(socket)).Data).RootElement;
    internal static async Task Drain(WebSocket socket) { while ((await Next(socket)).Type != WebSocketMessageType.Close) { } }

    internal static async Task<byte[]> Bytes(Stream stream, int count)
    {
        var bytes = new byte[count];
        // ReadAsync may return fewer bytes than asked, so the loop continues; a zero read means
        // the stream ended before count bytes.
        for (int read = 0, n; read < count; read += n) if ((n = await stream.ReadAsync(bytes, read, count - read)) == 0) throw new EndOfStreamException();
        return bytes;
    }

    static async Task<string> Line(Stream stream)
    {
        var line = new List<byte>();
        // Bytes are read one at a time so nothing past the line is consumed, since a body or
        // WebSocket frames follow on the same stream.
        for (var next = await Bytes(stream, 1); next[0] != '\n'; next = await Bytes(stream, 1)) line.Add(next[0]);
        return Encoding.UTF8.GetString([.. line]).TrimEnd('\r');
    }

    static Task Write(Stream stream, string text) { var bytes = Encoding.UTF8.GetBytes(text); return stream.WriteAsync(bytes, 0, bytes.Length); }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            // Stop in Dispose makes the pending accept throw, which ends the loop.
            try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
            lock (clients) clients.Add(client);
            _ = Serve(client);
        }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var lines = new List<string>();
            for (var line = await Line(stream); line.Length > 0; line = await Line(stream)) lines.Add(line);
            // A header is split at its first colon, with names matched case-insensitively; a
            // repeated header name makes ToDictionary throw, and the catch then drops the
            // connection without a reply.
            var headers = lines.Skip(1).ToDictionary(line => line.Substring(0, line.IndexOf(':')), line => line.Substring(line.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            // "POST /api/client/connect HTTP/1.1" gives "/api/client/connect", any query string
            // included.
            var path = lines[0].Split(' ')[1];
            lock (requests) { requests.Add(lines[0].Substring(0, lines[0].LastIndexOf(' '))); LastHeaders = headers; }
            if (headers.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                // The accept value is the base64 SHA-1 of the client's key plus the WebSocket
                // handshake's fixed GUID.
                var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await Write(stream, $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                using var socket = (WebSocket)FromStream.Invoke(null, [stream, true, null, TimeSpan.Zero])!;
                await Socket(socket, path);
                return;
            }
            // Clients waiting on Expect send their body only after 100 Continue.
            if (headers.ContainsKey("Expect")) await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            var body = new List<byte>();
            if (headers.TryGetValue("Content-Length", out var length)) body.AddRange(await Bytes(stream, int.Parse(length)));
            else if (headers.ContainsKey("Transfer-Encoding"))
                for (int size; (size = Convert.ToInt32((await Line(stream)).Split(';')[0], 16)) > 0; await Line(stream)) body.AddRange(await Bytes(stream, size));
            // Http is asked first; only a null result falls through to SignIn.
            var (status, reply) = Http(path, Encoding.UTF8.GetString([.. body])) ?? SignIn(path, [.. body]);
            // Content-Length counts UTF-8 bytes rather than characters; Connection: close matches
            // the one request per connection.
            await Write(stream, $"HTTP/1.1 {status} Status\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(reply)}\r\nConnection: close\r\n\r\n{reply}");
        }
        catch (Exception) { }
    }

    (int, string) SignIn(string path, byte[] body)
    {
        // Every connection query gets the same epoch, 7.
        if (path == "/api/client/connection") return (200, "{\"connectionEpoch\":7}");
        if (path != "/api/client/account-login") return (404, "{\"err\":\"not-found\"}");
        var login = JsonDocument.Parse(body).RootElement;
        (User, PublicKey) = (login.GetProperty("user").GetString()!, login.GetProperty("publicKey").GetString()!);
        return (200, $"{{\"token\":\"{Token}\"}}");
    }

    public void Dispose()
    {
        listener.Stop();
        lock (clients) foreach (var client in clients) client.Dispose();
    }
}

/// <summary>One platform stand-in shared by the tests of a class.</summary>
public sealed class SharedStandIn : IDisposable
{
    public PlatformStandIn StandIn { get; } = new();
    public void Dispose() => StandIn.Dispose();
}

static class TestWaits
{
    /// <summary>Fails with TimeoutException instead of hanging.</summary>
    internal static async Task<T> Within<T>(this Task<T> task, int seconds = 30) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) == task ? await task : throw new TimeoutException($"Not done within {seconds} s");

    /// <summary>
    /// GetResult rethrows the task's own exception instead of an AggregateException; on timeout the
    /// underlying task keeps running.
    /// </summary>
    internal static Task Within(this Task task, int seconds = 30) => task.ContinueWith(done => { done.GetAwaiter().GetResult(); return 0; }).Within(seconds);
}
