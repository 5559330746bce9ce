/*
 * These tests open NativeRelay sessions, either against the shared platform fixture or against a
 * TestWebSocketServer whose socket script each test sets, and then act as the RDP control on
 * relay.Port. That means sending the X.224 request, checking the 19-byte confirm and running a TLS
 * 1.2 client. They check the route and path decision for each preference, that file pausing works
 * only on one route, the end reason for a peer close, a local close, a certificate mismatch and a
 * heartbeat timeout, and the exact message Start throws for each broken handshake.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using static CloudDesktop.Client.Tests.RdpPinnedHandshakeTests;
using static CloudDesktop.Client.Tests.TestWebSocketServer;

namespace CloudDesktop.Client.Tests;

/// <summary>The session transport: the stand-in for the jobs, a platform played here for other peers.</summary>
public class NativeRelayTests(SharedStandIn platform) : IClassFixture<SharedStandIn>
{
    /// <summary>TPKT + X.224 Connection Request asking for TLS or CredSSP, as the RDP control sends it.</summary>
    static readonly byte[] ConnectionRequest = [3, 0, 0, 19, 0x0e, 0xe0, 0, 0, 0, 0, 0, 1, 0, 8, 0, 3, 0, 0, 0];
    /// <summary>
    /// Permit P1 and epoch 7. The epoch matches the 7 that Challenge writes into its context, and
    /// the offer has no shortPath.
    /// </summary>
    static readonly JsonElement Offer = JsonSerializer.SerializeToElement(new { permit = "P1", epoch = 7 });
    /// <summary>
    /// 64 hex characters, the shape of a SHA-256 hex pin, so it passes the format check that the
    /// 63-character and 'g' cases fail.
    /// </summary>
    static readonly string ZeroPin = new('0', 64);

    /// <summary>As MainForm.ConnectNative and NativeDesktopForm.Start join them.</summary>
    async Task<(PlatformClient Client, NativeRelay Relay)> Open(string user, string preference)
    {
        var client = new PlatformClient(platform.StandIn.Api);
        Assert.True(await client.CheckNavigation("示例科技"));
        await client.Login(user, "Passw0rd!");
        var relay = new NativeRelay { PathPreference = preference };
        // Start gets the offer the signed-in client fetched, so navigation and login must both
        // succeed first.
        await relay.Start(client, await client.NativeOffer()).Within();
        return (client, relay);
    }

    /// <summary>Stands where the RDP control would: X.224 request, the 19-byte confirm, then a TLS 1.2 client.</summary>
    static async Task<SslStream> Desktop(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        await stream.WriteAsync(ConnectionRequest, 0, ConnectionRequest.Length);
        // The relay must answer the request with exactly the Confirm bytes before any TLS starts.
        Assert.Equal(Confirm, await Bytes(stream, 19));
        // The callback accepts any certificate, so the only pin check in play is the relay's own,
        // which PeerVerified and PeerFailure report.
        var tls = new SslStream(stream, false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("desktop", null, SslProtocols.Tls12, false);
        return tls;
    }

    static Task<string> Ended(NativeRelay relay)
    {
        // Continuations run asynchronously, so the awaiting test never runs inline inside the
        // relay's Ended callback.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps a second Ended from throwing, and the first reason wins.
        relay.Ended += reason => ended.TrySetResult(reason);
        return ended.Task;
    }

    [Theory]
    [InlineData("直连", "zhangsan")]
    [InlineData("兼容中转", "zhangsan")]
    [InlineData("自动选择", "zhangsan")]
    [InlineData("热点直连", "lisi")]
    public async Task ConnectsThroughEachRoutePreferenceToAPinnedDesktop(string preference, string user)
    {
        var (client, relay) = await Open(user, preference);
        using (client)
        using (relay)
        using (var tls = await Desktop(relay.Port).Within())
        {
            var traffic = Encoding.ASCII.GetBytes("desktop traffic");
            await tls.WriteAsync(traffic, 0, traffic.Length);
            // The bytes come back unchanged through the relay and TLS, which proves the whole path
            // carries traffic both ways.
            Assert.Equal(traffic, await Bytes(tls, traffic.Length).Within());
            Assert.True(relay.PeerVerified);
            // Auto-select can go either way, so the decision the relay reports chooses which
            // expectation applies. The default arm is the fourth preference, used with lisi.
            var expected = preference switch
            {
                "直连" => ("gateway-direct", "gateway-available", "system"),
                "兼容中转" => ("direct", "compatibility-selected", "system"),
                "自动选择" when relay.PathDecision == "auto-gateway" => ("gateway-direct", "auto-gateway", "system"),
                "自动选择" => ("direct", "auto-baseline", "system"),
                _ => ("direct", "legacy-offer", "system-no-wifi"),
            };
            Assert.Equal(expected, (relay.Route, relay.PathDecision, relay.NetworkRoute));
            // Auto-select must leave both probe scores set and non-negative.
            if (preference == "自动选择") Assert.True(relay.BaselineProbeScore >= 0 && relay.ShortProbeScore >= 0);
        }
    }

    [Fact]
    public async Task PausesFileTransfersOnTheShortRouteOnly()
    {
        var (client, relay) = await Open("zhangsan", "直连");
        using (client)
        using (relay)
        using (var desktop = new TcpClient())
        {
            // A plain TCP connection with no X.224 bytes is enough to hold a session open while
            // pausing is toggled.
            await desktop.ConnectAsync(IPAddress.Loopback, relay.Port);
            await relay.SetFilesPaused(true).Within();
            Assert.True(relay.FilesPaused);
            await relay.SetFilesPaused(false).Within();
            Assert.False(relay.FilesPaused);
        }
        (client, relay) = await Open("zhangsan", "兼容中转");
        using (client)
        using (relay)
            await Assert.ThrowsAsync<InvalidOperationException>(() => relay.SetFilesPaused(true));
    }

    [Fact]
    public async Task APeerCloseEndsTheSessionWithItsReason()
    {
        var (client, relay) = await Open("lisi", "兼容中转");
        // Ended is subscribed before the desktop connects, so the end reason cannot be raised
        // unseen.
        var ended = Ended(relay);
        using (client)
        using (relay)
        using (var desktop = new TcpClient())
        {
            await desktop.ConnectAsync(IPAddress.Loopback, relay.Port);
            // Signing out revokes the session's sockets with 1008 AUTHORIZATION_REVOKED.
            await client.Logout();
            Assert.Equal("AUTHORIZATION_REVOKED", await ended.Within());
            // The EndReason property must agree with the reason the event carried.
            Assert.Equal("AUTHORIZATION_REVOKED", relay.EndReason);
        }
        // The local client closing is a normal end, not a transport failure.
        (client, relay) = await Open("lisi", "兼容中转");
        ended = Ended(relay);
        using (client)
        using (relay)
        {
            // The desktop socket is disposed right after connecting, and that close alone must end
            // the session as DISCONNECTED.
            using (var desktop = new TcpClient()) await desktop.ConnectAsync(IPAddress.Loopback, relay.Port);
            Assert.Equal("DISCONNECTED", await ended.Within());
        }
    }

    /// <summary>A platform the test plays, with a client signed in to it.</summary>
    static async Task<(TestWebSocketServer Server, PlatformClient Client)> Played()
    {
        var server = new TestWebSocketServer();
        var client = new PlatformClient(server.Api);
        await client.Login("wangwu", "secret");
        return (server, client);
    }

    static object Challenge(TestWebSocketServer server, JsonElement hello, string? channel = null)
    {
        // Each challenge gets a fresh GUID channel unless one is passed in. The fixed "channel-1"
        // case is rejected as a mismatch.
        channel ??= Guid.NewGuid().ToString("D");
        // The context joins the token hash, epoch 7, the hash of the permit the hello echoed, "ws"
        // and the channel. With Offer that permit is P1.
        var context = $"{Sha(Token)}:7:{Sha(hello.GetProperty("permit").GetString()!)}:ws:{channel}";
        return new { type = "challenge", challengeId = "g1", channelId = channel, challenge = server.Challenge("GATEWAY", "g1", context) };
    }

    /// <summary>hello, a challenge the client accepts, its proof, then ready with this pin; returns the hello.</summary>
    static async Task<JsonElement> Ready(TestWebSocketServer server, WebSocket socket, string pin)
    {
        var hello = await Json(socket);
        await Send(socket, Challenge(server, hello));
        // The client must answer the challenge with a proof before ready is sent.
        Assert.Equal("proof", (await Json(socket)).GetProperty("type").GetString());
        await Send(socket, new { type = "ready", publicKeySha256 = pin });
        return hello;
    }

    [Fact]
    public async Task StartFailsOnAnUnexpectedOrMalformedHandshake()
    {
        var (server, client) = await Played();
        using var _ = server;
        using var __ = client;
        var hello = default(JsonElement);
        // The short-path URL is the Api address with http: replaced by ws:, plus
        // /client/native-short, at version 1.
        var shortOffer = JsonSerializer.SerializeToElement(new { permit = "P2", epoch = 7, shortPath = new { url = server.Api.Replace("http:", "ws:") + "/client/native-short", version = 1 } });
        // Each case pairs the exact message Start must throw with an offer and a script. The
        // scripts send ready with no challenge, a binary frame, a challenge padded to 8200
        // characters, a fixed channel, an error in place of ready, a 63-character pin, a pin with
        // a non-hex 'g', and a short route that ready never authorizes.
        var cases = new (string Message, JsonElement Offer, Func<WebSocket, Task> Script)[]
        {
            ("连接验证未完成。", Offer, async socket => { await Json(socket); await Send(socket, new { type = "ready", publicKeySha256 = ZeroPin }); }),
            ("连接验证响应异常。", Offer, async socket => { await Json(socket); await socket.SendAsync(new ArraySegment<byte>([123, 125]), WebSocketMessageType.Binary, true, default); }),
            ("连接验证响应异常。", Offer, async socket => { await Json(socket); await Send(socket, new { type = "challenge", pad = new string('x', 8200) }); }),
            ("连接验证请求不匹配。", Offer, async socket => await Send(socket, Challenge(server, await Json(socket), "channel-1"))),
            ("原生连接未能准备就绪。", Offer, async socket => { await Send(socket, Challenge(server, await Json(socket))); await Json(socket); await Send(socket, new { type = "error" }); }),
            ("连接证书信息无效。", Offer, socket => Ready(server, socket, new string('a', 63))),
            ("连接证书信息无效。", Offer, socket => Ready(server, socket, new string('a', 63) + "g")),
            // A short route that opened must be authorized again by ready; without it Start fails.
            ("Short route not authorized", shortOffer, async socket => hello = await Ready(server, socket, ZeroPin)),
        };
        foreach (var (message, offer, script) in cases)
        {
            // Only the main socket runs the case script. A connection on a path ending in
            // native-short is just drained.
            server.Socket = async (socket, path) => { if (!path.EndsWith("native-short")) await script(socket); await Drain(socket); };
            // A new relay for each case, disposed at the end of its iteration, so no state carries
            // over.
            using var relay = new NativeRelay { PathPreference = "直连" };
            Assert.Equal(message, (await Assert.ThrowsAnyAsync<Exception>(() => relay.Start(client, offer).Within())).Message);
        }
        // The hello captured in the last case shows exactly what the client sends for shortOffer:
        // the type, permit P2 and shortPathVersion 1, and nothing else.
        Assert.Equal("{\"type\":\"hello\",\"permit\":\"P2\",\"shortPathVersion\":1}", hello.GetRawText());
    }

    [Fact]
    public async Task ADesktopCertificateOtherThanThePinnedOneEndsTheSession()
    {
        var (server, client) = await Played();
        using (server)
        using (client)
        {
            server.Socket = async (socket, _) =>
            {
                await Ready(server, socket, ZeroPin);
                // The relay's first message after ready is read and ignored before the forged
                // reply goes out.
                await Next(socket);
                // The reply is the Confirm followed by a TLS handshake record, content type 22,
                // whose Certificate message carries a different certificate's DER.
                var reply = Join(Confirm, TlsRecord(22, CertificateMessage(Certificate.Value.Der)));
                await socket.SendAsync(new ArraySegment<byte>(reply), WebSocketMessageType.Binary, true, default);
                await Drain(socket);
            };
            using var relay = new NativeRelay { PathPreference = "兼容中转" };
            var ended = Ended(relay);
            await relay.Start(client, Offer).Within();
            // The desktop's TLS handshake must fail, because the relay does not pass on a
            // certificate it could not verify.
            await Assert.ThrowsAnyAsync<Exception>(() => Desktop(relay.Port).Within());
            Assert.Equal("CERTIFICATE_NOT_VERIFIED", await ended.Within());
            // The failure is attributed to the certificate key, and the peer is never marked
            // verified.
            Assert.Equal(("CERTIFICATE_NOT_VERIFIED", "certificate-key", false), (relay.EndReason, relay.PeerFailure, relay.PeerVerified));
        }
    }

    [Fact]
    public async Task APeerThatStopsEchoingHeartbeatsEndsTheSessionAsNetworkTimeout()
    {
        var (server, client) = await Played();
        using (server)
        using (client)
        {
            // The server loop updates the count with Interlocked, and the test reads it with
            // Volatile from its own thread.
            var heartbeats = 0;
            // Only the first heartbeat is echoed, so the 16-second silence counts from that echo.
            server.Socket = async (socket, _) =>
            {
                await Ready(server, socket, ZeroPin);
                // Every text frame counts as a heartbeat until the close frame arrives, but only
                // the first one is echoed.
                for (var message = await Next(socket); message.Type != WebSocketMessageType.Close; message = await Next(socket))
                    if (message.Type == WebSocketMessageType.Text && Interlocked.Increment(ref heartbeats) == 1)
                        await socket.SendAsync(new ArraySegment<byte>(message.Data), WebSocketMessageType.Text, true, default);
            };
            using var relay = new NativeRelay { PathPreference = "兼容中转" };
            var ended = Ended(relay);
            await relay.Start(client, Offer).Within();
            using var desktop = new TcpClient();
            await desktop.ConnectAsync(IPAddress.Loopback, relay.Port);
            // Timing starts once the desktop has connected, and the range below is measured from
            // there.
            var watch = Stopwatch.StartNew();
            // The wait allows 60 seconds, which is more than the 45-second upper bound checked
            // next.
            Assert.Equal("NETWORK_TIMEOUT", await ended.Within(60));
            // Ticks every 5 s: echo at 5, silence from then on passes 16 s at the 25-second tick.
            Assert.InRange(watch.Elapsed.TotalSeconds, 22.5, 45);
            // One heartbeat is outstanding at a time: the second waits for the first echo, no third.
            Assert.Equal(2, Volatile.Read(ref heartbeats));
        }
    }
}
