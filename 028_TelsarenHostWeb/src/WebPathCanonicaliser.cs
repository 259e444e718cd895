namespace Telsaren.Host.Web;

/// <summary>
/// Provides deterministic, traversal-safe mapping from user-controlled request
/// paths to files under a host-owned deployment tree.
/// </summary>
public static class WebPathCanonicaliser
{
    /// <summary>
    /// Resolves <paramref name="requestPath"/> to an absolute file path beneath
    /// <paramref name="root"/>, or <see langword="null"/> if the request path is
    /// hostile, empty, absolute, or attempts to escape the root.
    /// </summary>
    /// <remarks>
    /// This method inspects each existing component of the candidate path to
    /// reject symbolic and reparse links before asynchronous handlers serve the
    /// resource. It still returns only an immutable candidate path: the caller
    /// owns the sole file-system snapshot decision. Encoded
    /// NUL, backslash and path separators are rejected after one controlled
    /// decode. Encoded dot segments forming ".." are rejected explicitly.
    /// </remarks>
    public static string? TryResolveResourcePath(string root, string requestPath)
    {
        // Blank paths and paths over 512 characters are refused before any decoding.
        if (string.IsNullOrWhiteSpace(requestPath) || requestPath.Length > 512)
            return null;
        if (requestPath[0] is '/' or '\\')
            return null;
        if (requestPath.Contains('\\') || requestPath.Contains(':'))
            return null;
        if (requestPath.Any(character => char.IsControl(character) || character == '\0'))
            return null;

        // Decode each segment independently so encoded traversal remains detectable.
        string[] parts = requestPath.Split('/', StringSplitOptions.None);
        List<string> sanitisedSegments = new(parts.Length);
        foreach (string part in parts)
        {
            // Empty segments are refused, so "a//b" and a trailing slash fail instead of
            // collapsing.
            if (part.Length == 0 || part is "." or "..")
                return null;
            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(part);
            }
            catch (UriFormatException)
            {
                return null;
            }
            // Rechecked after decoding: "%2e%2e" becomes "..", and "a%2Fb" would add a separator.
            // Decoding happens once, so "%252e" stays the literal "%2e".
            if (decoded.Length == 0 || decoded is "." or "..")
                return null;
            if (decoded.Contains('/') || decoded.Contains('\\') || decoded.Contains(':'))
                return null;
            if (decoded.Any(character => char.IsControl(character)))
                return null;
            sanitisedSegments.Add(decoded);
        }

        string fullRoot = Path.GetFullPath(root);
        string candidate = Path.GetFullPath(Path.Combine(
            fullRoot, Path.Combine(sanitisedSegments.ToArray())));

        // Require the separator below so "/web-root-sibling/file" cannot pass
        // as being underneath "/web-root".
        string rootWithSeparator = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            return null;

        // A traversal bug or an operator-installed directory link could make the
        // lexical prefix check true while still materialising outside the root
        // at serve-time. Reject any non-regular link/reparse component and avoid
        // following links while normalising/serving these container-owned files.
        if (!IsFreeOfSymbolicLinks(fullRoot, sanitisedSegments))
            return null;

        return candidate;
    }

    private static bool IsFreeOfSymbolicLinks(string root, IReadOnlyList<string> segments)
    {
        string current = root;
        // Each intermediate directory must already exist and not be a link. The last segment is
        // checked separately because it may not exist.
        for (int index = 0; index < segments.Count - 1; index++)
        {
            current = Path.Combine(current, segments[index]);
            if (!Directory.Exists(current) || IsReparsePoint(current))
                return false;
        }

        string target = Path.Combine(current, segments[^1]);
        if (File.Exists(target) && IsReparsePoint(target))
            return false;
        // A target that is neither a file nor a directory passes; the caller decides whether it is
        // present.
        return !Directory.Exists(target) || !IsReparsePoint(target);
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            return attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (IOException)
        {
            // Unreadable attributes count as a link, so any doubt rejects the path.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
