/*
 * Parses threshold text such as "0=#00FF00;80=#FF0000" into colour rules sorted by lower bound,
 * and picks the colour for a value. Parsing caps the text length and the rule count, requires a
 * finite bound and a six-digit hex colour in each entry, and makes each colour opaque. The
 * constructor builds a canonical Text, and equality and hashing use only that text, so equivalent
 * inputs written differently compare equal.
 */
using System.Globalization;
using System.Linq;

namespace Telsaren.StdLib;

/// Parse lower-bound ranges in ascending order. A value selects the greatest lower bound
/// it reaches; equal bounds are rejected rather than relying on evaluation order.
public sealed class RangeColourRules : IEquatable<RangeColourRules>
{
    public const int MaximumRules = 64;
    public const int MaximumTextLength = 8192;
    public sealed record Rule(double Minimum, uint Colour);
    public IReadOnlyList<Rule> Rules { get; }
    public string Text { get; }
    /// <summary>
    /// Writes bounds in round-trip "R" format and colours as uppercase hex without alpha, so
    /// "80=#ff0000; 0=#00ff00" becomes "0=#00FF00;80=#FF0000".
    /// </summary>
    private RangeColourRules(Rule[] rules) { Rules = Array.AsReadOnly(rules); Text = string.Join(";", rules.Select(r => $"{r.Minimum.ToString("R", CultureInfo.InvariantCulture)}=#{r.Colour & 0xFFFFFF:X6}")); }

    public static RangeColourRules Parse(string text)
    {
        if (text.Length > MaximumTextLength) throw Invalid("Threshold text is too long.");
        if (string.IsNullOrWhiteSpace(text)) return Empty;
        // Both ';' and '\n' separate rules, and empty entries from doubled or trailing separators
        // are dropped.
        var entries = text.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (entries.Length > MaximumRules) throw Invalid($"At most {MaximumRules} thresholds are allowed.");
        var rules = new List<Rule>();
        foreach (var entry in entries)
        {
            var parts = entry.Split('=', StringSplitOptions.TrimEntries);
            // The colour part must be exactly '#' followed by six characters that parse as hex.
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lower) || !double.IsFinite(lower) ||
                parts[1].Length != 7 || parts[1][0] != '#' || !uint.TryParse(parts[1].AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var colour))
                throw Invalid("Thresholds must be finite lower-bound=#RRGGBB rules separated by semicolons or newlines.");
            // Bounds are compared as doubles, so "1" and "1.0" count as duplicates.
            if (rules.Any(r => r.Minimum == lower)) throw Invalid("Threshold lower bounds must be distinct.");
            rules.Add(new Rule(lower, 0xFF000000 | colour));
        }
        // This ascending order is what lets ColourAt stop at the first bound above the value.
        return new RangeColourRules(rules.OrderBy(r => r.Minimum).ToArray());
    }

    public uint? ColourAt(double value)
    {
        uint? selected = null;
        // Bounds are inclusive: with rules at 0 and 80, a value of 80 takes the 80 colour, 79.9
        // takes the 0 colour, and -5 returns null.
        foreach (var rule in Rules) { if (value < rule.Minimum) break; selected = rule.Colour; }
        return selected;
    }

    public bool Equals(RangeColourRules? other) => other is not null && Text == other.Text;
    public override bool Equals(object? other) => other is RangeColourRules rules && Equals(rules);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Text);
    /// <summary>
    /// A shared instance with no rules and empty Text, returned for blank input.
    /// </summary>
    public static RangeColourRules Empty { get; } = new([]);
    internal static VM.RuntimeError Invalid(string message) => new(message, Compiler.SourceLocation.None, VM.ErrorCategory.InvalidArgument);
}
