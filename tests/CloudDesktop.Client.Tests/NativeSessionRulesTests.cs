using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static CloudDesktop.Client.Tests.TestWebSocketServer;

namespace CloudDesktop.Client.Tests;

/// <summary>Authorization watch, recovery and termination, route selection, file-transfer control.</summary>
public class NativeSessionRulesTests
{
    static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>Watch on a control socket whose server side plays script.</summary>
    static async Task<string> Watch(Func<WebSocket, Task> script, CancellationToken cancellation = default)
    {
        using var server = new TestWebSocketServer { Socket = async (socket, _) => { await script(socket); await Drain(socket); } };
        using var control = await server.Connect();
        return await NativeAuthorization.Watch(control, cancellation).Within();
    }

    [Fact]
    public async Task AuthorizationWatchTurnsHowTheControlChannelEndsIntoAReason()
    {
        var sequences = new List<long>();
        Assert.Equal("AUTHORIZATION_PROTOCOL_ERROR", await Watch(async socket =>
        {
            var first = await Json(socket);
            await Send(socket, first);
            sequences.Add(first.GetProperty("sequence").GetInt64());
            sequences.Add((await Json(socket)).GetProperty("sequence").GetInt64());
            await Send(socket, first);
        }));
        Assert.Equal([1L, 2L], sequences);
        foreach (var reply in new object[] { new { type = "probe", sequence = 1 }, new { type = "heartbeat" } })
            Assert.Equal("AUTHORIZATION_PROTOCOL_ERROR", await Watch(async socket => { await Json(socket); await Send(socket, reply); }));
        Assert.Equal("AUTHORIZATION_PROTOCOL_ERROR", await Watch(async socket =>
        { await Json(socket); await socket.SendAsync(new ArraySegment<byte>([1]), WebSocketMessageType.Binary, true, default); }));
        Assert.Equal("AUTHORIZATION_REVOKED", await Watch(socket => socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "AUTHORIZATION_REVOKED", default)));
        Assert.Equal("DISCONNECTED", await Watch(socket => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default)));
        // Stopped by the caller while waiting for the second echo.
        using var stop = new CancellationTokenSource(1500);
        Assert.Equal("", await Watch(async socket => await Send(socket, await Json(socket)), stop.Token));
        var watch = Stopwatch.StartNew();
        Assert.Equal("AUTHORIZATION_CHANNEL_CLOSED", await Watch(_ => Task.CompletedTask));
        Assert.InRange(watch.Elapsed.TotalSeconds, 5.5, 20);
    }

    [Fact]
    public void TerminalAndRetryableClassifyReasonsAndWholeExceptionChains()
    {
        foreach (var reason in new[] { "LOCAL_DISCONNECT", "AUTHORIZATION_REVOKED", "AUTH_TIMEOUT", "CERTIFICATE_NOT_VERIFIED", "AUTHORIZATION_PROTOCOL_ERROR", "PROTOCOL_ERROR" })
            Assert.True(NativeRecovery.Terminal(reason), reason);
        Assert.False(NativeRecovery.Terminal("") || NativeRecovery.Terminal("NETWORK_TIMEOUT"));
        foreach (var error in new Exception[]
        {
            new AuthenticationException(), new CryptographicException(), new InvalidDataException(), new PlatformException(500, null, ""),
            new NativeConnectionException("AUTHORIZATION_REVOKED"), new NativeSocketClosedException("PROTOCOL_ERROR"), new IOException("", new WebSocketException("", new CryptographicException())),
        })
            Assert.True(NativeRecovery.Terminal(error) && !NativeRecovery.Retryable(error), error.ToString());
        foreach (var error in new Exception[]
        {
            new IOException(), new HttpRequestException(), new SocketException(), new WebSocketException(), new TimeoutException(), new TaskCanceledException(),
            new PlatformException(408, null, ""), new PlatformException(504, null, ""), new NativeConnectionException("NETWORK_TIMEOUT"), new NativeSocketClosedException("DISCONNECTED"),
        })
            Assert.True(!NativeRecovery.Terminal(error) && NativeRecovery.Retryable(error), error.ToString());
        Assert.False(NativeRecovery.Terminal(new InvalidOperationException()) || NativeRecovery.Retryable(new InvalidOperationException()));
    }

    [Fact]
    public async Task RecoveryRunRetriesUntilSuccessAndStopsOnATerminalFailureOrAtTheWindow()
    {
        static TimeSpan Fast(int attempt) => TimeSpan.FromMilliseconds(10 * attempt);
        var attempts = new List<int>();
        await new NativeRecovery().Run((attempt, _) =>
        {
            attempts.Add(attempt);
            return attempt switch { 1 => Task.FromException(new IOException()), 2 => Task.FromException(new PlatformException(503, null, "")), _ => Task.CompletedTask };
        }, default, null, Fast).Within();
        Assert.Equal([1, 2, 3], attempts);
        foreach (var failure in new Exception[] { new IOException("", new NativeSocketClosedException("AUTHORIZATION_REVOKED")), new InvalidOperationException() })
        {
            var calls = 0;
            Assert.Same(failure, await Assert.ThrowsAnyAsync<Exception>(() => new NativeRecovery().Run((_, _) => { calls++; return Task.FromException(failure); }, default, TimeSpan.FromSeconds(5), Fast)));
            Assert.Equal(1, calls);
        }
        // The window cancels the token the running attempt got, and no attempt follows.
        var recovery = new NativeRecovery();
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => recovery.Run((attempt, token) =>
            attempt == 1 ? Task.FromException(new SocketException()) : Task.Delay(Timeout.Infinite, token), default, TimeSpan.FromMilliseconds(500), Fast).Within(10));
        Assert.Equal(2, recovery.Attempts);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.4, 5);
    }

    [Fact]
    public void TerminationKeepsTheFirstTerminalReason()
    {
        var termination = new NativeTermination();
        termination.Set("NETWORK_TIMEOUT");
        termination.Set("DISCONNECTED");
        Assert.Equal("DISCONNECTED", termination.Reason);
        foreach (var reason in new[] { "AUTHORIZATION_REVOKED", "TRANSPORT_CLOSED", "PROTOCOL_ERROR" }) termination.Set(reason);
        Assert.Equal("AUTHORIZATION_REVOKED", termination.Reason);
        var contested = new NativeTermination();
        Parallel.For(0, 2000, i => contested.Set(i == 1000 ? "CERTIFICATE_NOT_VERIFIED" : "TRANSPORT_CLOSED"));
        Assert.Equal("CERTIFICATE_NOT_VERIFIED", contested.Reason);
    }

    [Fact]
    public void NormalizeFallsBackToTheHotspotRouteAndChooseShortFollowsThePreference()
    {
        foreach (var known in new[] { "热点直连", "直连", "自动选择", "兼容中转" }) Assert.Equal(known, NativePathSelection.Normalize(known));
        Assert.Equal(["热点直连", "热点直连"], new[] { null, "直连 " }.Select(NativePathSelection.Normalize));
        Assert.True(NativePathSelection.ChooseShort("自动选择", 10, 10) && NativePathSelection.ChooseShort("自动选择", 10, 2));
        Assert.False(NativePathSelection.ChooseShort("自动选择", 10, 10.5) || NativePathSelection.ChooseShort("兼容中转", 10, 1));
        Assert.True(NativePathSelection.ChooseShort("直连", 1, 50));
    }

    [Fact]
    public async Task ReadReassemblesOneTextMessageAndRejectsCloseBinaryOversizeAndBadJson()
    {
        using var server = new TestWebSocketServer();
        async Task<JsonElement> Read(Func<WebSocket, Task> script)
        {
            server.Socket = async (socket, _) => { await script(socket); await Next(socket); };
            using var client = await server.Connect();
            return await NativePathSelection.Read(client, default).Within();
        }
        static async Task Fragments(WebSocket socket, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            for (var offset = 0; offset < bytes.Length; offset += 3000)
                await socket.SendAsync(new ArraySegment<byte>(bytes, offset, Math.Min(3000, bytes.Length - offset)), WebSocketMessageType.Text, offset + 3000 >= bytes.Length, default);
        }
        static string Sized(int length) => "{\"type\":\"x\",\"pad\":\"" + new string('a', length - 21) + "\"}";
        Assert.Equal("x", (await Read(socket => Fragments(socket, Sized(8192)))).GetProperty("type").GetString());
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(socket => Fragments(socket, Sized(8193))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(socket => socket.SendAsync(new ArraySegment<byte>([123, 125]), WebSocketMessageType.Binary, true, default)));
        Assert.Equal("AUTHORIZATION_REVOKED", (await Assert.ThrowsAsync<NativeSocketClosedException>(() =>
            Read(socket => socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "AUTHORIZATION_REVOKED", default)))).Reason);
        Assert.Equal("DISCONNECTED", (await Assert.ThrowsAsync<NativeSocketClosedException>(() =>
            Read(socket => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default)))).Reason);
        await Assert.ThrowsAnyAsync<JsonException>(() => Read(socket => Fragments(socket, "{\"type\":")));
    }

    [Fact]
    public async Task OpenGivesNullForAnUnusableOrUnreachableShortRouteButPassesCancellationOn()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        var closed = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        closed.Start();
        closed.Stop();
        try
        {
            // The silent listener accepts the connection but never answers the upgrade.
            var hanging = $"{{\"url\":\"ws://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/client/native-short\"}}";
            foreach (var offer in new[] { "{}", "{\"url\":5}", "{\"url\":\"http://127.0.0.1:1/\"}", "{\"url\":\"/api/client/native-short\"}", $"{{\"url\":\"ws://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/\"}}", hanging })
                Assert.Null(await NativePathSelection.Open(Parse(offer), default, null).Within(8));
            using var cancel = new CancellationTokenSource(300);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NativePathSelection.Open(Parse(hanging), cancel.Token, null).Within(8));
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task FileTransferSetCompletesOnlyOnTheMatchingAcknowledgementOneChangeAtATime()
    {
        var control = new NativeFileTransferControl(CancellationToken.None);
        var sent = new List<string>();
        Task Send(object message) { lock (sent) sent.Add(JsonSerializer.Serialize(message)); return Task.CompletedTask; }
        var pausing = control.Set(true, Send, TimeSpan.FromSeconds(20));
        var resuming = control.Set(false, Send, TimeSpan.FromSeconds(20));
        foreach (var wrong in new[] { "{\"sequence\":2,\"paused\":true}", "{\"sequence\":1,\"paused\":false}", "{\"sequence\":1}", "{\"sequence\":\"1\",\"paused\":true}", "{\"sequence\":1,\"paused\":\"true\"}" })
            control.Acknowledge(Parse(wrong));
        await Task.Delay(200);
        Assert.False(pausing.IsCompleted || resuming.IsCompleted || control.Paused);
        Assert.Equal(["{\"type\":\"file-transfer\",\"sequence\":1,\"paused\":true}"], sent);
        control.Acknowledge(Parse("{\"type\":\"file-transfer\",\"sequence\":1,\"paused\":true}"));
        await pausing.Within();
        Assert.True(control.Paused);
        for (var wait = Stopwatch.StartNew(); sent.Count < 2 && wait.ElapsedMilliseconds < 5000;) await Task.Delay(20);
        Assert.Equal("{\"type\":\"file-transfer\",\"sequence\":2,\"paused\":false}", sent[1]);
        control.Acknowledge(Parse("{\"sequence\":2,\"paused\":false}"));
        await resuming.Within();
        Assert.False(control.Paused);
    }

    [Fact]
    public async Task FileTransferSetTimesOutIgnoresALateReplyAndEndsWithTheSession()
    {
        using var stop = new CancellationTokenSource();
        var control = new NativeFileTransferControl(stop.Token);
        await Assert.ThrowsAsync<TimeoutException>(() => control.Set(true, _ => Task.CompletedTask, TimeSpan.FromMilliseconds(200)));
        control.Acknowledge(Parse("{\"sequence\":1,\"paused\":true}"));
        Assert.False(control.Paused);
        var pending = control.Set(true, _ => Task.CompletedTask, TimeSpan.FromSeconds(20));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
    }
}
