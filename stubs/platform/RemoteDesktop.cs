// Stand-in for the company's cloud-desktop platform: the remote desktop behind the tunnel. It is not
// an RDP server. Per connection it reads the X.224 Connection Request, answers a Connection Confirm
// that selects TLS, runs a TLS 1.2 server handshake with a self-signed RSA certificate made at start,
// then echoes every byte. Tunnels reach it through a loopback listener.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CloudDesktop.Platform;

sealed class RemoteDesktop
{
    // TPKT, X.224 Connection Confirm, RDP_NEG_RSP selecting PROTOCOL_SSL (1).
    static readonly byte[] ConnectionConfirm = Convert.FromHexString("030000130ed00000123400021f080001000000");
    readonly X509Certificate2 certificate;
    readonly TcpListener listener = new(IPAddress.Loopback, 0);

    /// <summary>Lowercase hex SHA-256 of the certificate's SubjectPublicKeyInfo, sent in "ready".</summary>
    public string PublicKeySha256 { get; }

    public RemoteDesktop()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Cloud Desktop Stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Re-imported from PFX so SslStream on Linux gets a certificate with a usable private key.
        certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        PublicKeySha256 = Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        listener.Start();
        _ = Accept();
    }

    /// <summary>Opens one tunnel: a loopback connection to this desktop.</summary>
    public async Task<NetworkStream> Connect()
    {
        var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return client.GetStream();
    }

    async Task Accept()
    {
        while (true) _ = Serve(await listener.AcceptTcpClientAsync());
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var header = new byte[4];
            await stream.ReadExactlyAsync(header);
            int length = header[2] << 8 | header[3];
            // TPKT version 3, and at least the 7 fixed bytes of an X.224 Connection Request (code 0xE0).
            if (header[0] != 3 || length < 11 || length > 1024) return;
            var request = new byte[length - 4];
            await stream.ReadExactlyAsync(request);
            if ((request[1] & 0xF0) != 0xE0) return;
            await stream.WriteAsync(ConnectionConfirm);
            using var tls = new SslStream(stream);
            // No resumption: every handshake must carry the Certificate message the client pins.
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12, AllowTlsResume = false });
            var buffer = new byte[16384];
            int read;
            while ((read = await tls.ReadAsync(buffer)) > 0) await tls.WriteAsync(buffer.AsMemory(0, read));
        }
        catch (Exception error) when (error is IOException or AuthenticationException or SocketException or ObjectDisposedException)
        {
        }
    }
}
