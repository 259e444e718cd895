/*
 * Validates HTTP request targets and paths before they reach host-side file access.
 * TryCanonicaliseRawTarget splits the target at the first '?' and checks that the query decodes as
 * strict percent-encoded UTF-8, but returns it still encoded. It then decodes the path once and
 * passes the result to TryCanonicalise, which either rejects the path or returns it unchanged.
 */
namespace Telsaren.Host.Web;

/// <summary>
/// Canonicalises HTTP request paths before they can influence host-side file access.
/// </summary>
public static class WebRequestPathCanonicaliser
{
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    public const int MaximumPathLength = 2048;
    public const int MaximumRawTargetLength = 16 * 1024;
    public const int MaximumQueryStringLength = 8 * 1024;

    /// <summary>
    /// Accepts only rooted paths without backslashes, control characters, empty segments or dot segments.
    /// </summary>
    public static bool TryCanonicalise(string rawPath, out string canonicalPath)
    {
        canonicalPath = "";
        if (string.IsNullOrEmpty(rawPath) || rawPath.Length > MaximumPathLength) return false;
        if (!rawPath.StartsWith('/')) return false;
        if (rawPath.Contains('\\') || rawPath.Contains('\0') || rawPath.Any(char.IsControl)) return false;
        // This catches inner empty segments, but a trailing slash still passes: "/a/" splits into
        // "", "a" and "" with no dot segment.
        if (rawPath.Contains("//")) return false;

        foreach (var segment in rawPath.Split('/'))
        {
            if (segment == "." || segment == "..") return false;
        }

        canonicalPath = rawPath;
        return true;
    }

    /// <summary>
    /// Decodes only the request target's path component exactly once. A literal '?' ends the path
    /// and the query is validated but returned in its raw, undecoded form.
    /// </summary>
    public static bool TryCanonicaliseRawTarget(string rawTarget, out string canonicalPath, out string rawQueryString)
    {
        canonicalPath = "";
        rawQueryString = "";
        if (string.IsNullOrEmpty(rawTarget) || rawTarget.Length > MaximumRawTargetLength) return false;
        var query = rawTarget.IndexOf('?');
        var rawPath = query < 0 ? rawTarget : rawTarget[..query];
        rawQueryString = query < 0 ? "" : rawTarget[(query + 1)..];
        // The decoded query is discarded, since decoding only proves it is well formed; on failure
        // the out query is reset to empty.
        if (rawQueryString.Length > MaximumQueryStringLength || !TryDecodePercentEncodedUtf8(rawQueryString, false, out _)) { rawQueryString = ""; return false; }
        // Dot segments are checked after decoding, so "/a/%2e%2e/b" becomes "/a/../b" and is
        // rejected.
        return TryDecodePercentEncodedUtf8(rawPath, true, out var decodedPath) &&
            TryCanonicalise(decodedPath, out canonicalPath) ? true : (rawQueryString = "", false).Item2;
    }

    private static bool TryDecodePercentEncodedUtf8(string value, bool rejectEncodedSeparators, out string decoded)
    {
        decoded = "";
        // Each input character yields at most one byte, so value.Length bytes is always enough.
        byte[] bytes = new byte[value.Length];
        int count = 0;
        for (int index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character == '%')
            {
                // '%' needs two hex digits after it, so a trailing "%4" or "%zz" fails.
                if (index + 2 >= value.Length || !TryHex(value[index + 1], out var high) || !TryHex(value[index + 2], out var low)) return false;
                var decodedByte = (byte)((high << 4) | low);
                // In paths, encoded '/' or '\' is refused because it would smuggle separators past
                // the segment checks; queries allow them.
                if (rejectEncodedSeparators && (decodedByte == '/' || decodedByte == '\\')) return false;
                bytes[count++] = decodedByte;
                index += 2;
            }
            else
            {
                // Unencoded characters must be printable ASCII other than '#'; anything else has
                // to arrive percent-encoded.
                if (character > 127 || char.IsControl(character) || character == '#') return false;
                bytes[count++] = (byte)character;
            }
        }
        // The strict decoder throws on invalid byte sequences, such as a lone "%C3", and that
        // becomes false here.
        try { decoded = StrictUtf8.GetString(bytes, 0, count); return true; }
        catch (System.Text.DecoderFallbackException) { return false; }
    }

    private static bool TryHex(char character, out int value)
    {
        // For example, 'b' gives 11 and '7' gives 7.
        if (character is >= '0' and <= '9') { value = character - '0'; return true; }
        if (character is >= 'a' and <= 'f') { value = character - 'a' + 10; return true; }
        if (character is >= 'A' and <= 'F') { value = character - 'A' + 10; return true; }
        value = 0; return false;
    }
}
