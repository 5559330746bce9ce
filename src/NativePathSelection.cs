/*
 * Chooses and prepares the route a native session uses. Normalize maps the stored preference to
 * one of the four menu entries. Text and Read move one JSON text message over a WebSocket. Open
 * dials the short gateway route that a permit offers, Probe times echoed probes on a route so that
 * ChooseShort can compare two routes, and Attach binds an opened short route to the session that
 * the ready message authorized.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace CloudDesktop.Client;

static class NativePathSelection
{
    /// <summary>
    /// The same cap NativeRelay.JsonMessage applies: a control message may not exceed 8192 bytes
    /// across all of its fragments.
    /// </summary>
    const int MessageLimit = 8192;
    const int ProbeCount = 3;

    /// <summary>
    /// Returns the preference when it is one of the known entries; null or anything else becomes
    /// "热点直连", the default and the menu's recommended entry.
    /// </summary>
    internal static string Normalize(string? preference) =>
        preference is "热点直连" or "直连" or "自动选择" or "兼容中转" ? preference : "热点直连";

    /// <summary>
    /// Sends value as one UTF-8 JSON text message. Callers serialize their own writes.
    /// </summary>
    internal static Task Text(WebSocket socket, object value, CancellationToken cancellation) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))), WebSocketMessageType.Text, true, cancellation);

    /// <summary>
    /// Reads one JSON text message and returns a clone that outlives the parsed document. A close
    /// throws NativeSocketClosedException with the peer's description ("DISCONNECTED" when it gave
    /// none); a binary or oversized message throws InvalidDataException, and bad JSON JsonException.
    /// </summary>
    internal static async Task<JsonElement> Read(WebSocket socket, CancellationToken cancellation)
    {
        var buffer = new byte[MessageLimit];
        var length = 0;
        WebSocketReceiveResult result;
        do
        {
            // Each fragment lands after the previous ones; a full buffer with more to come means
            // the message is over the limit.
            if (length == MessageLimit) throw new InvalidDataException("Control message too large");
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, MessageLimit - length), cancellation);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new NativeSocketClosedException(socket.CloseStatusDescription is { Length: > 0 } reason ? reason : "DISCONNECTED");
            if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException("Binary control message");
            length += result.Count;
        } while (!result.EndOfMessage);
        using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(buffer, 0, length));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Opens the short route named by offer.url, through network when one was chosen. Returns null
    /// when the URL is not an absolute ws or wss address, or when the route fails or takes longer
    /// than 3 seconds; cancellation of the caller's token propagates instead.
    /// </summary>
    internal static async Task<WebSocket?> Open(JsonElement offer, CancellationToken cancellation, NativeNetworkPath? network)
    {
        if (!offer.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var address) || address.Scheme is not ("ws" or "wss"))
            return null;
        var socket = new ClientWebSocket();
        try
        {
            if (network is not null) await network.Connect(socket, address, TimeSpan.FromSeconds(3), cancellation);
            else
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                // WaitAsync ends the wait even where the handshake ignores the token (Mono's
                // socket does while it waits for the upgrade response); Dispose below drops it.
                await socket.ConnectAsync(address, timeout.Token).WaitAsync(timeout.Token);
            }
            return socket;
        }
        catch (Exception)
        {
            socket.Dispose();
            if (cancellation.IsCancellationRequested) throw;
            return null;
        }
    }

    /// <summary>
    /// Sends numbered probes one at a time and returns the median round trip in milliseconds;
    /// lower is better. An echo that is not the probe just sent throws InvalidDataException.
    /// </summary>
    internal static async Task<double> Probe(WebSocket socket, CancellationToken cancellation)
    {
        var samples = new double[ProbeCount];
        for (var sequence = 1; sequence <= ProbeCount; sequence++)
        {
            var clock = Stopwatch.StartNew();
            await Text(socket, new { type = "probe", sequence }, cancellation);
            var echo = await Read(socket, cancellation);
            if (!Is(echo, "probe") || !echo.TryGetProperty("sequence", out var number) || number.ValueKind != JsonValueKind.Number
                || !number.TryGetInt64(out var echoed) || echoed != sequence)
                throw new InvalidDataException("Probe reply mismatch");
            samples[sequence - 1] = clock.Elapsed.TotalMilliseconds;
        }
        Array.Sort(samples);
        return samples[ProbeCount / 2];
    }

    /// <summary>
    /// "自动选择" keeps the short route when it scores no worse than the baseline, "兼容中转" never
    /// takes it, and the other preferences always do.
    /// </summary>
    internal static bool ChooseShort(string preference, double baseline, double candidate) => Normalize(preference) switch
    {
        "自动选择" => candidate <= baseline,
        "兼容中转" => false,
        _ => true,
    };

    /// <summary>
    /// Presents the token from ready.shortPath and returns whether the attached route carries its
    /// own file-transfer control. Any reply other than "attached" throws InvalidDataException.
    /// </summary>
    internal static async Task<bool> Attach(WebSocket socket, JsonElement authorization, CancellationToken cancellation)
    {
        if (!authorization.TryGetProperty("token", out var token) || token.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Short route token missing");
        await Text(socket, new { type = "attach", token = token.GetString() }, cancellation);
        var reply = await Read(socket, cancellation);
        if (!Is(reply, "attached")) throw new InvalidDataException("Short route not attached");
        return reply.TryGetProperty("fileControl", out var files) && files.ValueKind == JsonValueKind.True;
    }

    static bool Is(JsonElement message, string type) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty("type", out var value)
        && value.ValueKind == JsonValueKind.String && value.GetString() == type;
}
