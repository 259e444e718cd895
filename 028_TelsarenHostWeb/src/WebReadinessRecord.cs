/*
 * Describes the readiness announcement a web host prints: a JSON object with nonce, url, mode and
 * protocolVersion, written as one flushed line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Host.Web;

public sealed record WebReadinessRecord(
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion)
{
    /// <summary>
    /// Web defaults would camelCase names, but the explicit JsonPropertyName attributes fix them
    /// regardless.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unknown modes are reported as "deployment"; the protocol version is fixed at 43.
    /// </summary>
    public static WebReadinessRecord Create(string nonce, string url, WebHostMode mode) =>
        new(nonce, url, mode switch
        {
            WebHostMode.Ide => "ide",
            WebHostMode.RemoteDebug => "remote-debug",
            _ => "deployment"
        }, 43);

    public void Write(TextWriter writer)
    {
        // Serialises on a single line, and Flush keeps it from sitting in the writer's buffer.
        writer.WriteLine(JsonSerializer.Serialize(this, Options));
        writer.Flush();
    }
}
