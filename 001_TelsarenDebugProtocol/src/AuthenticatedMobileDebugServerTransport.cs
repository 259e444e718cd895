/*
 * Listens for one mobile debug client. The server authenticates itself with a throwaway
 * self-signed certificate, and the client authenticates with a signed hello. The constructor
 * creates the certificate and starts listening, then exposes the endpoint and certificate pin for
 * the client to use. WaitForConnectionAsync accepts candidates one at a time, gives each its own
 * timeout, checks its hello against the expected values and records each rejection with its
 * reason. The first accepted candidate becomes Stream and the listener stops; Dispose stops
 * listening and destroys the certificate and its key.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Telsaren.DebugProtocol;

public sealed class AuthenticatedMobileDebugServerTransport : IDebugTransportServer
{
    private readonly TcpListener _listener;
    private readonly MobileDebugServerExpectations _expected;
    private readonly TimeSpan _candidateTimeout;
    /// <summary>
    /// Rejected candidates in arrival order, guarded by _rejectionLock so that Rejections can be
    /// read while the accept loop adds entries.
    /// </summary>
    private readonly List<MobileDebugRejectedCandidate> _rejections = [];
    private readonly object _rejectionLock = new();
    private readonly X509Certificate2 _certificate;
    private readonly RSA _certificateKey;
    /// <summary>
    /// Set only on Windows, where the key lives in the key store under a unique name and is deleted
    /// on dispose.
    /// </summary>
    private readonly System.Security.Cryptography.CngKey? _windowsCertificateKey;
    private TcpClient? _client;
    private SslStream? _stream;
    private bool _disposed;

    public AuthenticatedMobileDebugServerTransport(
        IPAddress address,
        MobileDebugServerExpectations expected,
        int port = 0,
        TimeSpan? candidateTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(address);
        _expected = expected ?? throw new ArgumentNullException(nameof(expected));
        // Applies to each candidate separately: a slow candidate is dropped as "timeout" without
        // ending the wait.
        _candidateTimeout = candidateTimeout ?? MobileDebugTransportContract.DefaultCandidateTimeout;
        if (_candidateTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(candidateTimeout));
        (_certificate, _certificateKey, _windowsCertificateKey) = CreateSessionCertificate();
        // Lowercase hex of SHA-256 over the certificate's DER bytes, which is the same form the
        // client computes from the certificate it is presented.
        CertificatePinSha256 = Convert.ToHexString(SHA256.HashData(_certificate.RawData)).ToLowerInvariant();

        try
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
        }
        catch
        {
            // Without this, a failed bind or start would leave the freshly created certificate and
            // key behind.
            DisposeSessionCertificate();
            throw;
        }
        // Read after Start, so that port 0 reports the port the system actually assigned.
        var local = (IPEndPoint)_listener.LocalEndpoint;
        Address = local.Address;
        Port = local.Port;
        ConnectionInfo = local.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{local.Address}]:{local.Port}" : $"{local.Address}:{local.Port}";
    }

    public IPAddress Address { get; }

    public int Port { get; }

    public string CertificatePinSha256 { get; }

    public string ConnectionInfo { get; }

    public Stream Stream => _stream ?? throw new InvalidOperationException("Not connected.");

    public bool IsConnected => !_disposed && _stream is not null && _client?.Connected == true;

    public string NegotiatedTlsProtocol => _stream?.SslProtocol.ToString() ?? "";

    public string NegotiatedCipherSuite => _stream?.NegotiatedCipherSuite.ToString() ?? "";

    public IReadOnlyList<MobileDebugRejectedCandidate> Rejections
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Reject keeps
        // adding.
        get { lock (_rejectionLock) return _rejections.ToArray(); }
    }

    public event Action<MobileDebugRejectedCandidate>? CandidateRejected;

    public async Task WaitForConnectionAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stream is not null)
            throw new InvalidOperationException("A mobile debug client is already connected.");

        // A rejected candidate never ends the wait. The loop exits only on acceptance, on
        // cancellation of ct, or on an exception that none of the catches below handles.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            client.NoDelay = true;
            var candidate = Stopwatch.StartNew();
            SslStream? tls = null;
            // Linked so that either the caller's token or this candidate's own deadline cancels
            // the handshake steps.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try
            {
                deadline.CancelAfter(_candidateTimeout);
                tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, deadline.Token).ConfigureAwait(false);

                var hello = await MobileDebugWire.ReadHelloAsync(tls, deadline.Token).ConfigureAwait(false);
                // Only one reason code is produced per candidate, and it is the first check that
                // fails in Validate.
                var rejectionCode = Validate(hello, DateTimeOffset.UtcNow);
                if (rejectionCode != "accepted")
                {
                    await MobileDebugWire.TryWriteResponseAsync(tls, false, rejectionCode, deadline.Token).ConfigureAwait(false);
                    Reject(rejectionCode, candidate.ElapsedMilliseconds);
                    tls.Dispose();
                    client.Dispose();
                    continue;
                }
                // _stream is assigned only after the accept reply is written. If that write
                // throws, the finally block still treats the candidate as unadopted and closes it.
                await MobileDebugWire.WriteResponseAsync(tls, true, "accepted", deadline.Token).ConfigureAwait(false);
                _client = client;
                _stream = tls;
                // After this, no further clients are accepted. A second call to
                // WaitForConnectionAsync is refused by the _stream check instead.
                _listener.Stop();
                return;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only expiry of the per-candidate deadline is recorded as "timeout"; cancellation
                // by the caller propagates out of the wait.
                Reject("timeout", candidate.ElapsedMilliseconds);
            }
            catch (MobileDebugWireException wire)
            {
                // The code is recorded first and then sent back with CancellationToken.None, so
                // the reply is not bound by the candidate's deadline.
                Reject(wire.Code, candidate.ElapsedMilliseconds);
                if (tls is not null)
                    await MobileDebugWire.TryWriteResponseAsync(tls, false, wire.Code, CancellationToken.None).ConfigureAwait(false);
            }
            catch (AuthenticationException) { Reject("tls-failed", candidate.ElapsedMilliseconds); }
            catch (IOException) { Reject("disconnected", candidate.ElapsedMilliseconds); }
            catch (SocketException) { Reject("disconnected", candidate.ElapsedMilliseconds); }
            finally
            {
                // _stream is non-null only when this candidate was adopted. Every other path,
                // including exceptions that escape the loop, closes the candidate's TLS stream and
                // socket.
                if (_stream is null)
                {
                    try { tls?.Dispose(); } catch { }
                    try { client.Dispose(); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Returns "accepted" or the first failing reason, in a fixed order: shape, identity fields,
    /// freshness, then proof. For example, a hello with both a wrong runtime and a bad proof yields
    /// "wrong-runtime".
    /// </summary>
    private string Validate(MobileDebugHello hello, DateTimeOffset nowUtc)
    {
        // Every field must be non-blank, and each string field except ProtocolVersion is capped at
        // 512 characters.
        if (string.IsNullOrWhiteSpace(hello.ProtocolVersion)
            || string.IsNullOrWhiteSpace(hello.SessionId)
            || string.IsNullOrWhiteSpace(hello.RuntimeVersion)
            || string.IsNullOrWhiteSpace(hello.BundleIdentifier)
            || string.IsNullOrWhiteSpace(hello.ImageSha256)
            || string.IsNullOrWhiteSpace(hello.ClientNonce)
            || string.IsNullOrWhiteSpace(hello.Proof)
            || hello.SessionId.Length > 512
            || hello.RuntimeVersion.Length > 512
            || hello.BundleIdentifier.Length > 512
            || hello.ImageSha256.Length > 512
            || hello.ClientNonce.Length > 512
            || hello.Proof.Length > 512)
        {
            return "malformed";
        }
        if (!string.Equals(hello.ProtocolVersion, _expected.ProtocolVersion, StringComparison.Ordinal))
            return "wrong-protocol";
        if (!string.Equals(hello.RuntimeVersion, _expected.RuntimeVersion, StringComparison.Ordinal))
            return "wrong-runtime";
        if (!string.Equals(hello.SessionId, _expected.SessionId, StringComparison.Ordinal))
            return "wrong-session";
        if (!string.Equals(hello.BundleIdentifier, _expected.BundleIdentifier, StringComparison.Ordinal))
            return "wrong-app";
        // Only the image hash is compared ignoring case, so uppercase and lowercase hex digests
        // both match.
        if (!string.Equals(hello.ImageSha256, _expected.ImageSha256, StringComparison.OrdinalIgnoreCase))
            return "wrong-image";
        DateTimeOffset issued;
        // A timestamp outside the range DateTimeOffset can represent throws, and it counts as
        // malformed rather than stale.
        try { issued = DateTimeOffset.FromUnixTimeMilliseconds(hello.IssuedAtUnixMilliseconds); }
        catch (ArgumentOutOfRangeException) { return "malformed"; }
        // The window applies in both directions, so a future timestamp is rejected just like an
        // old one. For example, with a 30-second window, a hello issued 31 s ahead or 31 s behind
        // is "stale".
        if (Math.Abs((nowUtc - issued).TotalSeconds) > MobileDebugTransportContract.FreshnessWindow.TotalSeconds)
            return "stale";
        byte[] supplied;
        // An odd length or any non-hex character makes the proof malformed.
        try { supplied = Convert.FromHexString(hello.Proof); }
        catch (FormatException) { return "malformed"; }
        var expected = MobileDebugWire.ComputeProof(hello, _expected.Secret);
        if (supplied.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(supplied, expected))
            return "wrong-secret";
        return "accepted";
    }

    private void Reject(string code, long elapsedMilliseconds)
    {
        var rejection = new MobileDebugRejectedCandidate(code, elapsedMilliseconds);
        // Only the list append is locked. The event is raised after the lock is released, so a
        // slow handler does not hold up readers of Rejections.
        lock (_rejectionLock) _rejections.Add(rejection);
        CandidateRejected?.Invoke(rejection);
    }

    /// <summary>
    /// Idempotent. Each step is wrapped on its own, so a failure in one does not skip the next;
    /// stopping an already stopped listener is included.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _stream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
        try { _listener.Stop(); } catch { }
        DisposeSessionCertificate();
    }

    /// <summary>
    /// Nested finally blocks make each later step run even if an earlier dispose throws. The
    /// Windows key is deleted from the key store before its handle is disposed.
    /// </summary>
    private void DisposeSessionCertificate()
    {
        try { _certificate.Dispose(); }
        finally
        {
            try { _certificateKey.Dispose(); }
            finally
            {
                if (OperatingSystem.IsWindows())
                {
                    var key = _windowsCertificateKey;
                    if (key is not null)
                    {
                        try { key.Delete(); }
                        finally { key.Dispose(); }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a new key and a self-signed certificate for each transport. On Windows the key comes
    /// from MobileDebugCertificateKeyPolicy.Create, which is given Environment.UserInteractive and
    /// CreateWindowsSessionKey. Elsewhere it is an in-memory 2048-bit RSA key.
    /// </summary>
    private static (X509Certificate2 Certificate, RSA PrivateKey, System.Security.Cryptography.CngKey? WindowsKey) CreateSessionCertificate()
    {
        RSA? key = null;
        System.Security.Cryptography.CngKey? windowsKey = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                windowsKey = MobileDebugCertificateKeyPolicy.Create(
                    Environment.UserInteractive, CreateWindowsSessionKey);
                key = new RSACng(windowsKey);
            }
            else
            {
                key = RSA.Create(2048);
            }
            var request = new CertificateRequest("CN=Telsaren Mobile Debug", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a non-CA end entity that is usable only for digital
            // signatures.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var now = DateTimeOffset.UtcNow;
            // Valid from one minute before now until one hour after creation.
            return (
                request.CreateSelfSigned(now.AddMinutes(-1), now.AddHours(1)),
                key,
                windowsKey);
        }
        catch
        {
            // On failure the key is disposed and any persisted Windows key is deleted, so no named
            // key is left in the store.
            try { key?.Dispose(); }
            finally
            {
                if (OperatingSystem.IsWindows() && windowsKey is not null)
                {
                    try { windowsKey.Delete(); }
                    finally { windowsKey.Dispose(); }
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Creates a persisted, non-exportable 2048-bit RSA signing key. Its name ends in a new GUID
    /// written as 32 hex digits, so each session gets its own key. machine selects the machine key
    /// store instead of the user's.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static System.Security.Cryptography.CngKey CreateWindowsSessionKey(bool machine)
    {
        return System.Security.Cryptography.CngKey.Create(
            System.Security.Cryptography.CngAlgorithm.Rsa,
            $"Telsaren-Mobile-Debug-{Guid.NewGuid():N}",
            new System.Security.Cryptography.CngKeyCreationParameters
            {
                KeyCreationOptions = machine
                    ? System.Security.Cryptography.CngKeyCreationOptions.MachineKey
                    : System.Security.Cryptography.CngKeyCreationOptions.None,
                ExportPolicy = System.Security.Cryptography.CngExportPolicies.None,
                KeyUsage = System.Security.Cryptography.CngKeyUsages.Signing,
                Parameters =
                {
                    new System.Security.Cryptography.CngProperty(
                        "Length", BitConverter.GetBytes(2048),
                        System.Security.Cryptography.CngPropertyOptions.None),
                },
            });
    }
}
