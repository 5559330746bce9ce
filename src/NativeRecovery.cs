/*
 * Run calls the connect delegate in a loop, pausing before every attempt; failures go through
 * Retryable, which uses Terminal to stop at once. Attempts is never reset, so it keeps counting
 * across Run calls.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CloudDesktop.Client {
  internal sealed class NativeRecovery {
    internal const int DefaultWindowSeconds=45;
    internal int Attempts { get; private set; }
    internal static bool Terminal(string reason)=>reason=="LOCAL_DISCONNECT"||reason=="AUTHORIZATION_REVOKED"||reason=="AUTH_TIMEOUT"||reason=="CERTIFICATE_NOT_VERIFIED"||reason=="AUTHORIZATION_PROTOCOL_ERROR"||reason=="PROTOCOL_ERROR";
    /// <summary>
    /// Walks the whole InnerException chain, so a terminal cause wrapped in a retryable exception
    /// still stops the retries.
    /// </summary>
    internal static bool Terminal(Exception e) { for(Exception c=e;c!=null;c=c.InnerException) { if(c is AuthenticationException||c is CryptographicException||c is System.IO.InvalidDataException) return true; if(c is NativeConnectionException n&&Terminal(n.Reason)) return true; if(c is NativeSocketClosedException s&&Terminal(s.Reason)) return true; if(c is PlatformException p&&!TransientStatus(p.Status)) return true; } return false; }
    static bool TransientStatus(int status)=>status==408||(status>=502&&status<=504);
    /// <summary>
    /// Only the outer exception's type is checked for retry, while Terminal inspects every inner
    /// one.
    /// </summary>
    internal static bool Retryable(Exception error)=>!Terminal(error)&&(error is System.IO.IOException||error is HttpRequestException||error is SocketException||error is WebSocketException||error is TimeoutException||error is OperationCanceledException||(error is PlatformException p&&TransientStatus(p.Status)));
    internal async Task Run(Func<int,CancellationToken,Task> connect,CancellationToken cancellation,TimeSpan?window=null,Func<int,TimeSpan>backoff=null) {
      // Cancellation by the caller or the end of the window both cancel this token.
      using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(window??TimeSpan.FromSeconds(DefaultWindowSeconds));
      while(true) {
        // The pause also comes before the first attempt. The default is min(5, attempt) seconds:
        // attempt 1 waits 1s, attempt 7 waits 5s.
        deadline.Token.ThrowIfCancellationRequested();int attempt=++Attempts;await Task.Delay(backoff?.Invoke(attempt)??TimeSpan.FromSeconds(Math.Min(5,attempt)),deadline.Token);
        // Once the deadline is cancelled, or the error is not retryable, the exception leaves Run.
        try { await connect(attempt,deadline.Token);return; } catch(Exception e) when(!deadline.IsCancellationRequested&&Retryable(e)) { }
      }
    }
  }
}
