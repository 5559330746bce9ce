/*
 * Forward receives server-to-client chunks in order and accumulates them in pending. It first
 * validates the 19-byte negotiation response and passes it on immediately. It then splits the rest
 * into TLS handshake records, reassembles the handshake messages into messages, and inspects the
 * first Certificate message. Once verified, the buffered bytes are flushed. Malformed, unexpected
 * or oversized input throws InvalidDataException with a short reason.
 */
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;

namespace CloudDesktop.Client;

/// <summary>Holds back handshake bytes until the server certificate's public key matches the pinned SHA-256 hash, then forwards all traffic unchanged.</summary>
internal sealed class RdpPinnedHandshake : IDisposable
{
    /// <summary>
    /// Handshake messages have a 4-byte header. At most 128 KiB may be held before verification.
    /// </summary>
    private const int HeaderSize=4, MaximumHandshake=128*1024;
    private readonly byte[] expected; private readonly MemoryStream pending, messages;
    /// <summary>
    /// The offsets let each Forward call resume parsing where the previous call stopped, instead of
    /// rescanning.
    /// </summary>
    private int recordOffset, messageOffset; private bool negotiated;

    public RdpPinnedHandshake(string publicKeySha256)
    {
        // Throws if the value is not valid hex.
        expected=Convert.FromHexString(publicKeySha256);
        pending=new MemoryStream();
        messages=new MemoryStream();
    }

    internal bool Verified { get; private set; }

    internal async Task Forward(Stream output,ReadOnlyMemory<byte> bytes,CancellationToken cancellation)
    {
        if(Verified){await output.WriteAsync(bytes,cancellation);return;}
        if(pending.Length+bytes.Length>MaximumHandshake)throw InvalidPeer("handshake-size");
        pending.Write(bytes.Span);
        if(!negotiated){
            // Four bytes are needed to read the declared length, and a zero return waits for the
            // full response.
            if(pending.Length<HeaderSize)return;int prefix=ConfirmNegotiation(pending.GetBuffer(),(int)pending.Length);if(prefix==0)return;
            await output.WriteAsync(pending.GetBuffer().AsMemory(0,prefix),cancellation);
            // Bytes after the negotiation prefix are shifted to the front, and the position is set
            // to the end so the next Write appends.
            int remaining=(int)pending.Length-prefix;Buffer.BlockCopy(pending.GetBuffer(),prefix,pending.GetBuffer(),0,remaining);pending.SetLength(remaining);pending.Position=remaining;negotiated=true;
        }
        // After verification, all buffered handshake bytes are written at once and both buffers
        // are emptied.
        VerifyRecords();if(Verified){await output.WriteAsync(pending.GetBuffer().AsMemory(0,(int)pending.Length),cancellation);pending.SetLength(0);messages.SetLength(0);}
    }
    private static int ConfirmNegotiation(byte[] bytes,int count){
        int length=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2,2));
        // Byte 0 must be 3 and the big-endian length at bytes 2-3 must be 19.
        if(bytes[0]!=3||bytes[1]!=0||length!=19)throw InvalidPeer("negotiation-header");
        if(count<length)return 0;
        // Fixed values are required at set offsets, including a little-endian 32-bit value of 1 at
        // offset 15.
        if(bytes[5]!=0xd0||bytes[11]!=2||bytes[13]!=8||bytes[14]!=0||BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(15,4))!=1)throw InvalidPeer("negotiation-protocol");
        return length;
    }
    /// <summary>
    /// Only TLS handshake records (type 22, major version 3, length 1 to 16384) are accepted before
    /// verification. An incomplete record waits for more data.
    /// </summary>
    private void VerifyRecords(){byte[] bytes=pending.GetBuffer();while(!Verified&&pending.Length-recordOffset>=5){var h=bytes.AsSpan(recordOffset,5);int n=BinaryPrimitives.ReadUInt16BigEndian(h[3..]);if(h[0]!=22||h[1]!=3||n==0||n>16384)throw InvalidPeer("record-type-"+h[0]);if(pending.Length-recordOffset-5<n)return;messages.Write(bytes,recordOffset+5,n);recordOffset+=n+5;VerifyMessages();}}
    /// <summary>
    /// The 24-bit message length is checked before waiting, so a huge declared length fails early.
    /// </summary>
    private void VerifyMessages(){var bytes=messages.GetBuffer().AsSpan(0,(int)messages.Length);while(bytes.Length-messageOffset>=HeaderSize){var header=bytes[messageOffset..];int length=Length24(header[1..]);if(length>MaximumHandshake-HeaderSize)throw InvalidPeer("message-size");if(header.Length<length+HeaderSize)return;
        // Type 11 is Certificate. The list length must equal the body length minus its 3-byte
        // prefix, and only the first, leaf certificate is read.
        if(header[0]==11){var body=header.Slice(HeaderSize,length);if(length<7||Length24(body)!=length-3)throw InvalidPeer("certificate-list");
            int certificateLength=Length24(body[3..]);if(certificateLength==0||certificateLength>length-6)throw InvalidPeer("certificate-size");
            var der=body.Slice(6,certificateLength);using var certificate=new X509Certificate2(der.ToArray());
            // Hashes the certificate's SubjectPublicKeyInfo. A pin of the wrong length simply
            // compares unequal.
            if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()),expected))throw InvalidPeer("certificate-key");
            // Messages before the certificate are skipped unchecked, and parsing stops as soon as
            // the key matches.
            Verified=true;break;}messageOffset+=length+HeaderSize;}}
    private static int Length24(ReadOnlySpan<byte> value)=>value[0]<<16|value[1]<<8|value[2];
    private static InvalidDataException InvalidPeer(string detail)=>new(detail);
    public void Dispose(){pending.Dispose();messages.Dispose();}
}
