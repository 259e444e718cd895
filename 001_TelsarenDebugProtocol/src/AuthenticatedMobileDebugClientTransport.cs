/*
 * Opens a TLS connection to a debug server and accepts the server only if its certificate's
 * SHA-256 hash equals a pin given up front. It then proves the client's identity by sending a
 * signed hello and waiting for an accept or reject reply. Connect runs this whole exchange under
 * one timeout. Stream and IsConnected become usable only after the server accepts, and Dispose
 * closes the TLS stream and the socket.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Telsaren.DebugProtocol;

public sealed class AuthenticatedMobileDebugClientTransport : IDebugTransportClient
{
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Expected server certificate hash. The callback compares it byte for byte with a lowercase
    /// hex digest, so only a pin in that same lowercase form can match.
    /// </summary>
    private readonly string _certificatePinSha256;
    private readonly MobileDebugClientIdentity _identity;
    private TcpClient? _client;
    private SslStream? _stream;
    private bool _disposed;

    public AuthenticatedMobileDebugClientTransport(
        string host,
        int port,
        string certificatePinSha256,
        MobileDebugClientIdentity identity)
    {
        _host = MobileDebugServerExpectations.RequireValue(host, nameof(host));
        if (port is <= 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        _port = port;
        _certificatePinSha256 = MobileDebugServerExpectations.RequireSha256(
            certificatePinSha256, nameof(certificatePinSha256));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    public Stream Stream => _stream ?? throw new InvalidOperationException("Not connected.");

    public bool IsConnected => !_disposed && _stream is not null && _client?.Connected == true;

    /// <summary>
    /// Blocks on the asynchronous handshake. The fields are set only after acceptance, so a failed
    /// attempt leaves the transport unconnected and Connect may be called again.
    /// </summary>
    public void Connect(int timeoutMs = 5000)
    {
        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stream is not null)
            throw new InvalidOperationException("The mobile debug transport is already connected.");
        ConnectAsync(timeoutMs).GetAwaiter().GetResult();
    }

    private async Task ConnectAsync(int timeoutMs)
    {
        // One token covers the TCP connect, the TLS handshake, the hello and the reply together,
        // so 5000 ms is the budget for the whole attach, not for each step.
        using var timeout = new CancellationTokenSource(timeoutMs);
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
            var tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
                ValidateServerCertificate);
            try
            {
                // Trust in the server comes from the pin check in ValidateServerCertificate. That
                // check ignores the SslPolicyErrors that the fixed target host name or a
                // self-signed chain would raise.
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "telsaren-debug.local",
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, timeout.Token).ConfigureAwait(false);

                // 64 random hex characters, which is 32 random bytes, lowercased.
                var nonce = RandomNumberGenerator.GetHexString(64).ToLowerInvariant();
                var hello = new MobileDebugHello
                {
                    ProtocolVersion = _identity.ProtocolVersion,
                    SessionId = _identity.SessionId,
                    RuntimeVersion = _identity.RuntimeVersion,
                    BundleIdentifier = _identity.BundleIdentifier,
                    ImageSha256 = _identity.ImageSha256,
                    ClientNonce = nonce,
                    IssuedAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                // Proof is filled in after the other fields, using the identity's secret. The
                // server recomputes it with the same ComputeProof call and its own expected
                // secret.
                hello.Proof = Convert.ToHexString(MobileDebugWire.ComputeProof(hello, _identity.Secret)).ToLowerInvariant();
                await MobileDebugWire.WriteHelloAsync(tls, hello, timeout.Token).ConfigureAwait(false);
                var response = await MobileDebugWire.ReadResponseAsync(tls, timeout.Token).ConfigureAwait(false);
                if (!response.Accepted)
                    throw new InvalidOperationException($"The runtime rejected the debug session attachment ({response.Code}).");
                _client = client;
                _stream = tls;
            }
            catch
            {
                // Each catch disposes only what its own scope created, then rethrows the original
                // exception unchanged.
                try { tls.Dispose(); } catch { }
                throw;
            }
        }
        catch
        {
            try { client.Dispose(); } catch { }
            throw;
        }
    }

    private bool ValidateServerCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        // Hashes the DER bytes of the presented certificate, which is the same lowercase hex
        // SHA-256 over RawData that the server publishes as CertificatePinSha256.
        var observed = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(observed), Encoding.ASCII.GetBytes(_certificatePinSha256));
    }

    /// <summary>
    /// Idempotent. The fields are not cleared, so IsConnected turns false through the _disposed
    /// flag.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _stream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
    }
}
