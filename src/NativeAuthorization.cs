/*
 * Runs a numbered heartbeat over the authorization WebSocket and turns the way it ends into a
 * reason string. Each round sends a heartbeat, waits for the matching echo before a per-round
 * deadline, then pauses one second. The result is the socket's close reason, a protocol-error
 * code, a channel-closed code, or an empty string when the caller cancelled.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace CloudDesktop.Client;

internal static class NativeAuthorization
{
    /// <summary>
    /// Budget in seconds for one send-and-echo round. When it runs out, only the linked token is
    /// cancelled, so the cancellation filter below does not match and the catch-all returns the
    /// channel-closed code.
    /// </summary>
    internal const int HeartbeatTimeoutSeconds = 6;

    internal static async Task<string> Watch(WebSocket control, CancellationToken cancellation)
    {
        try
        {
            var sequence = 0L;
            while (!cancellation.IsCancellationRequested)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                deadline.CancelAfter(TimeSpan.FromSeconds(HeartbeatTimeoutSeconds));
                await NativePathSelection.Text(control, new { type = "heartbeat", sequence = ++sequence }, deadline.Token);
                var response = await NativePathSelection.Read(control, deadline.Token);
                // The reply must repeat the type and the counter just sent. After sending sequence
                // 3, a reply carrying 2 is a protocol error.
                if (response.GetProperty("type").GetString() != "heartbeat" || response.GetProperty("sequence").GetInt64() != sequence)
                {
                    return "AUTHORIZATION_PROTOCOL_ERROR";
                }
                await Task.Delay(1000, cancellation);
            }
        }
        catch (NativeSocketClosedException error)
        {
            return error.Reason;
        }
        catch (Exception error) when (
            error is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException
        )
        {
            return "AUTHORIZATION_PROTOCOL_ERROR";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            return "AUTHORIZATION_CHANNEL_CLOSED";
        }
        // Reached only when the caller's token stopped the loop, so an empty string means the stop
        // was requested.
        return "";
    }
}
