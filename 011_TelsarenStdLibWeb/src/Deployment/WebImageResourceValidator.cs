/*
 * Decides whether served bytes really hold the image type named by their MIME type. Each supported
 * type is checked against a fixed leading signature, SVG by a text test. A null or unknown MIME
 * type always fails.
 */
using System.Text;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>Checks that image bytes really are of the type they are served as (by their leading signature).</summary>
public static class WebImageResourceValidator
{
    public static bool HasExpectedFormat(ReadOnlySpan<byte> bytes, string? mimeType) => mimeType switch
    {
        "image/png" => bytes.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
        "image/jpeg" => bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]),
        "image/gif" => bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8),
        "image/webp" => bytes.Length >= 12 && bytes.StartsWith("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8),
        "image/svg+xml" => LooksLikeSvg(bytes),
        _ => false,
    };

    private static bool LooksLikeSvg(ReadOnlySpan<byte> bytes)
    {
        // Only the first 1024 bytes are decoded, and a byte-order mark and whitespace are trimmed
        // first. So a file that starts with an XML declaration or an svg tag after blank lines
        // still passes.
        var head = Encoding.UTF8.GetString(bytes[..Math.Min(bytes.Length, 1024)]).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase));
    }
}
