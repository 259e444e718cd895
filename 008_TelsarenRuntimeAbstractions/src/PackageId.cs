namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// A package identifier in reverse-domain form, such as <c>com.example.charts</c>: two to
/// <see cref="PackageLimits.MaxPackageIdSegments"/> dot-separated segments, each starting with an
/// ASCII letter and holding ASCII letters, digits, '-' or '_'. Equality is ordinal on the text.
/// </summary>
public readonly record struct PackageId
{
    public string Value { get; }

    private PackageId(string value) => Value = value;

    public static bool IsValid(string text) => TryParse(text, out _, out _);

    public static bool TryParse(string text, out PackageId packageId, out string error)
    {
        packageId = default;
        error = null;
        if (string.IsNullOrEmpty(text))
        {
            error = "A package identifier is required.";
            return false;
        }

        if (text.Length > PackageLimits.MaxPackageIdLength)
        {
            error = $"A package identifier must not exceed {PackageLimits.MaxPackageIdLength} characters.";
            return false;
        }

        var segments = text.Split('.');
        if (segments.Length < 2 || segments.Length > PackageLimits.MaxPackageIdSegments)
        {
            error = $"A package identifier must have between 2 and {PackageLimits.MaxPackageIdSegments} dot-separated segments, such as com.example.plugin.";
            return false;
        }

        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment.Length > PackageLimits.MaxPackageIdSegmentLength)
            {
                error = $"Each package identifier segment must have 1 to {PackageLimits.MaxPackageIdSegmentLength} characters.";
                return false;
            }

            if (!char.IsAsciiLetter(segment[0]) ||
                !segment.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                error = "Each package identifier segment must start with an ASCII letter and hold only ASCII letters, digits, '-' or '_'.";
                return false;
            }
        }

        packageId = new PackageId(text);
        return true;
    }

    public static PackageId Parse(string text) =>
        TryParse(text, out var packageId, out var error)
            ? packageId
            : throw new PluginContractException([new PluginDiagnostic("OBP0001", PluginDiagnosticSeverity.Error, error + " Value: '" + text + "'.")]);

    public bool Equals(PackageId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override int GetHashCode() => Value is null ? 0 : Value.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Value ?? "";
}
