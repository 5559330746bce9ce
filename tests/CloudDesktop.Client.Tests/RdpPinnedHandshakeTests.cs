/*
 * Feeds an RdpPinnedHandshake the bytes a desktop sends at connection start and checks what it
 * passes to the output stream. The helpers build TLS records and handshake messages by hand, and a
 * lazily made self-signed certificate supplies both the DER bytes to send and the pin to expect.
 * One test shows bytes are held until the certificate matches and then flushed, whatever the
 * chunking. The other shows each malformed step raising InvalidDataException with a named detail,
 * while no more than the 19-byte confirm gets through.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CloudDesktop.Client.Tests;

/// <summary>
/// The desktop's side of an RDP start: the 19-byte confirm, then TLS records with a self-signed
/// certificate (BouncyCastle: Mono has no CertificateRequest), pinned by its own SPKI bytes.
/// </summary>
public class RdpPinnedHandshakeTests
{
    /// <summary>
    /// The rejection cases show bytes 0 and 3 checked as header fields and bytes 5, 11 and 15 as
    /// protocol fields.
    /// </summary>
    internal static readonly byte[] Confirm = [3, 0, 0, 19, 0x0e, 0xd0, 0, 0, 0x12, 0x34, 0, 2, 0x1f, 8, 0, 1, 0, 0, 0];
    /// <summary>
    /// Built once and shared by both tests, since RSA key generation is slow.
    /// </summary>
    internal static readonly Lazy<(byte[] Der, string Pin)> Certificate = new(() =>
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
        var pair = keys.GenerateKeyPair();
        var builder = new X509V3CertificateGenerator();
        builder.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
        builder.SetIssuerDN(new X509Name("CN=desktop"));
        builder.SetSubjectDN(new X509Name("CN=desktop"));
        // The certificate is valid from a day before to a day after the moment it is made, so
        // clock skew does not matter.
        builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        builder.SetNotAfter(DateTime.UtcNow.AddDays(1));
        builder.SetPublicKey(pair.Public);
        var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
        // The pin is SHA-256 over the DER SubjectPublicKeyInfo, written as 64 lowercase hex digits
        // with the dashes removed.
        var key = SHA256.Create().ComputeHash(certificate.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded());
        return (certificate.GetEncoded(), BitConverter.ToString(key).Replace("-", "").ToLowerInvariant());
    });

    internal static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();
    /// <summary>
    /// Five-byte header: type, version 3.3, then the payload length high byte first; payloads must
    /// stay under 65536 bytes.
    /// </summary>
    internal static byte[] TlsRecord(byte type, byte[] payload) => Join([type, 3, 3, (byte)(payload.Length >> 8), (byte)payload.Length], payload);
    static byte[] Length24(int length) => [(byte)(length >> 16), (byte)(length >> 8), (byte)length];
    internal static byte[] Message(byte type, byte[] body) => Join([type], Length24(body.Length), body);
    /// <summary>
    /// The body holds a 24-bit list length covering one entry (its 3-byte length plus the DER),
    /// then that entry.
    /// </summary>
    internal static byte[] CertificateMessage(byte[] der) => Message(11, Join(Length24(der.Length + 3), Length24(der.Length), der));
    /// <summary>
    /// Copies before changing one byte, so Confirm stays intact for the other cases.
    /// </summary>
    static byte[] With(byte[] bytes, int index, byte value) { var copy = (byte[])bytes.Clone(); copy[index] = value; return copy; }
    static readonly byte[] ServerHello = TlsRecord(22, Message(2, new byte[38]));

    [Fact]
    public async Task HoldsBytesBackUntilTheCertificateKeyMatchesThenPassesEverythingOnAcrossAnySplit()
    {
        // One byte per Forward call, and the certificate message split across two records.
        var message = CertificateMessage(Certificate.Value.Der);
        // The certificate message is split after 300 bytes, so the key spans two records.
        var handshake = Join(Confirm, ServerHello, TlsRecord(22, message.Take(300).ToArray()), TlsRecord(22, message.Skip(300).ToArray()));
        var input = Join(handshake, [23, 3, 3, 0, 2, 7, 7]);
        using var pinned = new RdpPinnedHandshake(Certificate.Value.Pin);
        using var output = new MemoryStream();
        for (var i = 0; i < input.Length; i++)
        {
            await pinned.Forward(output, new[] { input[i] }, default);
            // Output stays 0 until the 19th byte, then stays at 19 until the last handshake byte,
            // when everything received so far is released.
            Assert.Equal(i + 1 >= handshake.Length ? i + 1 : i + 1 >= Confirm.Length ? Confirm.Length : 0, output.Length);
            Assert.Equal(i + 1 >= handshake.Length, pinned.Verified);
        }
        Assert.Equal(input, output.ToArray());
    }

    [Fact]
    public async Task RejectsABadNegotiationForeignRecordsOversizeInputAndAForeignKey()
    {
        var der = Certificate.Value.Der;
        var cases = new (string Detail, byte[][] Chunks)[]
        {
            ("negotiation-header", [With(Confirm, 0, 4)]),
            ("negotiation-header", [With(Confirm, 3, 20)]),
            ("negotiation-protocol", [With(Confirm, 5, 0xe0)]),
            ("negotiation-protocol", [With(Confirm, 11, 3)]),
            ("negotiation-protocol", [With(Confirm, 15, 2)]),
            ("record-type-23", [Confirm, TlsRecord(23, [1])]),
            ("record-type-22", [Confirm, [22, 3, 3, 0, 0]]),
            ("record-type-22", [Confirm, [22, 3, 3, 0x40, 1]]),
            ("record-type-22", [Confirm, [22, 2, 0, 0, 1]]),
            ("message-size", [Confirm, TlsRecord(22, [2, 2, 0, 0])]),
            ("handshake-size", [Confirm, .. Enumerable.Repeat(TlsRecord(22, Message(2, new byte[16380])), 8)]),
            ("certificate-list", [Confirm, TlsRecord(22, Message(11, Join(Length24(der.Length + 4), Length24(der.Length), der)))]),
            ("certificate-size", [Confirm, TlsRecord(22, Message(11, [0, 0, 4, 0, 0, 0, 0]))]),
            ("certificate-size", [Confirm, TlsRecord(22, Message(11, [0, 0, 4, 0, 0, 9, 0]))]),
            ("certificate-key", [Confirm, TlsRecord(22, CertificateMessage(der)) ]),
        };
        foreach (var (detail, chunks) in cases)
        {
            using var pinned = new RdpPinnedHandshake(detail == "certificate-key" ? new string('0', 64) : Certificate.Value.Pin);
            using var output = new MemoryStream();
            var error = await Assert.ThrowsAsync<InvalidDataException>(async () => { foreach (var chunk in chunks) await pinned.Forward(output, chunk, default); });
            Assert.Equal(detail, error.Message);
            Assert.False(pinned.Verified);
            // At most the complete confirm may have been forwarded before the failure.
            Assert.True(output.Length is 0 or 19, detail);
        }
        using var garbled = new RdpPinnedHandshake(Certificate.Value.Pin);
        // The sizes here are consistent, so parsing reaches the four bytes themselves, which are
        // not a valid certificate and raise a CryptographicException or a subclass of it.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => garbled.Forward(Stream.Null, Join(Confirm, TlsRecord(22, Message(11, [0, 0, 7, 0, 0, 4, 1, 2, 3, 4]))), default));
    }
}
