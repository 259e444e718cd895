using System;
using System.Text.Json;

namespace Telsaren.Studio.Services;

/// <summary>
/// Reads the one-line JSON readiness record the Web host writes to standard output
/// (nonce, url, mode, protocolVersion) and builds the browser's one-time launch URL.
/// </summary>
internal static class WebReadinessRecordParser
{
    internal enum ReadinessOutcome
    {
        NotReadiness,
        Ready,
        Invalid
    }

    internal readonly record struct ReadinessEvaluation(ReadinessOutcome Outcome, string? Url, string? Error);

    /// <summary>
    /// A line that is not a JSON object carrying a nonce is not a readiness record. A record
    /// with another nonce, protocol version or mode, or with a URL that is not absolute
    /// http(s), is invalid.
    /// </summary>
    internal static ReadinessEvaluation Evaluate(string line, string nonce, int protocolVersion, string mode)
    {
        var text = line.Trim();
        if (!text.StartsWith('{')) return new(ReadinessOutcome.NotReadiness, null, null);
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("nonce", out var nonceElement))
                return new(ReadinessOutcome.NotReadiness, null, null);
            if (nonceElement.ValueKind != JsonValueKind.String || nonceElement.GetString() != nonce)
                return Invalid("The Web host readiness record has the wrong nonce.");
            if (!root.TryGetProperty("protocolVersion", out var version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var actualVersion) || actualVersion != protocolVersion)
                return Invalid($"The Web host readiness record has the wrong protocol version; expected {protocolVersion}.");
            if (!root.TryGetProperty("mode", out var modeElement) || modeElement.ValueKind != JsonValueKind.String ||
                modeElement.GetString() != mode)
                return Invalid($"The Web host is not running in {mode} mode.");
            if (!root.TryGetProperty("url", out var urlElement) || urlElement.ValueKind != JsonValueKind.String ||
                !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url) ||
                (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
                return Invalid("The Web host readiness record has no valid URL.");
            return new(ReadinessOutcome.Ready, urlElement.GetString(), null);
        }
        catch (JsonException)
        {
            return new(ReadinessOutcome.NotReadiness, null, null);
        }
    }

    /// <summary>The host's launch endpoint trades the one-time credential for a session cookie.</summary>
    internal static string BuildLaunchUrl(string url, string launchCredential) =>
        url.TrimEnd('/') + "/__telsaren/launch?credential=" + Uri.EscapeDataString(launchCredential);

    private static ReadinessEvaluation Invalid(string error) => new(ReadinessOutcome.Invalid, null, error);
}
