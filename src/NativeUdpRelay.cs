/*
 * Relays datagrams between a loopback UDP socket and one remote IPv4 endpoint. Each payload is
 * sealed with AES-GCM behind a per-session header, and replayed, forged or foreign packets are
 * dropped on the way back. The constructor validates a JSON offer and opens both sockets. Qualify
 * can then send twelve timed probes and judge their round trips. Start launches the two loops in
 * Run, which share the encoder, the decoder and the replay state until Dispose or a socket error
 * stops them. Public counters record traffic, rejections and peer changes.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace CloudDesktop.Client;

internal sealed class NativeUdpRelay : IDisposable
{
    private readonly UdpClient local;
    private readonly UdpClient remote;
    private readonly AesGcm cipher;
    /// <summary>
    /// Sixteen session bytes, written at header offset 4 of every sent packet and required to match
    /// at that offset on every received one.
    /// </summary>
    private readonly byte[] session;
    internal string Username { get; }
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Replay window: counters already accepted, pruned so that only values above high minus 1024
    /// stay.
    /// </summary>
    private readonly HashSet<ulong> seen = new();
    private IPEndPoint? nativePeer;
    /// <summary>
    /// The outbound counter is pre-incremented, so the first packet carries 1, which fits Decode's
    /// refusal of 0. The value high is the largest counter that has passed authentication.
    /// </summary>
    private ulong sent, high;
    /// <summary>
    /// These are ints so that Interlocked and Volatile can act on them as flags.
    /// </summary>
    private int disposed, running;
    internal long SentPackets, ReceivedPackets, RejectedPackets, OversizeNativePackets, PeerChanges;
    internal int MaximumNativePacket;
    internal NativeUdpRelay(int port, JsonElement offer)
    {
        if (offer.GetProperty("version").GetInt32() != 2) throw new InvalidDataException();
        var sessionId = offer.GetProperty("sessionId").GetString() ?? "";
        if (!Guid.TryParseExact(sessionId, "D", out var id)) throw new InvalidDataException();
        // The hex of the "N" form gives the GUID's bytes in text order, not the order
        // Guid.ToByteArray uses.
        session = Convert.FromHexString(id.ToString("N"));
        Username = offer.GetProperty("username").GetString() ?? "";
        if (Username != "CDU-" + sessionId) throw new InvalidDataException();
        if (!IPAddress.TryParse(offer.GetProperty("host").GetString() ?? "", out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidDataException();
        var destinationPort = offer.GetProperty("port").GetInt32();
        if (destinationPort is < 1024 or > 65535) throw new InvalidDataException();
        byte[] key = Convert.FromBase64String(offer.GetProperty("packetKey").GetString() ?? "");
        if (key.Length != 32) throw new InvalidDataException();
        // A 32-byte key gives AES-256 with a 16-byte tag. The key copy is zeroed even if
        // construction throws.
        try { cipher = new AesGcm(key, 16); }
        finally { CryptographicOperations.ZeroMemory(key); }
        local = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        remote = new UdpClient(AddressFamily.InterNetwork);
        remote.Connect(address, destinationPort);
    }
    internal void Start()
    {
        if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(NativeUdpRelay));
        // Only the first call starts Run. A second call throws instead of starting a second pair
        // of loops.
        if (Interlocked.Exchange(ref running, 1) != 0) throw new InvalidOperationException();
        _ = Run();
    }
    internal async Task<bool> Qualify(CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(8000);
        var probes = new Dictionary<string, (long Timestamp, int Profile)>(StringComparer.Ordinal);
        var samples = new List<double>();
        var counts = new int[3];
        async Task Observe()
        {
            while (!deadline.IsCancellationRequested)
            {
                var packet = (await remote.ReceiveAsync(deadline.Token)).Buffer;
                var probe = Decode(packet, 1);
                if (probe is null || probe.Length < 16) continue;
                var key = Convert.ToHexString(probe.AsSpan(0, 16));
                lock (probes)
                {
                    if (!probes.Remove(key, out var sent)) continue;
                    // The echo must have the length that was sent for that profile, or it is not
                    // counted.
                    if (probe.Length != new[] { 16, 1186, 1472 }[sent.Profile]) continue;
                    var delay = Stopwatch.GetElapsedTime(sent.Timestamp).TotalMilliseconds;
                    // Replies slower than 800 ms are dropped but still consume their probe key, so
                    // that profile can no longer reach four.
                    if (delay <= 800) { samples.Add(delay); counts[sent.Profile]++; }
                    if (samples.Count == 12) break;
                }
            }
        }
        var observer = Observe();
        for (var profile = 0; profile < 3 && !deadline.IsCancellationRequested; profile++)
        {
            int size = new[] { 16, 1186, 1472 }[profile];
            for (var repeat = 0; repeat < 4; repeat++)
            {
                var body = new byte[size];
                RandomNumberGenerator.Fill(body);
                lock (probes) probes[Convert.ToHexString(body.AsSpan(0, 16))] = (Stopwatch.GetTimestamp(), profile);
                await remote.SendAsync(Encode(body, 1), deadline.Token);
                // Sends are spaced 200 to 499 ms apart. Only the deadline's own cancellation is
                // swallowed here, so a cancellation by the caller propagates.
                try { await Task.Delay(200 + RandomNumberGenerator.GetInt32(300), deadline.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
            }
        }
        // Waits until the observer ends, after twelve samples or an error, or until the
        // eight-second deadline fires.
        try { await Task.WhenAny(observer, Task.Delay(Timeout.Infinite, deadline.Token)); }
        catch (OperationCanceledException) { }
        // Passes only if all 12 probes came back, four from each size, with a mean delay of at
        // most 300 ms.
        return samples.Count == 12 && counts.All(count => count == 4) && samples.Average() <= 300;
    }
    private byte[] Encode(byte[] payload, byte kind)
    {
        // Layout: bytes 0–3 are the magic, 4–19 the session, 20 is left zero, 21 is the kind,
        // 22–29 the big-endian counter, then the ciphertext and a 16-byte tag. Bytes 0–29 are the
        // associated data.
        var packet = new byte[46 + payload.Length]; "CDU2"u8.CopyTo(packet); session.CopyTo(packet, 4);
        packet[21] = kind; BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(22), ++sent);
        // The nonce is four zero bytes plus the counter. Decode instead expects a 1 in nonce byte
        // 3 and in header byte 20.
        byte[] nonce = new byte[12]; packet.AsSpan(22, 8).CopyTo(nonce.AsSpan(4));
        lock (cipher) cipher.Encrypt(nonce, payload, packet.AsSpan(30, payload.Length), packet.AsSpan(30 + payload.Length, 16), packet.AsSpan(0, 30));
        return packet;
    }
    private byte[]? Decode(byte[] packet, byte kind)
    {
        if (packet.Length < 46 || packet.Length > 1600 || !packet.AsSpan(0, 4).SequenceEqual("CDU2"u8)
            || !packet.AsSpan(4, 16).SequenceEqual(session) || packet[20] != 1 || packet[21] != kind)
        { Interlocked.Increment(ref RejectedPackets); return null; }
        var counter = BinaryPrimitives.ReadUInt64BigEndian(packet.AsSpan(22));
        // With high at 5000, counter 3976 (5000 − 1024) is rejected and 3977 is accepted if it is
        // not in seen. These checks run before decryption.
        if (counter == 0 || seen.Contains(counter) || (high >= 1024 && counter <= high - 1024))
        { Interlocked.Increment(ref RejectedPackets); return null; }
        byte[] nonce = new byte[12]; nonce[3] = 1; packet.AsSpan(22, 8).CopyTo(nonce.AsSpan(4));
        var payload = new byte[packet.Length - 46];
        try
        {
            lock (cipher) cipher.Decrypt(nonce, packet.AsSpan(30, payload.Length), packet.AsSpan(30 + payload.Length, 16), payload, packet.AsSpan(0, 30));
        }
        catch (CryptographicException) { Interlocked.Increment(ref RejectedPackets); return null; }
        // The window moves only after authentication succeeds, so a forged packet can never
        // advance high.
        high = Math.Max(high, counter); seen.Add(counter);
        if (high >= 1024) seen.RemoveWhere(n => n <= high - 1024);
        return payload;
    }
    private async Task Run()
    {
        var outbound = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var received = await local.ReceiveAsync(stop.Token); MaximumNativePacket = Math.Max(MaximumNativePacket, received.Buffer.Length);
                if (!IPAddress.IsLoopback(received.RemoteEndPoint.Address)) continue;
                // 1554 payload bytes plus the 46 bytes of framing equal the 1600-byte cap that
                // Decode enforces.
                if (received.Buffer.Length > 1554) { Interlocked.Increment(ref OversizeNativePackets); continue; }
                // The first loopback sender is pinned as the only peer. Datagrams from any other
                // local port are counted and dropped.
                nativePeer ??= received.RemoteEndPoint;
                if (!nativePeer.Equals(received.RemoteEndPoint)) { Interlocked.Increment(ref PeerChanges); continue; }
                await remote.SendAsync(Encode(received.Buffer, 0), stop.Token); Interlocked.Increment(ref SentPackets);
            }
        });
        var inbound = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var received = await remote.ReceiveAsync(stop.Token); var payload = Decode(received.Buffer, 0);
                if (payload is null) continue;
                // Authenticated payloads that arrive before any local sender is known are dropped,
                // but they are still counted as received.
                if (nativePeer is not null) await local.SendAsync(payload, nativePeer, stop.Token);
                Interlocked.Increment(ref ReceivedPackets);
            }
        });
        try { await Task.WhenAny(outbound, inbound); }
        catch (OperationCanceledException) { }
        catch (SocketException) { }
        finally
        {
            // When either loop ends, Dispose cancels and closes both sockets, which ends the other
            // loop. The cipher is released only after both loops have finished.
            Dispose();
            try { await Task.WhenAll(outbound, inbound); } catch { }
            cipher.Dispose();
        }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel(); local.Dispose(); remote.Dispose();
        // Once Run has started, its finally block owns disposal of the cipher.
        if (Volatile.Read(ref running) == 0) cipher.Dispose();
    }
}
