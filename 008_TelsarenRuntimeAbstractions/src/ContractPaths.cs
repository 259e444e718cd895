namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Safe logical-path rules. A content or
/// component path is a forward-slash logical name inside an artefact root,
/// never an absolute, drive-qualified, empty, dot-escaping, reserved-
/// character, control-character, or over-long path.
/// </summary>
public static class ContractPaths
{
    public const int MaxPathLength = 256;

    public static bool IsValid(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > MaxPathLength)
        {
            return false;
        }

        // Leading separators are rejected here, before the split. A leading '/' would also produce
        // an empty first segment.
        if (path.StartsWith('/') || path.StartsWith('\\'))
        {
            return false;
        }

        if (path.Contains('\\') || path.Contains('\0') || path.Contains(':'))
        {
            return false;
        }

        foreach (var c in path)
        {
            // Covers C0 controls and DEL. The NUL check above is therefore redundant but harmless.
            if (c < 0x20 || c == 0x7F)
            {
                return false;
            }
        }

        // Split keeps empty entries, so "a//b" and a trailing "a/" both fail the empty-segment
        // rule.
        var segments = path.Split('/');
        foreach (var segment in segments)
        {
            if (segment.Length == 0)
            {
                return false;
            }

            if (segment is "." or "..")
            {
                return false;
            }

            // Windows-reserved trailing characters on a segment.
            if (segment.EndsWith('.') || segment.EndsWith(' '))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsManagedPayloadPath(string path) =>
        path.StartsWith("runtimes/", StringComparison.Ordinal)
        && path.Contains("/managed/", StringComparison.Ordinal);

    public static bool IsNativePayloadPath(string rid, string path) =>
        rid != "any"
        && path.StartsWith($"runtimes/{rid}/native/", StringComparison.Ordinal);
}
