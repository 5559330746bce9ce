// Stand-in for the company's cloud-desktop platform: a plain, small working replacement written from
// the client's calls (src/PlatformClient.cs, src/MainForm.cs, src/NativeRelay.cs). It serves the HTTP
// routes and the two WebSockets (main and short route) that NativeRelay and NativePathSelection use.
// data.json (or the file named by CD_PLATFORM_DATA) is read at start; later changes stay in memory.
using System.Buffers.Text;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudDesktop.Platform;

static class Program
{
    const string NavigationCookie = "__Host-CDNavigation";
    const int Lifetime = 120;

    static async Task<int> Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var urls = builder.Configuration["urls"];
        if (string.IsNullOrEmpty(urls)) builder.WebHost.UseUrls(urls = "http://127.0.0.1:5080");
        if (urls.Split(';').Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
        {
            Console.Error.WriteLine("Only http://127.0.0.1:<port> addresses are allowed.");
            return 1;
        }
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = 65536);
        var path = Environment.GetEnvironmentVariable("CD_PLATFORM_DATA") is { Length: > 0 } custom ? custom : Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true })!;

        // All state below is guarded by gate.
        var gate = new Lock();
        var navigations = new Dictionary<string, string>();
        var sessions = new Dictionary<string, Session>();
        var challenges = new Dictionary<string, Challenge>();
        var tickets = new Dictionary<string, Grant>();
        var permits = new Dictionary<string, Grant>();
        var attachments = new Dictionary<string, (Session Session, Conn Main)>();
        var desktop = new RemoteDesktop();

        static IResult Err(int status, string id) => Results.Json(new { err = id }, statusCode: status);
        static string Random() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static long Epoch(Account account) => (long)account.Desktop["connectionEpoch"]!;
        static bool Flag(Account account, string name) => (bool)account.Desktop[name]!;
        static string? Str(JsonElement body, string name) =>
            body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        static async Task<JsonElement?> ReadBody(HttpContext context)
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
                return body.ValueKind == JsonValueKind.Object ? body : null;
            }
            catch (Exception error) when (error is JsonException or BadHttpRequestException) { return null; }
        }

        // The seven-line text PlatformClient.Sign checks: tag, purpose, id, user hash, context, key hash, expiry.
        Challenge Issue(Session session, string purpose, string context, string? ticket = null)
        {
            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            long expiry = Now() + Lifetime;
            var text = string.Join('\n', "BM_DEVICE_V1", purpose, id, Hash(session.Account.User), context, Hash(session.PublicKey), expiry);
            return new Challenge(id, session, purpose, text, Epoch(session.Account), expiry, ticket);
        }
        bool Verify(Challenge challenge, string? signature)
        {
            try
            {
                return signature is not null && challenge.Session.Key.VerifyData(Encoding.UTF8.GetBytes(challenge.Text),
                    Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (FormatException) { return false; }
        }
        // Removes a stored challenge of this session and checks it; null means it was valid and correctly signed.
        IResult? TakeChallenge(Session session, JsonElement body, string purpose, string? ticket)
        {
            if (Str(body, "challengeId") is not { } id || !challenges.TryGetValue(id, out var challenge) || challenge.Session != session)
                return Err(403, "challenge-invalid");
            challenges.Remove(id);
            if (challenge.Purpose != purpose || challenge.Ticket != ticket || challenge.Expiry < Now()) return Err(403, "challenge-invalid");
            if (challenge.Epoch != Epoch(session.Account)) return Err(409, "restart-assignment-changed");
            return Verify(challenge, Str(body, "signature")) ? null : Err(403, "signature-invalid");
        }
        Grant? FindTicket(Session session, string? ticket) =>
            ticket is not null && tickets.TryGetValue(ticket, out var grant) && grant.Session == session && grant.Expiry >= Now() ? grant : null;
        void Revoke(IEnumerable<Conn> sockets)
        {
            foreach (var socket in sockets.ToList()) _ = Task.Run(() => socket.Close(WebSocketCloseStatus.PolicyViolation, "AUTHORIZATION_REVOKED"));
        }
        void End(Session session)
        {
            session.Ended = true;
            sessions.Remove(session.Token);
            Revoke(session.Sockets);
        }
        // Bearer routes: the token is checked first, then a POST body must be a JSON object.
        RequestDelegate Authed(Func<Session, JsonElement, HttpContext, IResult> handle) => async context =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            var body = HttpMethods.IsPost(context.Request.Method) ? await ReadBody(context) : default(JsonElement);
            IResult result;
            lock (gate)
            {
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header[7..], out var session)) result = Err(401, "unauthorized");
                else if (body is not { } json) result = Err(400, "bad-request");
                else
                {
                    try { result = handle(session, json, context); }
                    catch (Exception error) when (error is InvalidOperationException or FormatException) { result = Err(400, "bad-request"); }
                }
            }
            await result.ExecuteAsync(context);
        };
        IResult Permit(HttpContext context, Session session, JsonElement body, bool native)
        {
            var account = session.Account;
            if (native && !Flag(account, "nativeRdpAvailable")) return Err(403, "native-rdp-disabled");
            if (Flag(account, "locked")) return Err(423, "desktop-locked");
            if ((string?)account.Desktop["cloud"] != "RUNNING" || account.Desktop["control"] is not null) return Err(409, "desktop-not-running");
            var ticket = Str(body, "ticket");
            if (FindTicket(session, ticket) is not { } grant) return Err(403, "ticket-invalid");
            if (TakeChallenge(session, body, "VALIDATE", ticket) is { } error) return error;
            tickets.Remove(ticket!);
            long epoch = Epoch(account);
            if (grant.Epoch != epoch) return Err(409, "restart-assignment-changed");
            var permit = Random();
            permits[permit] = new Grant(session, epoch, Now() + Lifetime, account.ShortPath);
            return account.ShortPath
                ? Results.Json(new { permit, epoch, shortPath = new { url = $"ws://127.0.0.1:{context.Connection.LocalPort}/api/client/native-short", version = 1 } })
                : Results.Json(new { permit, epoch });
        }

        var app = builder.Build();
        app.UseWebSockets();
        // Every reply under /api has a JSON body, including unknown routes and wrong methods.
        app.Use(async (context, next) =>
        {
            await next();
            if (context.Request.Path.StartsWithSegments("/api") && !context.Response.HasStarted && context.Response.StatusCode is 404 or 405)
                await context.Response.WriteAsJsonAsync(new { err = context.Response.StatusCode == 404 ? "not-found" : "method-not-allowed" });
        });

        app.MapGet("/api/health", () => Results.Json(new { ok = true }));

        app.MapPost("/api/public/navigation/verify", (Func<HttpContext, Task<IResult>>)(async context =>
        {
            var term = await ReadBody(context) is { } body ? Str(body, "term")?.Trim() : null;
            var company = data.Companies.FirstOrDefault(company => term is not null && company.Passphrases.Contains(term));
            if (company is null) return Results.Json(new { outcome = "SEARCH" });
            var id = Random();
            lock (gate) navigations[id] = company.Name;
            // No Secure attribute on plain http, or the client's CookieContainer would not send it back.
            context.Response.Headers.Append("Set-Cookie", $"{NavigationCookie}={id}; Path=/; HttpOnly; SameSite=Strict{(context.Request.IsHttps ? "; Secure" : "")}");
            return Results.Json(new { outcome = "HIT" });
        }));

        app.MapPost("/api/client/account-login", (Func<HttpContext, Task<IResult>>)(async context =>
        {
            var body = await ReadBody(context);
            lock (gate)
            {
                if (context.Request.Cookies[NavigationCookie] is not { } navigation || !navigations.TryGetValue(navigation, out var company))
                    return Err(403, "navigation-required");
                if (body is not { } json || Str(json, "user") is not { } user || Str(json, "pass") is not { } pass || Str(json, "publicKey") is not { } publicKey)
                    return Err(400, "bad-request");
                var account = data.Accounts.FirstOrDefault(account => account.User == user);
                if (account is null) return Err(401, "invalid-credentials");
                if (account.Failures >= 5) return Err(423, "login-locked");
                if (account.Password != pass) return ++account.Failures >= 5 ? Err(423, "login-locked") : Err(401, "invalid-credentials");
                account.Failures = 0;
                if (account.Company != company) return Err(403, "navigation-company-mismatch");
                var key = ECDsa.Create();
                try
                {
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                    if (key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new CryptographicException();
                }
                catch (Exception error) when (error is FormatException or CryptographicException)
                {
                    key.Dispose();
                    return Err(400, "invalid-public-key");
                }
                var token = Random();
                sessions[token] = new Session(token, account, publicKey, key);
                return Results.Json(new { token });
            }
        }));

        app.MapGet("/api/client/connection", Authed((session, _, _) => Results.Json(session.Account.Desktop.DeepClone())));

        app.MapPost("/api/client/password", Authed((session, body, _) =>
        {
            var account = session.Account;
            var replacement = Str(body, "newPass");
            if (!Flag(account, "selfPasswordChange")) return Err(403, "password-change-disabled");
            if (Str(body, "currentPass") != account.Password) return Err(400, "current-password-invalid");
            if (replacement is null || replacement.Length is < 8 or > 128) return Err(400, "password-length");
            if (replacement == account.Password) return Err(400, "password-unchanged");
            account.Password = replacement;
            End(session);
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/client/device-challenge", Authed((session, body, _) =>
        {
            var purpose = Str(body, "purpose");
            var ticket = Str(body, "ticket");
            var signingContext = Hash(session.Token) + ":" + Epoch(session.Account);
            if (purpose == "VALIDATE")
            {
                if (FindTicket(session, ticket) is null) return Err(403, "ticket-invalid");
                signingContext += ":" + Hash(ticket!);
            }
            else if (purpose != "CONNECT") return Err(400, "bad-request");
            var challenge = Issue(session, purpose, signingContext, purpose == "VALIDATE" ? ticket : null);
            challenges[challenge.Id] = challenge;
            return Results.Json(new { challengeId = challenge.Id, challenge = challenge.Text });
        }));

        app.MapPost("/api/client/connect", Authed((session, body, _) =>
        {
            if (TakeChallenge(session, body, "CONNECT", null) is { } error) return error;
            var ticket = Random();
            tickets[ticket] = new Grant(session, Epoch(session.Account), Now() + Lifetime);
            return Results.Json(new { ticket });
        }));

        app.MapPost("/api/client/native-permit", Authed((session, body, context) => Permit(context, session, body, true)));
        app.MapPost("/api/client/gateway-permit", Authed((session, body, context) => Permit(context, session, body, false)));

        app.MapPost("/api/client/restart", Authed((session, body, context) =>
        {
            var account = session.Account;
            var record = account.Desktop;
            if (!body.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True) return Err(400, "restart-confirmation-required");
            if (Str(body, "desktopId") != (string?)record["desktopId"] || !body.TryGetProperty("epoch", out var epoch) || epoch.ValueKind != JsonValueKind.Number || !epoch.TryGetInt64(out var value) || value != Epoch(account))
                return Err(409, "restart-assignment-changed");
            if (!Flag(account, "canRestart")) return Err(403, "restart-disabled");
            if (Flag(account, "locked")) return Err(423, "desktop-locked");
            if ((string?)record["cloud"] != "RUNNING" || record["control"] is not null) return Err(409, "desktop-not-running");
            record["control"] = new JsonObject { ["action"] = "EMPLOYEE_RESTART", ["phase"] = "REQUESTED" };
            // The desktop goes away, so every tunnel to it ends.
            Revoke(sessions.Values.Where(other => other.Account == account).SelectMany(other => other.Sockets));
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                lock (gate) record["control"]!["phase"] = "WAITING";
                await Task.Delay(2000);
                lock (gate)
                {
                    record["control"] = null;
                    record["connectionEpoch"] = Epoch(account) + 1;
                }
            });
            return Results.Json(new { phase = "REQUESTED" });
        }));

        app.MapPost("/api/client/logout", Authed((session, _, _) =>
        {
            End(session);
            return Results.Json(new { ok = true });
        }));

        // Reads messages until one of the given type arrives; probes before it are echoed when allowed.
        static async Task<JsonElement> Expect(Conn conn, string type, bool probes)
        {
            while (true)
            {
                var message = await conn.Next() ?? throw new OperationCanceledException();
                if (probes && message.Type == "probe")
                {
                    message.Json.GetProperty("sequence").GetInt64();
                    await conn.Send(message.Data, WebSocketMessageType.Text);
                    continue;
                }
                if (message.Type != type) throw new CloseException("PROTOCOL_ERROR");
                return message.Json;
            }
        }
        // After the handshake: binary frames go to the tunnel (if any), heartbeats are echoed unchanged,
        // and file-transfer state is acknowledged on the short route.
        static async Task Serve(Conn conn, bool fileControl)
        {
            if (conn.Tunnel is not null) _ = conn.Pump(conn.Tunnel);
            bool paused = false;
            while (await conn.Next() is { } message)
            {
                if (message.Type is null)
                {
                    if (conn.Tunnel is null) throw new CloseException("PROTOCOL_ERROR");
                    await conn.Tunnel.WriteAsync(message.Data, conn.Stop.Token);
                }
                else if (message.Type == "heartbeat")
                {
                    message.Json.GetProperty("sequence").GetInt64();
                    await conn.Send(message.Data, WebSocketMessageType.Text);
                }
                else if (message.Type == "file-transfer" && fileControl)
                {
                    var sequence = message.Json.GetProperty("sequence").GetInt64();
                    paused = message.Json.GetProperty("paused").GetBoolean();
                    await conn.Text(new { type = "file-transfer", sequence, paused });
                }
                else throw new CloseException("PROTOCOL_ERROR");
            }
        }
        RequestDelegate Socket(Func<Conn, Task> run) => async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsJsonAsync(new { err = "websocket-required" });
                return;
            }
            var conn = new Conn(await context.WebSockets.AcceptWebSocketAsync());
            try { await run(conn); }
            catch (Exception error) when (error is CloseException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                await conn.Close(WebSocketCloseStatus.PolicyViolation, error is CloseException ? error.Message : "PROTOCOL_ERROR");
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException or SocketException)
            {
            }
            finally
            {
                lock (gate) conn.Session?.Sockets.Remove(conn);
                await conn.Finish();
            }
        };

        app.Map("/api/client/native-socket", Socket(async conn =>
        {
            var hello = await Expect(conn, "hello", true);
            var permitText = hello.GetProperty("permit").GetString() ?? "";
            bool wantsShort = hello.TryGetProperty("shortPathVersion", out var version) && version.TryGetInt32(out var number) && number == 1;
            var channelId = Guid.NewGuid().ToString("D");
            Grant? permit;
            Challenge challenge;
            lock (gate)
            {
                if (!permits.Remove(permitText, out permit) || permit.Expiry < Now()) throw new CloseException("PROTOCOL_ERROR");
                if (permit.Session.Ended || permit.Epoch != Epoch(permit.Session.Account)) throw new CloseException("AUTHORIZATION_REVOKED");
                conn.Session = permit.Session;
                permit.Session.Sockets.Add(conn);
                challenge = Issue(permit.Session, "GATEWAY", Hash(permit.Session.Token) + ":" + permit.Epoch + ":" + Hash(permitText) + ":ws:" + channelId);
            }
            await conn.Text(new { type = "challenge", challengeId = challenge.Id, channelId, challenge = challenge.Text });
            var proof = await Expect(conn, "proof", false);
            var shortToken = wantsShort && permit.Short ? Random() : null;
            lock (gate)
            {
                if (permit.Session.Ended || permit.Epoch != Epoch(permit.Session.Account)) throw new CloseException("AUTHORIZATION_REVOKED");
                if (proof.GetProperty("challengeId").GetString() != challenge.Id || challenge.Expiry < Now() || !Verify(challenge, proof.GetProperty("signature").GetString()))
                    throw new CloseException("PROTOCOL_ERROR");
                if (shortToken is not null) attachments[shortToken] = (permit.Session, conn);
            }
            await conn.Text(shortToken is null
                ? new { type = "ready", publicKeySha256 = desktop.PublicKeySha256 }
                : new { type = "ready", publicKeySha256 = desktop.PublicKeySha256, shortPath = new { token = shortToken } });
            // With a short path this socket is only the control channel.
            if (shortToken is null) conn.Tunnel = await desktop.Connect();
            await Serve(conn, false);
        }));

        app.Map("/api/client/native-short", Socket(async conn =>
        {
            var attach = await Expect(conn, "attach", true);
            var token = attach.GetProperty("token").GetString() ?? "";
            lock (gate)
            {
                if (!attachments.Remove(token, out var attachment)) throw new CloseException("PROTOCOL_ERROR");
                if (attachment.Session.Ended || attachment.Main.Ws.State != WebSocketState.Open) throw new CloseException("AUTHORIZATION_REVOKED");
                conn.Session = attachment.Session;
                attachment.Session.Sockets.Add(conn);
            }
            await conn.Text(new { type = "attached", fileControl = true });
            conn.Tunnel = await desktop.Connect();
            await Serve(conn, true);
        }));

        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("listening on " + string.Join(", ", app.Urls)));
        await app.RunAsync();
        return 0;
    }
}

