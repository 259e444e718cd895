/*
 * Parses and checks version strings of the form major.minor.patch, with optional dot-separated
 * prerelease and build sections, and keeps the original text next to the parsed parts. TryParse
 * splits the text at the first '+' and at the first '-' before it. It checks the three core
 * numbers and then each identifier list, and reports the first failure as a message. Parse and
 * IsValid are thin wrappers over TryParse. Equality, hashing and ToString all use the stored
 * original text.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// A minimal strict `major.minor.patch[-prerelease][+build]` parser.
/// Implementations must not treat malformed or numeric-overflowing input as
/// valid, nor treat build metadata as a SemVer precedence dimension.
/// </summary>
public readonly record struct SemanticVersion : IEquatable<SemanticVersion>
{
    /// <summary>
    /// The exact input string; identity and text output come from this, not from the parsed fields.
    /// </summary>
    public string Value { get; }
    public ulong Major { get; }
    public ulong Minor { get; }
    public ulong Patch { get; }
    public string[] Prerelease { get; }
    public string[] Build { get; }
    private SemanticVersion(string value, ulong major, ulong minor, ulong patch, string[] prerelease, string[] build) =>
        (Value, Major, Minor, Patch, Prerelease, Build) = (value, major, minor, patch, prerelease, build);

    /// <summary>
    /// Discards both the parsed value and the error message.
    /// </summary>
    public static bool IsValid(string text) => TryParse(text, out _, out _);
    public static bool TryParse(string text, out SemanticVersion version, out string error)
    {
        version = default;
        error = null;
        if (string.IsNullOrEmpty(text))
        {
            error = "A version is required.";
            return false;
        }
        var span = text.AsSpan();
        int plus = span.IndexOf('+');
        // The hyphen is searched only before any '+', so in "1.2.3+a-b" the hyphen belongs to
        // build metadata and there is no prerelease section.
        int dash = (plus < 0 ? span : span[..plus]).IndexOf('-');
        // The core ends at whichever separator comes first; for "1.2.3-rc.1+build.5" dash is 5 and
        // plus is 10, so the core is "1.2.3".
        int coreEnd = Math.Min(dash < 0 ? span.Length : dash, plus < 0 ? span.Length : plus);
        var core = span[..coreEnd].ToString().Split('.');
        // Split keeps empty pieces: "1.2" gives two parts and fails here, while "1.2." gives three
        // with an empty last part that TryParseCoreNumber rejects.
        if (core.Length != 3)
        {
            error = "A version must have the form major.minor.patch.";
            return false;
        }
        if (!TryParseCoreNumber(core[0], out var major) ||
            !TryParseCoreNumber(core[1], out var minor) ||
            !TryParseCoreNumber(core[2], out var patch))
        {
            error = "Version numbers must be decimal digits without leading zeros.";
            return false;
        }
        string[] prerelease = [];
        if (dash >= 0)
        {
            int end = plus < 0 ? span.Length : plus;
            // Takes the text between the hyphen and the '+' or the end; "1.2.3-+b" leaves it
            // empty.
            var first = span[(dash + 1)..end].ToString();
            if (first.Length == 0)
            {
                error = "The prerelease section must not be empty.";
                return false;
            }
            // "rc..1" splits into an empty middle identifier, which IsValidPrereleaseIdentifier
            // rejects.
            prerelease = first.Split('.');
            if (!prerelease.All(IsValidPrereleaseIdentifier))
            {
                error = "Prerelease identifiers must be alphanumeric or hyphen-separated; numeric identifiers must not have leading zeros.";
                return false;
            }
        }
        string[] build = [];
        if (plus >= 0)
        {
            var second = span[(plus + 1)..].ToString();
            if (second.Length == 0)
            {
                error = "The build metadata section must not be empty.";
                return false;
            }
            build = second.Split('.');
            if (!build.All(IsValidBuildIdentifier))
            {
                error = "Build metadata identifiers must be alphanumeric or hyphen-separated.";
                return false;
            }
        }
        version = new SemanticVersion(text, major, minor, patch, prerelease, build);
        return true;
    }

    /// <summary>
    /// On failure, the TryParse message and the offending text are wrapped into a single OBP0002
    /// error diagnostic.
    /// </summary>
    public static SemanticVersion Parse(string text) =>
        TryParse(text, out var version, out var error)
            ? version
            : throw new PluginContractException([new PluginDiagnostic("OBP0002", PluginDiagnosticSeverity.Error, error + " Value: '" + text + "'.")]);

    private static bool TryParseCoreNumber(string text, out ulong value)
    {
        value = 0;
        // At most nineteen digits keeps the result within ulong: the largest accepted value,
        // 9999999999999999999, is below ulong.MaxValue (about 1.8e19), so the accumulation never
        // wraps.
        if (text.Length == 0 || text.Length > 19) return false;
        // "0" alone is accepted, but "01" is rejected.
        if (text.Length > 1 && text[0] == '0') return false;
        foreach (var c in text)
        {
            if (c is < '0' or > '9') return false;
            value = value * 10UL + (ulong)(c - '0');
        }
        return true;
    }

    private static bool IsValidPrereleaseIdentifier(string identifier)
    {
        if (identifier.Length == 0) return false;
        bool numeric = true;
        foreach (char c in identifier)
        {
            bool valid = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-';
            if (!valid) return false;
            if (c is < '0' or > '9') numeric = false;
        }
        // Only all-digit identifiers are barred from leading zeros: "01" fails, while "0a" and "0"
        // pass.
        return !(numeric && identifier.Length > 1 && identifier[0] == '0');
    }

    /// <summary>
    /// Uses the same character set as prerelease identifiers but has no leading-zero rule, so "001"
    /// is valid build metadata.
    /// </summary>
    private static bool IsValidBuildIdentifier(string identifier)
    {
        if (identifier.Length == 0) return false;
        foreach (char c in identifier)
            if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
                return false;
        return true;
    }

    /// <summary>
    /// Compares the stored text ordinally, so two versions are equal only when their source strings
    /// are identical, build metadata included.
    /// </summary>
    public bool Equals(SemanticVersion other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Value;

    internal void AppendTo(System.Text.StringBuilder builder) => builder.Append(Value);
}
