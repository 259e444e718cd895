/*
 * Builds debug pipe names from a sanitised prefix, a hyphen and 16 hex characters taken from a new
 * GUID.
 */
namespace Telsaren.DebugProtocol;

public static class NamedPipeNames
{
    private const int MaxPrefixLength = 8;
    private const int RandomSuffixLength = 16;

    public static string CreateDebugPipeName(string prefix = "od")
    {
        string safePrefix = SanitisePrefix(prefix);
        // The "N" format gives 32 hex digits without hyphens, so only the first 16 are kept.
        string suffix = Guid.NewGuid().ToString("N")[..RandomSuffixLength];
        return $"{safePrefix}-{suffix}";
    }

    private static string SanitisePrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return "od";
        }

        // Removes anything other than letters, digits, '-' and '_', then keeps at most 8
        // characters; e.g. " my.pipe!" becomes "mypipe", while "!!!" falls back to "od".
        char[] safe = prefix.Trim()
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')
            .Take(MaxPrefixLength)
            .ToArray();

        return safe.Length > 0 ? new string(safe) : "od";
    }
}