sealed class Data
{
    public Company[] Companies = [];
    public Account[] Accounts = [];
}

sealed class Company
{
    public string Name = "";
    public string[] Passphrases = [];
}

sealed class Account
{
    public string User = "", Password = "", Company = "";
    public bool ShortPath { get; set; }
    /// <summary>The desktop record exactly as GET /api/client/connection returns it.</summary>
    public JsonObject Desktop = [];
    public int Failures;
}

sealed record Session(string Token, Account Account, string PublicKey, ECDsa Key)
{
    public bool Ended;
    public List<Conn> Sockets { get; } = [];
}

sealed record Challenge(string Id, Session Session, string Purpose, string Text, long Epoch, long Expiry, string? Ticket);

/// <summary>A ticket or permit: single-use, bound to a session and the connection epoch it was issued at.</summary>
sealed record Grant(Session Session, long Epoch, long Expiry, bool Short = false);

/// <summary>Closes the socket with status 1008 and the message as description.</summary>
sealed class CloseException(string reason) : Exception(reason);

/// <summary>A type of null marks a binary fragment.</summary>
sealed record Message(string? Type, ReadOnlyMemory<byte> Data, JsonElement Json);

/// <summary>One accepted WebSocket. Sends are serialized; Close may come from another thread.</summary>
sealed class Conn(WebSocket ws)
{
    public WebSocket Ws { get; } = ws;
    public CancellationTokenSource Stop { get; } = new();
    public Session? Session;
    public NetworkStream? Tunnel;
    readonly SemaphoreSlim sending = new(1, 1);
    readonly byte[] buffer = new byte[16384];
    readonly MemoryStream text = new();

