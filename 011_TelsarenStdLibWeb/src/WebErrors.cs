using System.Text.RegularExpressions;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>A browser-facing error whose content has passed through the shared sanitiser.</summary>
public sealed record WebRuntimeError(string SafeMessage, string Category);

/// <summary>
/// The Web host's only conversion from an Telsaren/.NET exception into the browser error panel.
/// It emits a stable category and message but never stack frames, raw paths or protocol internals.
/// </summary>
public static class WebErrorSanitiser
{
    // Rooted or Windows drives, with or without a schemeless absolute prefix.
    private static readonly Regex AbsolutePathPattern = new(
        @"(?:[A-Za-z]:[\\/][^\s]*|/(?:[^ \s/]+/)*[^\s/]*|\\[^\s]*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static WebRuntimeError ToSafeError(RuntimeError error, IReadOnlyCollection<string>? secrets = null)
    {
        string category = SafeCategory(error);
        string detail = Scrub(error.Message, secrets);
        string message = $"The application encountered an error ({category}).";
        if (!string.IsNullOrWhiteSpace(detail)) message += " " + detail;
        // Truncation keeps 240 chars and appends an ellipsis, so a long message ends up 241 chars.
        return new(Truncate(message, 240), category);
    }

    /// <summary>
    /// A blank type name, or any exception while reading it, falls back to RuntimeException.
    /// </summary>
    public static string SafeCategory(RuntimeError error)
    {
        try
        {
            string category = error.ExceptionTypeName;
            return string.IsNullOrWhiteSpace(category) ? "RuntimeException" : category;
        }
        catch { return "RuntimeException"; }
    }

    /// <summary>
    /// Removes secret literals, host file-system paths and control characters. Names,
    /// conditions and ordinary user text are intentionally preserved.
    /// </summary>
    public static string Scrub(string? text, IReadOnlyCollection<string>? secrets = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        string result = text;
        // Blank secrets and secrets under 8 chars are skipped. Others are escaped to match
        // literally, ignoring case.
        if (secrets is not null)
            foreach (string secret in secrets)
                if (!string.IsNullOrWhiteSpace(secret) && secret.Length >= 8)
                    result = Regex.Replace(result, Regex.Escape(secret), "(redacted)",
                        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        result = AbsolutePathPattern.Replace(result, "(path)");
        // Control characters are dropped, not replaced: "a\nb" becomes "ab".
        result = new string(result.Where(c => !char.IsControl(c)).ToArray());
        return result.Trim();
    }

    public static string Truncate(string text, int maximumLength) =>
        text.Length <= maximumLength ? text : text[..maximumLength] + "…";
}

/// <summary>
/// The parsed, immutable Web process query delivered once after a successful connect.
/// Pair order and exact decoded strings are preserved; deployment routing computes a safe
/// sticky-session discriminator from the pair names after this host boundary.
/// </summary>
public static class WebInitialQuery
{
    public const int MaximumStringLength = 8192;

    public static bool TryParse(
        string? rawQueryString,
        out IReadOnlyList<KeyValuePair<string, string>> pairs)
    {
        pairs = [];
        // Null input or input over 8192 chars fails. On any failure, pairs stays empty.
        if (rawQueryString is null || rawQueryString.Length > MaximumStringLength) return false;
        List<KeyValuePair<string, string>> results = [];
        foreach (string pair in rawQueryString.Split('&'))
        {
            // Empty segments, as in "a=1&&b=2", are skipped and do not count toward the 256-pair
            // limit.
            if (pair.Length == 0) continue;
            // Only the first '=' splits, so "a=b=c" gives name "a" and value "b=c". A segment
            // without '=' gets an empty value.
            int equals = pair.IndexOf('=');
            string encodedName = equals < 0 ? pair : pair[..equals];
            string encodedValue = equals < 0 ? "" : pair[(equals + 1)..];
            // The count is tested before adding, so 256 pairs pass and a 257th fails. Values are
            // bounded only by the whole-string limit.
            if (results.Count >= 256 || encodedName.Length > 256
                || !TryDecode(encodedName, out string name)
                || !TryDecode(encodedValue, out string value))
                return false;
            results.Add(new(name, value));
        }
        pairs = results;
        return true;
    }

    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    private static bool TryDecode(string encoded, out string decoded)
    {
        decoded = "";
        // Each input char yields at most one byte ("%41" is three chars for one byte), so the
        // encoded length suffices.
        byte[] bytes = new byte[encoded.Length];
        int count = 0;
        for (int index = 0; index < encoded.Length; index++)
        {
            char character = encoded[index];
            if (character == '+') bytes[count++] = 0x20;
            else if (character == '%')
            {
                if (index + 2 >= encoded.Length || !TryHex(encoded[index + 1], out int high)
                    || !TryHex(encoded[index + 2], out int low))
                    return false;
                bytes[count++] = (byte)((high << 4) | low);
                index += 2;
            }
            else if (character > 127 || char.IsControl(character)) return false;
            else bytes[count++] = (byte)character;
        }
        // The strict decoder throws on invalid UTF-8 such as a lone "%FF", which turns into false.
        try { decoded = StrictUtf8.GetString(bytes, 0, count); return true; }
        catch (System.Text.DecoderFallbackException) { return false; }
    }

    private static bool TryHex(char character, out int value)
    {
        if (character is >= '0' and <= '9') { value = character - '0'; return true; }
        if (character is >= 'a' and <= 'f') { value = character - 'a' + 10; return true; }
        if (character is >= 'A' and <= 'F') { value = character - 'A' + 10; return true; }
        value = 0;
        return false;
    }
}
