/*
 * .NET 8 APIs that net48 or Mono lack, filled in one place with only the members the client calls.
 * Extension members keep the first commit's lines as written. ECDsa and AesGcm are types of the
 * framework's own names (they shadow the framework's, warning CS0436) because Mono's ECDsa throws
 * and net48 has no AesGcm; BouncyCastle does the work.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    /// <summary>ECDSA over a named curve (the client uses P-256 with SHA-256 and DER signatures).</summary>
    internal sealed class ECDsa : IDisposable
    {
        private readonly ECPrivateKeyParameters privateKey;
        private readonly ECPublicKeyParameters publicKey;

        private ECDsa(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey) { this.privateKey = privateKey; this.publicKey = publicKey; }

        public static ECDsa Create(ECCurve curve)
        {
            var parameters = ECNamedCurveTable.GetByOid(new Org.BouncyCastle.Asn1.DerObjectIdentifier(curve.Oid.Value));
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECNamedDomainParameters(new Org.BouncyCastle.Asn1.DerObjectIdentifier(curve.Oid.Value), parameters), new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            return new ECDsa((ECPrivateKeyParameters)pair.Private, (ECPublicKeyParameters)pair.Public);
        }

        public byte[] ExportSubjectPublicKeyInfo() => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();

        /// <summary>
        /// Any hash but SHA-256 throws before a signer is built. The nonce comes from an
        /// HMAC-SHA-256 calculator, so one key signing the same data twice gives the same
        /// signature. Rfc3279DerSequence yields a DER sequence of r and s; the other format yields
        /// r then s at fixed width, 64 bytes for P-256.
        /// </summary>
        public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported.");
            var signer = new DsaDigestSigner(new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest())), new Sha256Digest(),
                format == DSASignatureFormat.Rfc3279DerSequence ? StandardDsaEncoding.Instance : PlainDsaEncoding.Instance);
            signer.Init(true, privateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Only managed BouncyCastle objects are held, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>AES-GCM with a fixed tag size, as NativeUdpRelay seals its packets.</summary>
    internal sealed class AesGcm : IDisposable
    {
        /// <summary>
        /// Held as a private copy, so later changes to the caller's array do not reach the cipher,
        /// and Dispose clears only this copy.
        /// </summary>
        private readonly byte[] key;
        private readonly int tagSize;

        public AesGcm(byte[] key, int tagSizeInBytes) { this.key = (byte[])key.Clone(); tagSize = tagSizeInBytes; }

        /// <summary>
        /// A new GCM cipher is made for every call, so each operation binds its own nonce and
        /// associated data and no cipher state carries between calls. The tag size is given in
        /// bits, for example 16 bytes becomes 128.
        /// </summary>
        private GcmBlockCipher Cipher(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associated)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associated.ToArray()));
            return cipher;
        }

        /// <summary>
        /// BouncyCastle writes the ciphertext and then the tag into one buffer, which is split
        /// here. With 100 plaintext bytes and a 16-byte tag, output holds 116 bytes: the first 100
        /// go to ciphertext and the last 16 to tag. A ciphertext or tag span that is too short
        /// throws during the copy.
        /// </summary>
        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            var cipher = Cipher(true, nonce, associatedData);
            var output = new byte[plaintext.Length + tagSize];
            int written = cipher.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
            cipher.DoFinal(output, written);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, tagSize).CopyTo(tag);
        }

        /// <summary>
        /// The ciphertext and tag are joined again in the order BouncyCastle expects. DoFinal
        /// checks the tag, and a mismatch becomes CryptographicException before anything is copied,
        /// so plaintext is written only after the tag matches.
        /// </summary>
        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            var cipher = Cipher(false, nonce, associatedData);
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            var output = new byte[ciphertext.Length];
            try { cipher.DoFinal(output, cipher.ProcessBytes(input, 0, input.Length, output, 0)); }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException error) { throw new CryptographicException(error.Message); }
            output.CopyTo(plaintext);
        }

        /// <summary>
        /// Zeroes the held key copy.
        /// </summary>
        public void Dispose() => Array.Clear(key, 0, key.Length);
    }
}

namespace System.Threading
{
    /// <summary>Ticks at a fixed period; a wait that starts late completes at once.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        /// <summary>
        /// Dispose cancels this source, which ends a pending wait with false.
        /// </summary>
        private readonly CancellationTokenSource disposed = new();
        /// <summary>
        /// The first tick falls one period after construction.
        /// </summary>
        private DateTime next = DateTime.UtcNow + period;

        /// <summary>
        /// The next deadline counts from when a wait finishes, not from the previous deadline, so
        /// late waits never queue up extra ticks. With a 1-second period and a caller that comes
        /// 2.5 seconds after construction, the wait returns true at once and the next tick falls 1
        /// second later.
        /// </summary>
        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellation = default)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation, disposed.Token);
            var delay = next - DateTime.UtcNow;
            // A cancellation caused only by disposal returns false; when the caller's token is
            // cancelled, OperationCanceledException reaches the caller.
            try { if (delay > TimeSpan.Zero) await Task.Delay(delay, wait.Token); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return false; }
            // Catches a disposal that came while no delay was left to wait.
            if (disposed.IsCancellationRequested) return false;
            next = DateTime.UtcNow + period;
            return true;
        }

        public void Dispose() => disposed.Cancel();
    }
}

namespace System.Net.WebSockets
{
    /// <summary>
    /// Built by the ReceiveAsync extension below from the array-based receive result.
    /// </summary>
    internal readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
    {
        public int Count { get; } = count;
        public WebSocketMessageType MessageType { get; } = messageType;
        public bool EndOfMessage { get; } = endOfMessage;
    }
}

namespace System.Net.Http
{
    /// <summary>
    /// Only the three values that the HttpRequestError extension below returns.
    /// </summary>
    internal enum HttpRequestError { Unknown, NameResolutionError, ConnectionError }
}

namespace CloudDesktop.Client
{
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;

    /// <summary>What the .NET 8 Windows Forms generator writes, as far as net48 has it.</summary>
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Both calls must come before the first window is created.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Polyfills
    {
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
            public static int Size => IntPtr.Size;
        }

        extension(Control control)
        {
            /// <summary>
            /// Stands in for Control.DeviceDpi, which Mono's Windows Forms lacks (calling it throws
            /// MissingMethodException), so the first commit's three callers were pointed here.
            /// </summary>
            public int ScreenDpi
            {
                // Each read creates and then disposes a Graphics for the control, which needs the
                // control's window handle.
                get { using var graphics = control.CreateGraphics(); return (int)graphics.DpiX; }
            }
        }

        extension(Path)
        {
            // Path.Combine returns a rooted path unchanged, so basePath applies only to relative
            // paths.
            public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));
        }

        extension(Interlocked)
        {
            // The in parameter is turned into the ref that the net48 overload takes; the value is
            // only read.
            public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));
        }

        extension(Marshal)
        {
            // As with Interlocked.Read, the in Guid is passed on as the ref that net48 expects.
            public static int QueryInterface(IntPtr unknown, in Guid iid, out IntPtr result) => Marshal.QueryInterface(unknown, ref Unsafe.AsRef(in iid), out result);
        }

        extension(Task task)
        {
            // Faulted and cancelled tasks give false; only RanToCompletion gives true.
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(HttpClient)
        {
            // With no configured default proxy, a new WebProxy with no address is returned.
            public static IWebProxy DefaultProxy => WebRequest.DefaultWebProxy ?? new WebProxy();
        }

        /// <summary>
        /// The checks run in order: a WebException with a name failure, then a SocketException for
        /// a host that is not found or has no data, then any other SocketException; everything
        /// else, including no inner exception at all, is Unknown.
        /// </summary>
        extension(HttpRequestException error)
        {
            /// <summary>Classifies the inner failure the way .NET 8 reports it.</summary>
            public HttpRequestError HttpRequestError => error.InnerException switch
            {
                WebException { Status: WebExceptionStatus.NameResolutionFailure } => HttpRequestError.NameResolutionError,
                WebException { Status: WebExceptionStatus.ConnectFailure } => HttpRequestError.ConnectionError,
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => HttpRequestError.NameResolutionError,
                SocketException => HttpRequestError.ConnectionError,
                _ => HttpRequestError.Unknown
            };
        }

        extension(TcpListener listener)
        {
            /// <summary>Cancellation stops the listener, which is what ends a pending accept on net48.</summary>
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellation)
            {
                // The registration stops the listener, so the pending accept throws. That throw
                // becomes OperationCanceledException only when the token was cancelled; other
                // failures pass through unchanged. After a cancellation the listener stays
                // stopped.
                using (cancellation.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync(); }
                    catch (Exception) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
                }
            }
        }

        extension(WebSocket socket)
        {
            public async ValueTask SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken cancellation)
            {
                // Array-backed memory is sent without copying; any other memory is first copied
                // into a new array.
                var segment = MemoryMarshal.TryGetArray(buffer, out var array) ? array : new ArraySegment<byte>(buffer.ToArray());
                await socket.SendAsync(segment, type, endOfMessage, cancellation);
            }

            public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellation)
            {
                // Data must land in the caller's own buffer, so memory that is not backed by an
                // array is refused rather than copied.
                if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment)) throw new ArgumentException("Array-backed memory required.", nameof(buffer));
                var result = await socket.ReceiveAsync(segment, cancellation);
                return new(result.Count, result.MessageType, result.EndOfMessage);
            }
        }

        extension(PublicKey key)
        {
            public byte[] ExportSubjectPublicKeyInfo()
            {
                // Empty encoded parameters leave the algorithm identifier with no parameters;
                // otherwise they are parsed as ASN.1 and carried over, such as the curve OID of an
                // EC key.
                var parameters = key.EncodedParameters.RawData is { Length: > 0 } raw ? Asn1Object.FromByteArray(raw) : null;
                return new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier(key.Oid.Value), parameters), key.EncodedKeyValue.RawData).GetDerEncoded();
            }
        }
    }
}
