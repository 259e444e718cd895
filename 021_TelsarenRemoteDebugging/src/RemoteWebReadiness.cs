/*
 * Checks one JSON line for a deployment-ready notification. It returns null for malformed JSON, a
 * non-object or a missing nonce. It returns true when nonce, mode "remote-debug", protocol version
 * and url all match, and false otherwise.
 */
using System.Text.Json;

namespace Telsaren.RemoteDebugging;

internal static class RemoteWebReadiness
{
    internal static bool? Evaluate(string line, string nonce, string publicOrigin, int protocolVersion)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("nonce", out var noncePayload))
                return null;

            // A version that is not a 32-bit integer counts as a mismatch.
            return noncePayload.ValueKind == JsonValueKind.String && noncePayload.GetString() == nonce &&
                root.TryGetProperty("mode", out var mode) &&
                mode.ValueKind == JsonValueKind.String && mode.GetString() == "remote-debug" &&
                root.TryGetProperty("protocolVersion", out var version) &&
                version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var number) && number == protocolVersion &&
                root.TryGetProperty("url", out var url) &&
                url.ValueKind == JsonValueKind.String && url.GetString() == publicOrigin;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