    public async Task Send(ReadOnlyMemory<byte> data, WebSocketMessageType type)
    {
        await sending.WaitAsync(Stop.Token);
        try { await Ws.SendAsync(data, type, true, Stop.Token); }
        finally { sending.Release(); }
    }

    public Task Text(object value) => Send(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text);

    /// <summary>Sends a close frame if none was sent yet, and gives the peer two seconds to answer.</summary>
    public async Task Close(WebSocketCloseStatus status, string reason)
    {
        try
        {
            if (!await sending.WaitAsync(2000)) Ws.Abort();
            else
            {
                try
                {
                    using var timeout = new CancellationTokenSource(2000);
                    if (Ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await Ws.CloseOutputAsync(status, reason, timeout.Token);
                }
                finally { sending.Release(); }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException) { }
        Stop.CancelAfter(2000);
    }

    /// <summary>Text messages are gathered whole (at most 8192 bytes); binary fragments are returned as they arrive. Null when the peer closes.</summary>
    public async Task<Message?> Next()
    {
        text.SetLength(0);
        while (true)
        {
            var result = await Ws.ReceiveAsync(buffer.AsMemory(), Stop.Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType == WebSocketMessageType.Binary) return new(null, buffer.AsMemory(0, result.Count), default);
            if (text.Length + result.Count > 8192) throw new CloseException("PROTOCOL_ERROR");
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var raw = text.ToArray();
            var json = JsonSerializer.Deserialize<JsonElement>(raw);
            return new(json.GetProperty("type").GetString(), raw, json);
        }
    }

    /// <summary>Desktop to client: each read from the tunnel becomes one binary message.</summary>
    public async Task Pump(NetworkStream tunnel)
    {
        var chunk = new byte[16384];
        try
        {
            int read;
            while ((read = await tunnel.ReadAsync(chunk, Stop.Token)) > 0) await Send(chunk.AsMemory(0, read), WebSocketMessageType.Binary);
        }
        catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        await Close(WebSocketCloseStatus.NormalClosure, "DISCONNECTED");
    }

    /// <summary>Answers a close the peer started, waits for the answer to one sent, then drops the tunnel.</summary>
    public async Task Finish()
    {
        if (Ws.State == WebSocketState.CloseReceived) await Close(WebSocketCloseStatus.NormalClosure, "");
        try
        {
            while (Ws.State == WebSocketState.CloseSent) await Ws.ReceiveAsync(buffer.AsMemory(), Stop.Token);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException) { }
        Stop.Cancel();
        Tunnel?.Dispose();
    }
}
