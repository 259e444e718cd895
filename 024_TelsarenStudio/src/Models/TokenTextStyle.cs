using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// A stored override of a syntax token's text style. A null flag keeps the theme's default.
/// </summary>
public sealed class TokenTextStyle
{
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Bold is null && Italic is null && Underline is null;
}

/// <summary>
/// A token's effective text style once the defaults and overrides are applied.
/// </summary>
public readonly record struct ResolvedTokenTextStyle(bool Bold, bool Italic, bool Underline);
