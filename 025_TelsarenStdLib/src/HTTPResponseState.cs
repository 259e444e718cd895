/*
 * Captures an HTTP response's status, request URL, headers and content type into an immutable
 * record, and defines an init-only holder for response bytes and metadata. Capture merges message
 * and content headers into one case-insensitive map, then derives the media fields and declared
 * length from that map.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

internal sealed record HTTPResponseHeaderState(
    int StatusCode,
    string Url,
    string ContentType,
    string MediaType,
    long DeclaredContentLength,
    IReadOnlyDictionary<string, string> Headers)
{
    public static HTTPResponseHeaderState Capture(System.Net.Http.HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in response.Headers.NonValidated)
            headers[name] = values.ToString();
        // Content headers are copied second, so on a name clash their value replaces the message
        // header's.
        foreach (var (name, values) in response.Content.Headers.NonValidated)
            headers[name] = values.ToString();

        // When parsing fails, parsedMediaType is null, so ContentType and MediaType both become
        // empty strings.
        System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(headers.GetValueOrDefault("Content-Type"), out var parsedMediaType);
        // NumberStyles.None rejects signs and whitespace, so a missing header or "-5" yields -1.
        var declaredLength = long.TryParse(
            headers.GetValueOrDefault("Content-Length"),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedLength) ? parsedLength : -1;

        return new HTTPResponseHeaderState(
            (int)response.StatusCode,
            response.RequestMessage?.RequestUri?.ToString() ?? "",
            parsedMediaType?.ToString() ?? "",
            parsedMediaType?.MediaType?.ToLowerInvariant() ?? "",
            declaredLength,
            headers);
    }
}

/// <summary>
/// Shared response state used by stdlib members. Not an Telsaren-visible Object Agreement.
/// </summary>
internal class HTTPResponseState
{
    public int StatusCode { get; init; }
    public byte[] ContentBytes { get; init; } = Array.Empty<byte>();
    public string URL { get; init; } = "";
    /// <summary>
    /// Defaults to -1, the same value Capture uses when Content-Length is absent or unparsable.
    /// </summary>
    public long ContentLength { get; init; } = -1L;
    public string ContentType { get; init; } = "";
    public Dictionary<string, string> ResponseHeaders { get; } = new(StringComparer.OrdinalIgnoreCase);
}
