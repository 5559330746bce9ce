/*
 * Exceptions that carry a session end reason. NativeSocketClosedException reports a WebSocket that
 * the peer closed, with its close description; NativeConnectionException reports a connection
 * that ended before the desktop logged on. NativeRecovery.Terminal reads Reason from both to decide
 * whether a retry is pointless, and NativeAuthorization.Watch returns it as the watch result. Both
 * are I/O failures, so NativeRecovery.Retryable retries them unless the reason is terminal.
 */
namespace CloudDesktop.Client;

/// <summary>
/// The peer closed the socket; Reason is its close description, such as "AUTHORIZATION_REVOKED".
/// </summary>
sealed class NativeSocketClosedException(string reason) : IOException(reason)
{
    internal string Reason { get; } = reason;
}

/// <summary>
/// A connection attempt ended with Reason before it was established.
/// </summary>
sealed class NativeConnectionException(string reason) : IOException(reason)
{
    internal string Reason { get; } = reason;
}
