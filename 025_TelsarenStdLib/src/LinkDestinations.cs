namespace Telsaren.StdLib;

/// <summary>
/// Validation of where a markdown link is allowed to point.
///
/// A link destination is the thing the parser extracts from a markdown link —
/// the URL (or anchor, or file path) of an inline link, reference link, or
/// bare autolink. Those destinations are authored entirely in markdown, which
/// means they are reachable by, and sometimes influenced by, untrusted content
/// an LLM processes. They must never reach the operating system as a raw
/// command.
///
/// Two independent validations exist because the editor and the Telsaren interpreter
/// own different security contracts for the same document content. The browser
/// contract is `http`, `https`, `mailto`, and `tel`. The desktop contract is the
/// browser contract plus `file`. Every browser scheme is therefore valid on the
/// desktop too. A caller that passes a scheme to the wrong endpoint gets a
/// rejection rather than a policy bypass.
///
/// URL destinations are checked by scheme. Scheme detection follows RFC 3986:
/// a letter followed by letters, digits, `+`, `-` or `.`, ending at the first colon.
///
/// Schemes that carry embedded code — `javascript:`, `data:`, `vbscript:`,
/// `x-javascript:` — are not in either contract and are therefore rejected
/// everywhere.
/// </summary>
public static class LinkDestinations
{
    /// <summary>
    /// Link targets are short identifiers — a URL, an anchor, or a file path. A destination longer than
    /// this is not a link the user would recognise, and an unbounded one still has to be scanned for
    /// control characters.
    /// </summary>
    public const int MaximumLength = 65536;

    /// <summary>
    /// Schemes that both the editor and the Telsaren interpreter may pass to the operating system.
    /// </summary>
    private static readonly string[] SharedSchemes = ["http", "https", "mailto", "tel"];

    /// <summary>
    /// Scheme the interpreter is allowed to open but the editor is not.
    /// </summary>
    private static readonly string[] DesktopOnlySchemes = ["file"];

    /// <summary>
    /// Whether <paramref name="destination" /> is something the Telsaren interpreter may hand to the
    /// operating system. Null and the empty string are valid and read as "no target".
    /// </summary>
    public static bool IsValidDesktopDestination(string? destination)
    {
        if (string.IsNullOrEmpty(destination)) return true;
        // Length is checked first so an overlong destination is rejected without the character
        // scan.
        if (destination.Length > MaximumLength || ContainsControlCharacter(destination)) return false;
        var scheme = SchemePrefixOf(destination);
        return scheme is not null &&
               (SharedSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase) ||
                DesktopOnlySchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="destination" /> is something the editor may hand to the operating system.
    /// Null and the empty string are valid and read as "no target".
    ///
    /// Anchors (`#...`) and root-relative paths (`/...`) are valid. Destinations containing a backslash
    /// and protocol-relative ones (`//...`) are rejected. Anything else must carry a shared scheme.
    /// </summary>
    public static bool IsValidWebDestination(string? destination)
    {
        if (string.IsNullOrEmpty(destination)) return true;
        if (destination.Length > MaximumLength || ContainsControlCharacter(destination)) return false;
        // Backslashes are refused before the anchor and path checks, so "/\host" or "#\x" cannot
        // pass through the early returns below.
        if (destination.Contains('\\')) return false;
        if (destination.StartsWith('#')) return true;
        // A lone "/" is a root-relative path and passes; "//host/..." is protocol-relative and
        // would reach another host, so a second slash is rejected.
        if (destination.StartsWith('/')) return destination.Length < 2 || destination[1] != '/';
        var scheme = SchemePrefixOf(destination);
        return scheme is not null && SharedSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The scheme written at the front of an absolute URL, when one is present.
    /// </summary>
    public static string? SchemePrefixOf(string destination)
    {
        var colon = destination.IndexOf(':');
        // A colon at index 0 or no colon means no scheme, so "C:" style drive paths and relative
        // paths return null and are rejected by both validations.
        if (colon <= 0) return null;
        // The first character must be an ASCII letter and the rest letters, digits, '+', '-' or
        // '.'; any other character before the colon means the text is not a scheme, e.g. "a b:c"
        // yields null.
        for (var i = 0; i < colon; i++)
            if (i == 0 ? !char.IsAsciiLetter(destination[i])
                       : !char.IsAsciiLetterOrDigit(destination[i]) &&
                         destination[i] is not ('+' or '-' or '.'))
                return null;
        return destination[..colon];
    }

    /// <summary>
    /// char.IsControl covers C0, DEL and C1 characters, so a tab or newline anywhere in the
    /// destination rejects it.
    /// </summary>
    private static bool ContainsControlCharacter(string destination)
    {
        foreach (var character in destination)
            if (char.IsControl(character)) return true;
        return false;
    }
}
