using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.DebugProtocol;

/// <summary>
/// An app sent to a Remote Debugger: what kind of app it is, how to run it, its bytecode (or, for
/// a compiled app, its image) and the files deployed beside it.
/// </summary>
public sealed class DeploymentEnvelope
{
    public DeployAppType AppType { get; set; }
    public DeploymentExecutionMode ExecutionMode { get; set; }
    public string AppName { get; set; } = "";
    public byte[] Bytecode { get; set; } = [];
    public List<DeployResource> Resources { get; set; } = [];
    public string? CommandLineArgs { get; set; }
    public string? WebDeploymentJson { get; set; }
    public CompiledDeploymentPayload? Compiled { get; set; }

    /// <summary>Set by the sender when it verified the target's plug-in capabilities first.</summary>
    public bool CapabilitiesVerified { get; set; }
}

/// <summary>A compiled app's image with the runtime it was built for.</summary>
public sealed class CompiledDeploymentPayload
{
    public byte[] Image { get; set; } = [];
    public CompiledApplicationMetadata Metadata { get; set; } = new("", 0, 0, 0, "", []);
    public string RuntimeAbi { get; set; } = "";
    public int ImageSchema { get; set; }
    public string TargetRid { get; set; } = "";
}

public sealed record CompiledApplicationMetadata(
    string AppName,
    int MajorVersion,
    int MinorVersion,
    int PatchVersion,
    string BundleIdentifier,
    string[] SupportedLocales);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CompiledApplicationMetadata))]
public partial class CompiledDeploymentJsonContext : JsonSerializerContext
{
}

/// <summary>
/// The deployment exchange that opens a Remote Debugger connection: the controller writes one
/// envelope, the debugger answers with one response, and the same stream then carries debug
/// messages. Each is a frame: a 4-byte big-endian length, then UTF-8 JSON.
/// </summary>
public static class DeploymentProtocol
{
    public const int MaxEnvelopeBytes = 512 * 1024 * 1024;
    public const int MaxResponseBytes = 64 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public static Task WriteEnvelopeAsync(Stream stream, DeploymentEnvelope envelope, CancellationToken ct, bool capabilitiesVerified = false)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        envelope.CapabilitiesVerified = capabilitiesVerified;
        return WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(envelope, Options), MaxEnvelopeBytes, ct);
    }

    public static async Task<DeploymentEnvelope> ReadEnvelopeAsync(Stream stream, CancellationToken ct) =>
        Deserialize<DeploymentEnvelope>(await ReadFrameAsync(stream, MaxEnvelopeBytes, ct).ConfigureAwait(false), "deployment envelope");

    public static Task WriteResponseAsync(Stream stream, DeploymentResponse response, CancellationToken ct) =>
        WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(response, Options), MaxResponseBytes, ct);

    public static async Task<DeploymentResponse> ReadResponseAsync(Stream stream, CancellationToken ct) =>
        Deserialize<DeploymentResponse>(await ReadFrameAsync(stream, MaxResponseBytes, ct).ConfigureAwait(false), "deployment response");

    /// <summary>
    /// Reads the response to a Web deployment: a success must carry the absolute http(s) URL the
    /// app is served at.
    /// </summary>
    public static async Task<DeploymentResponse> ReadWebResponseAsync(Stream stream, CancellationToken ct)
    {
        var response = await ReadResponseAsync(stream, ct).ConfigureAwait(false);
        if (response.Success &&
            (!Uri.TryCreate(response.LaunchUrl, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http")))
        {
            throw new InvalidDataException("The Web deployment response has no valid launch URL.");
        }

        return response;
    }

    /// <summary>
    /// True for an origin a Web host may be reached at publicly: an absolute https URL with no
    /// path, query, fragment or user information; http only on a loopback host (a tunnel).
    /// </summary>
    public static bool IsWebPublicOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/")
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    private static T Deserialize<T>(byte[] payload, string description)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new InvalidDataException($"The {description} is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"The {description} is not valid.", exception);
        }
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] payload, int maxBytes, CancellationToken ct)
    {
        if (payload.Length > maxBytes)
            throw new InvalidDataException("The deployment message exceeds its size limit.");

        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadFrameAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > maxBytes)
            throw new InvalidDataException($"Invalid deployment frame length {length}.");

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return payload;
    }
}
