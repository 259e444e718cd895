/*
 * Data carried by the attach handshake: the client's signed hello, the server's accept-or-reject
 * reply with its reason code, and a failure whose Code becomes the server's recorded rejection
 * reason.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsaren.DebugProtocol;

internal sealed class MobileDebugHello
{
    public string ProtocolVersion { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string RuntimeVersion { get; set; } = "";
    public string BundleIdentifier { get; set; } = "";
    public string ImageSha256 { get; set; } = "";
    public string ClientNonce { get; set; } = "";
    public long IssuedAtUnixMilliseconds { get; set; }
    public string Proof { get; set; } = "";
}

internal sealed class MobileDebugHandshakeResponse
{
    public bool Accepted { get; set; }
    public string Code { get; set; } = "";
}

internal sealed class MobileDebugWireException : Exception
{
    /// <summary>
    /// The code doubles as the exception message.
    /// </summary>
    public MobileDebugWireException(string code) : base(code) => Code = code;
    internal string Code { get; }
}
