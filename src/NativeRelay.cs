/*
 * Bridges a local remote-desktop client to a cloud desktop through a WebSocket tunnel. Start opens
 * the main socket (directly, through the system proxy, or over a chosen Wi-Fi interface) and may
 * open and probe a short gateway route. It then runs a hello, challenge, proof and ready exchange,
 * checks the returned key pin, and starts a loopback listener with Bridge running in the
 * background. Bridge accepts one local TCP client and runs loops that share the socket: local
 * bytes go out through Send, tunnel traffic comes in through ReceiveDesktop, and a timer sends
 * heartbeats. Send serializes every write, and the first loop to finish tears the session down and
 * raises Ended with the recorded reason.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace CloudDesktop.Client;

/// <summary>
/// Call Start once and then point the local client at Port. Only the first Dispose call does any
/// work.
/// </summary>
sealed class NativeRelay : IDisposable
{
    /// <summary>
    /// A heartbeat is sent at most once per 5-second tick, so 120 samples cover at least the last
    /// ten minutes.
    /// </summary>
    const int TimingSampleLimit = 120;
    /// <summary>
    /// Not readonly: OpenSocket swaps in a proxy fallback, a failed probe replaces it, and a
    /// winning short route takes its place while the original moves to controlSocket.
    /// </summary>
    WebSocket socket = new ClientWebSocket();
    /// <summary>
    /// Set only when the gateway route wins; Bridge then watches it through WatchAuthorization.
    /// </summary>
    WebSocket? controlSocket;
    NativeNetworkPath? selectedNetwork;
    TcpClient? client;
    NativeUdpRelay? udp;
    internal string NetworkRoute { get; private set; } = "system";
    /// <summary>
    /// Start compares the normalized value with "热点直连", "兼容中转" and "自动选择", so it must be set before
    /// Start.
    /// </summary>
    internal string PathPreference { get; set; } = "直连";
    internal string UdpAdmission { get; private set; } = "not-offered";
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// A single slot keeps heartbeats, file control and forwarded desktop frames from interleaving
    /// on the socket.
    /// </summary>
    readonly SemaphoreSlim writer = new(1, 1);
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly long startedAt = Stopwatch.GetTimestamp();
    internal long LocalBytesSent, RelayBytesReceived;
    internal long NativeWriteCount, NativeWriteMicroseconds, NativeWriteMaxMicroseconds, NativeWriteSlowCount;
    internal long SendLockMaxMicroseconds, SocketSendMaxMicroseconds;
    /// <summary>
    /// When heartbeatAcknowledged equals heartbeatSequence, no heartbeat is outstanding. These
    /// values are Stopwatch timestamps and counters, accessed through Interlocked because the
    /// heartbeat loop and the receive loop run on different threads.
    /// </summary>
    long heartbeatSequence, heartbeatAcknowledged, heartbeatSent, lastHeartbeatReply;
    readonly Queue<double> recentRoundTrips = new(TimingSampleLimit);
    int disposed;
    internal bool CanPauseFileTransfers { get; private set; }
    NativeFileTransferControl? files;
    internal bool FilesPaused => files?.Paused ?? false;
    public string PublicKeyPin { get; private set; } = "";
    readonly NativeTermination termination = new();
    internal string Route { get; private set; } = "direct";
    internal string PathDecision { get; private set; } = "legacy-offer";
    internal string PeerFailure { get; private set; } = "";
    internal double? BaselineProbeScore { get; private set; }
    internal double? ShortProbeScore { get; private set; }
    internal string FrontendUsername => udp?.Username ?? "CloudDesktop";
    /// <summary>
    /// Writes go through NativeTermination, so once a terminal reason is stored, later assignments
    /// are dropped.
    /// </summary>
    public string EndReason { get => termination.Reason; private set => termination.Set(value); }
    internal bool LocalClientAccepted { get; private set; }
    internal bool PeerVerified => peerVerified;
    internal long ElapsedMilliseconds => (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
    internal long? RelayReadyMilliseconds { get; private set; }
    internal long? TlsVerifiedMilliseconds { get; private set; }
    /// <summary>
    /// Elapsed Stopwatch time in whole microseconds; for example, 2.5 ms gives 2500.
    /// </summary>
    static long Microseconds(long started) => (long)(Stopwatch.GetElapsedTime(started).TotalMilliseconds * 1000);
    /// <summary>
    /// Lock-free running maximum. With 300 stored, a value of 500 retries the compare-exchange
    /// until it stores 500; a value of 200 returns at once.
    /// </summary>
    static void Maximum(ref long location, long value)
    { var original = Interlocked.Read(ref location); while (value > original) { var observed = Interlocked.CompareExchange(ref location, value, original); if (observed == original) return; original = observed; } }

    async Task Send(ReadOnlyMemory<byte> bytes, WebSocketMessageType type)
    {
        // Each send gets an 8-second budget that covers both the wait for the gate and the write.
        // Expiry or Dispose throws OperationCanceledException to the caller.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        var lockStarted = Stopwatch.GetTimestamp();
        await writer.WaitAsync(deadline.Token);
        // The gate wait and the socket write are tracked separately, so lock contention can be
        // told apart from network back-pressure.
        Maximum(ref SendLockMaxMicroseconds, Microseconds(lockStarted));
        try
        {
            var sendStarted = Stopwatch.GetTimestamp();
            await socket.SendAsync(bytes, type, true, deadline.Token);
            Maximum(ref SocketSendMaxMicroseconds, Microseconds(sendStarted));
        }
        finally { writer.Release(); }
    }
    /// <summary>
    /// Every control message is one UTF-8 JSON text frame that shares the gate with desktop bytes.
    /// </summary>
    Task Text(object value) => Send(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), WebSocketMessageType.Text);

    volatile bool peerVerified;
    public async Task Start(PlatformClient platform, JsonElement offer, CancellationToken cancellation = default)
    {
        // The whole handshake must finish within 15 seconds. It ends earlier if the caller's token
        // fires or Dispose runs, and any failure throws before the listener starts.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Wi-Fi binding is settled before the first connect because OpenSocket dials through
        // selectedNetwork whenever it is set.
        if (NativePathSelection.Normalize(PathPreference)=="热点直连")
        {
            selectedNetwork=NativeNetworkPath.FindWifi();
            NetworkRoute=selectedNetwork is null ? "system-no-wifi" : "wifi-if"+selectedNetwork.InterfaceIndex;
        }
        await OpenSocket(platform, timeout.Token);
        // This preference skips the short-path offer, so the baseline socket stays the route.
        if (NativePathSelection.Normalize(PathPreference)=="兼容中转") PathDecision="compatibility-selected";
        WebSocket? shortCandidate=null;
        JsonElement ready;
        try
        {
        if (NativePathSelection.Normalize(PathPreference)!="兼容中转" && offer.TryGetProperty("shortPath",out var shortOffer))
        {
            // The short candidate is a second socket. The finally below disposes it on every path
            // unless it has been promoted to socket.
            shortCandidate=await NativePathSelection.Open(shortOffer,timeout.Token,selectedNetwork);
            PathDecision=shortCandidate is null ? "gateway-unavailable" : "gateway-available";
            // Only this preference measures both routes; other preferences keep any candidate that
            // opened, without probing it.
            if (shortCandidate is not null && NativePathSelection.Normalize(PathPreference)=="自动选择")
            {
                using var probeTimeout=CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
                probeTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                // The short probe starts first so that both probes run at once. Only the short
                // probe has the 3-second cap.
                var shortProbe=NativePathSelection.Probe(shortCandidate,probeTimeout.Token);
                try
                {
                    BaselineProbeScore=await NativePathSelection.Probe(socket,timeout.Token);
                    ShortProbeScore=await shortProbe;
                    // A losing candidate is closed here, and the baseline socket stays in use.
                    if (!NativePathSelection.ChooseShort(PathPreference,BaselineProbeScore.Value,ShortProbeScore.Value))
                    { shortCandidate?.Dispose(); shortCandidate=null; PathDecision="auto-baseline"; }
                    else PathDecision="auto-gateway";
                }
                catch (Exception) when (!timeout.IsCancellationRequested)
                {
                    // A failed probe retires the short candidate and reopens the baseline socket.
                    try { await shortProbe; } catch { }
                    shortCandidate?.Dispose(); shortCandidate=null;
                    PathDecision="auto-probe-failed";
                    // A ClientWebSocket cannot connect twice, so a new instance is created before
                    // OpenSocket dials again.
                    socket.Dispose(); socket=new ClientWebSocket();
                    await OpenSocket(platform,timeout.Token);
                }
            }
        }
        // The hello asks for short-path version 1 only when a candidate survived; otherwise
        // NativeTransportProfile.Hello builds it.
        await Text(shortCandidate is not null ? new{type="hello",permit=offer.GetProperty("permit").GetString(),shortPathVersion=1} : NativeTransportProfile.Hello(offer.GetProperty("permit").GetString()??""));
        // The handshake is read from socket, which is still the baseline connection; the candidate
        // is swapped in only after ready.
        var challenge=await JsonMessage(timeout.Token);
        if (challenge.GetProperty("type").GetString()!="challenge") throw new Exception("连接验证未完成。");
        // Only challengeId and signature from the platform's signature are forwarded.
        var proof=JsonSerializer.SerializeToElement(platform.SignNative(challenge,offer));
        await Text(new{type="proof",challengeId=proof.GetProperty("challengeId").GetString(),signature=proof.GetProperty("signature").GetString()});
        ready=await JsonMessage(timeout.Token);
        if (ready.GetProperty("type").GetString()!="ready") throw new Exception("原生连接未能准备就绪。");
        PublicKeyPin=ready.GetProperty("publicKeySha256").GetString()??"";
        // The pin must be exactly 64 hex characters, the length of a SHA-256 digest written in
        // hex. ReceiveDesktop builds its RdpPinnedHandshake from this pin.
        if (PublicKeyPin.Length!=64 || PublicKeyPin.Any(c=>!Uri.IsHexDigit(c))) throw new Exception("连接证书信息无效。");
        if (shortCandidate is not null)
        {
            // The ready message must authorize the short path again. If it does not, Start fails
            // instead of falling back.
            if (!ready.TryGetProperty("shortPath",out var authorizedShortOffer))
                throw new InvalidDataException("Short route not authorized");
            // The result of Attach gates SetFilesPaused.
            CanPauseFileTransfers=await NativePathSelection.Attach(shortCandidate,authorizedShortOffer,timeout.Token);
            // After the swap, the short route carries desktop and heartbeat traffic and the old
            // socket becomes the control channel. Clearing shortCandidate keeps the finally from
            // disposing it.
            controlSocket=socket; socket=shortCandidate; shortCandidate=null; Route="gateway-direct";
        }
        }
        finally { shortCandidate?.Dispose(); }
        // Exclusive use and a backlog of one on a system-chosen loopback port admit a single local
        // client.
        listener.Server.ExclusiveAddressUse=true;
        listener.Start(1);
        RelayReadyMilliseconds=ElapsedMilliseconds;
        // Bridge is not awaited, so its outcome reaches callers only through Ended and EndReason.
        _=Bridge();
    }

    /// <summary>
    /// The first attempt connects directly within 6 seconds. On a connection error, a
    /// name-resolution error, or that timeout, a second attempt goes through the system proxy.
    /// </summary>
    async Task OpenSocket(PlatformClient platform,CancellationToken cancellation)
    {
        void Apply(ClientWebSocket target)
        {
            // The origin and the session cookie are applied to each instance because socket
            // options belong to that instance.
            target.Options.SetRequestHeader("Origin",platform.Origin.GetLeftPart(UriPartial.Authority));
            target.Options.SetRequestHeader("Cookie",platform.CookieHeader);
        }
        var connection=(ClientWebSocket)socket;
        Apply(connection);
        // A chosen Wi-Fi path has no proxy fallback.
        if (selectedNetwork is not null)
        {
            await selectedNetwork.Connect(connection,platform.NativeSocket,null,cancellation);
            Route="wifi";
            return;
        }
        // A null proxy forces the first attempt to skip any system proxy.
        connection.Options.Proxy=null;
        using var directTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        directTimeout.CancelAfter(TimeSpan.FromSeconds(6));
        try { await connection.ConnectAsync(platform.NativeSocket,directTimeout.Token); return; }
        catch (Exception error) when (!cancellation.IsCancellationRequested && IsConnectionFailure(error))
        {
            // If the proxy would bypass this origin anyway, a retry would fail the same way, so
            // the error is rethrown.
            if (HttpClient.DefaultProxy.IsBypassed(platform.Origin)) throw;
        }
        var fallback=new ClientWebSocket();
        Apply(fallback);
        // The failed socket is swapped out atomically and disposed.
        Interlocked.Exchange(ref socket,fallback).Dispose();
        // A cancellation that arrived during the failed attempt stops here, before a second
        // connection starts.
        if (cancellation.IsCancellationRequested) { fallback.Dispose(); cancellation.ThrowIfCancellationRequested(); }
        Route="system-proxy";
        await fallback.ConnectAsync(platform.NativeSocket,cancellation);
    }

    static bool IsConnectionFailure(Exception error)
    {
        // Every cancellation counts here. The caller's when clause already excludes the outer
        // token, so what remains is the 6-second direct limit.
        if (error is OperationCanceledException) return true;
        return error is WebSocketException { InnerException: HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError } };
    }

    async Task<JsonElement> JsonMessage(CancellationToken cancellation)
    {
        // At most 8192 bytes per message in total; a binary frame, a close frame or anything
        // longer fails the handshake. Clone keeps the result usable on its own.
        var buffer=new byte[8192];
        using var memory=new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result=await socket.ReceiveAsync(buffer.AsMemory(),cancellation);
            if (result.MessageType!=WebSocketMessageType.Text || memory.Length+result.Count>8192) throw new Exception("连接验证响应异常。");
            memory.Write(buffer,0,result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(memory.ToArray()).RootElement.Clone();
    }
    async Task Bridge()
    {
        // Exactly one path raises Ended. informUi covers the normal end, and the finally covers
        // errors, both keyed on whether stop was already cancelled.
        try
        {
        using var accept=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // If no local client connects within 20 seconds, the catch below records
        // RDP_CLIENT_DID_NOT_CONNECT.
        accept.CancelAfter(TimeSpan.FromSeconds(20));
        client=await listener.AcceptTcpClientAsync(accept.Token);
        LocalClientAccepted=true;
        // The listener closes after the first accept, so no second local process can join.
        listener.Stop();
        client.NoDelay=true;
        var outbound=Task.Run(async()=>{
            // Each read is sent and awaited before the next read, so the pooled buffer is never
            // reused during a send.
            var local=ArrayPool<byte>.Shared.Rent(32768);
            try
            {
                int read;
                // A zero-byte read means the local client closed, which ends this task and with it
                // the session.
                while ((read=await client.GetStream().ReadAsync(local,stop.Token))>0)
                {
                    Interlocked.Add(ref LocalBytesSent,read);
                    await Send(local.AsMemory(0,read),WebSocketMessageType.Binary);
                }
            }
            finally { ArrayPool<byte>.Shared.Return(local); }
        });
        // Seeded before the timer starts, so the silence check counts from the start of the bridge
        // rather than from zero.
        lastHeartbeatReply=Stopwatch.GetTimestamp();
        var inbound=Task.Run(()=>ReceiveDesktop(client.GetStream()));
        var heartbeat=Task.Run(async()=>{
            using var timer=new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                // More than 16 seconds without an accepted echo, about three missed ticks, ends
                // the session as NETWORK_TIMEOUT.
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastHeartbeatReply)).TotalSeconds>16)
                { EndReason="NETWORK_TIMEOUT"; return; }
                // Only one heartbeat is ever outstanding, so each measured round trip belongs to
                // the latest sequence.
                if (Interlocked.Read(ref heartbeatAcknowledged)==Interlocked.Read(ref heartbeatSequence))
                {
                    Interlocked.Exchange(ref heartbeatSent,Stopwatch.GetTimestamp());
                    var sequence=Interlocked.Increment(ref heartbeatSequence);
                    // An active desktop keeps the main socket saturated. Control
                    // liveness must remain a normal tunnel message instead of a
                    // separate WebSocket PING that waits behind active video.
                    await Text(new { type="heartbeat", sequence });
                }
            }
        });
        // Without a control socket, this task only waits for stop and never ends the session
        // itself.
        var authorization=controlSocket is null ? Task.Delay(Timeout.Infinite,stop.Token) : WatchAuthorization(controlSocket);
        // Whichever task finishes first, normally or with an error, ends the session.
        await Task.WhenAny(inbound,outbound,heartbeat,authorization);
        // Read before Dispose cancels stop. If stop was already cancelled, an outside Dispose
        // ended the session and no Ended event is raised.
        var informUi=!stop.IsCancellationRequested;
        Dispose();
        // The remaining tasks are awaited so their errors are observed. A failure with no recorded
        // reason becomes TRANSPORT_CLOSED; the cancellation Dispose caused is not a failure.
        try { await Task.WhenAll(inbound,outbound,heartbeat,authorization); } catch(Exception error) { if(error is not OperationCanceledException && EndReason.Length==0)EndReason="TRANSPORT_CLOSED"; }
        if(informUi)Ended?.Invoke(EndReason.Length>0 ? EndReason : "DISCONNECTED");
        }
        catch(OperationCanceledException){ if(!stop.IsCancellationRequested && !LocalClientAccepted)EndReason="RDP_CLIENT_DID_NOT_CONNECT"; }
        catch{ EndReason="TRANSPORT_CLOSED"; }
        finally { if(!stop.IsCancellationRequested){Dispose();Ended?.Invoke(EndReason.Length>0?EndReason:"DISCONNECTED");} }
    }

    async Task WatchAuthorization(WebSocket control)
    {
        // The watcher's reason is kept only while the session is not already stopping.
        var reason=await NativeAuthorization.Watch(control,stop.Token);
        if (!stop.IsCancellationRequested) EndReason=reason;
    }

    internal async Task SetFilesPaused(bool paused)
    {
        // Valid only on a route whose Attach reported file control. The control object is created
        // on first use and tied to stop.
        if (!CanPauseFileTransfers) throw new InvalidOperationException("Independent file control unavailable");
        files??=new NativeFileTransferControl(stop.Token);
        await files.Set(paused,Text,null);
    }

    async Task ReceiveDesktop(NetworkStream desktop)
    {
        // An InvalidDataException or CryptographicException from the pinned handshake ends the
        // session as CERTIFICATE_NOT_VERIFIED.
        try
        {
        using var pinned=new RdpPinnedHandshake(PublicKeyPin);
        using var mixed=new MemoryStream();
        // One 64 KB buffer serves both frame types. Each binary fragment is forwarded as it
        // arrives.
        var buffer=ArrayPool<byte>.Shared.Rent(65536);
        try
        {
        while(!stop.IsCancellationRequested)
        {
            var result=await socket.ReceiveAsync(buffer.AsMemory(),stop.Token);
            if(result.MessageType==WebSocketMessageType.Close)
            {
                // Preserve the first peer classification if we already performed
                // an explicit fatal policy close; otherwise this is a peer close.
                EndReason=socket.CloseStatusDescription??"DISCONNECTED";
                break;
            }
            if(result.MessageType==WebSocketMessageType.Binary)
            {
                Interlocked.Add(ref RelayBytesReceived,result.Count);
                // Writes are timed only once verification has happened, so the handshake phase
                // does not skew the figures.
                var sampleWrite=peerVerified;
                var writeStarted=Stopwatch.GetTimestamp();
                await pinned.Forward(desktop,buffer.AsMemory(0,result.Count),stop.Token);
                if(sampleWrite)
                {
                    var microseconds=Microseconds(writeStarted);
                    Interlocked.Increment(ref NativeWriteCount);
                    Interlocked.Add(ref NativeWriteMicroseconds,microseconds);
                    Maximum(ref NativeWriteMaxMicroseconds,microseconds);
                    // A write of 16 ms or more counts as slow; for example, 17000 µs increments
                    // NativeWriteSlowCount.
                    if(microseconds>=16000) Interlocked.Increment(ref NativeWriteSlowCount);
                }
                // Verification is latched once, and its time is recorded.
                if(!peerVerified && pinned.Verified) {TlsVerifiedMilliseconds=ElapsedMilliseconds;peerVerified=true;}
                continue;
            }
            // Control messages are capped at 8192 bytes across all fragments. A larger one throws
            // IOException, which escapes the loop and ends the session.
            if(mixed.Length+result.Count>8192) throw new IOException();
            mixed.Write(buffer,0,result.Count);
            if(!result.EndOfMessage) continue;
            using var message=JsonDocument.Parse(mixed.ToArray());
            // Cleared so that the next control message starts empty.
            mixed.SetLength(0);
            var root=message.RootElement;
            if(root.GetProperty("type").GetString()=="file-transfer")
            { if(CanPauseFileTransfers) files?.Acknowledge(root); continue; }
            if(root.GetProperty("type").GetString()!="heartbeat") continue;
            var sequence=root.GetProperty("sequence").GetInt64();
            // Stale sequences are ignored, so only the echo of the outstanding heartbeat counts.
            if(sequence!=Interlocked.Read(ref heartbeatSequence)) continue;
            var receivedAt=Stopwatch.GetTimestamp();
            // For example, a heartbeat echoed 40 ms after heartbeatSent adds a 40 ms sample.
            var elapsed=Stopwatch.GetElapsedTime(Interlocked.Read(ref heartbeatSent),receivedAt).TotalMilliseconds;
            Interlocked.Exchange(ref lastHeartbeatReply,receivedAt);
            Interlocked.Exchange(ref heartbeatAcknowledged,sequence);
            lock (recentRoundTrips)
            {
                // The oldest sample is dropped so the queue holds the latest 120.
                if (recentRoundTrips.Count==TimingSampleLimit) recentRoundTrips.Dequeue();
                recentRoundTrips.Enqueue(elapsed);
            }
        }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
        catch(InvalidDataException error){PeerFailure=error.Message;EndReason="CERTIFICATE_NOT_VERIFIED";}
        catch(CryptographicException){PeerFailure="certificate-format";EndReason="CERTIFICATE_NOT_VERIFIED";}
    }
    // Median, 95th percentile and maximum of the recent heartbeat round trips.
    internal (int Samples, int? MedianMs, int? P95Ms, int? MaximumMs) RoundTripSummary()
    {
        // Copied under the receive loop's lock and sorted outside it.
        double[] samples;lock(recentRoundTrips) samples=recentRoundTrips.ToArray();
        if(samples.Length==0) return (0,null,null,null);
        Array.Sort(samples);
        // Nearest rank at index ceil(fraction*n)-1. With 10 samples the median is the 5th
        // smallest, the P95 is the 10th, and a fraction of 1 gives the largest.
        int Percentile(double fraction)=>(int)Math.Round(samples[(int)Math.Ceiling(fraction*samples.Length)-1]);
        return (samples.Length,Percentile(0.5),Percentile(0.95),Percentile(1));
    }
    public event Action<string>? Ended;

    /// <summary>
    /// Meaningful only after Start, because the listener binds port 0 to a free port.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose()
    {
        // Cancelling stop first lets the running loops see the shutdown before their sockets are
        // torn down.
        if (Interlocked.Exchange(ref disposed,1) != 0) return;
        stop.Cancel();
        // Abort ends any pending receive at once instead of waiting for a close handshake.
        controlSocket?.Abort(); controlSocket?.Dispose();
        udp?.Dispose();
        listener.Stop();
        client?.Dispose(); socket.Abort(); socket.Dispose(); selectedNetwork?.Dispose();
    }
}

/// <summary>
/// Set retries the compare-exchange until it stores the value, or until it finds a reason that
/// NativeRecovery.Terminal treats as final; that reason then stays.
/// </summary>
sealed class NativeTermination
{
    string reason = "";
    internal string Reason => Volatile.Read(ref reason);
    internal void Set(string value)
    {
        while (true)
        {
            var original = Volatile.Read(ref reason);
            if (NativeRecovery.Terminal(original)) return;
            // The reference check detects a concurrent writer, and the loop then retries against
            // the new value.
            if (ReferenceEquals(Interlocked.CompareExchange(ref reason,value,original),original)) return;
        }
    }
}
static class NativeTransportProfile
{
    internal const bool AllowsUdp=false;

    internal static object Hello(string permit)
    {
        if(string.IsNullOrWhiteSpace(permit))throw new ArgumentException("A platform permit is required",nameof(permit));
        return new{type="hello",permit};
    }
}
