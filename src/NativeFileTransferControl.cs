/*
 * Pauses and resumes file transfers on a short route that reported independent file control.
 * Set sends a numbered file-transfer request and waits until the receive loop hands the matching
 * reply to Acknowledge; Paused then follows the acknowledged state. Only one change is in flight
 * at a time, and each one ends after a timeout or when the session stops.
 */
using System.Text.Json;

namespace CloudDesktop.Client;

sealed class NativeFileTransferControl(CancellationToken stop)
{
    /// <summary>
    /// Admits one change at a time, so at most one request awaits its reply.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    long sequence;
    /// <summary>
    /// The outstanding request and its completion, replaced under the lock on gate.
    /// </summary>
    (long Sequence, bool Paused, TaskCompletionSource<bool> Reply)? waiting;
    volatile bool acknowledged;

    /// <summary>
    /// The state the platform last acknowledged; false until the first acknowledgement.
    /// </summary>
    internal bool Paused => acknowledged;

    /// <summary>
    /// Sends {type:"file-transfer", sequence, paused} through send and completes when the reply
    /// is acknowledged. Throws TimeoutException after timeout (8 seconds by default), and
    /// OperationCanceledException when the session stops.
    /// </summary>
    internal async Task Set(bool paused, Func<object, Task> send, TimeSpan? timeout)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(8));
        await gate.WaitAsync(deadline.Token);
        try
        {
            var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var current = ++sequence;
            lock (gate) waiting = (current, paused, reply);
            using var expiry = deadline.Token.Register(() => reply.TrySetException(stop.IsCancellationRequested ? new OperationCanceledException(stop) : new TimeoutException()));
            await send(new { type = "file-transfer", sequence = current, paused });
            await reply.Task;
        }
        finally
        {
            lock (gate) waiting = null;
            gate.Release();
        }
    }

    /// <summary>
    /// Called by the receive loop with each file-transfer message. Only the reply that repeats the
    /// outstanding sequence and state completes it; anything else is ignored.
    /// </summary>
    internal void Acknowledge(JsonElement message)
    {
        if (!message.TryGetProperty("sequence", out var number) || number.ValueKind != JsonValueKind.Number || !number.TryGetInt64(out var echoed)
            || !message.TryGetProperty("paused", out var state) || state.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return;
        lock (gate)
        {
            if (waiting is not { } request || request.Sequence != echoed || request.Paused != state.GetBoolean()) return;
            acknowledged = request.Paused;
            request.Reply.TrySetResult(true);
        }
    }
}
