using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.AppThemes;

/// <summary>
/// A user-authored app theme: an identified, named pair of Light/Dark variants.
///
/// Both variants are mandatory — a theme must ship both a Light and a Dark
/// appearance, and the underlying storage stays concrete, never nullable.
/// </summary>
public sealed record AppThemeDefinition
{
    /// <summary>
    /// The newest supported on-disk shape.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// JsonRequired applies only when reading JSON: a document lacking this property fails to
    /// deserialize, while the initializer covers instances built in code.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Stable identity, independent of Name. Duplicate deliberately produces
    /// a new identity.
    /// </summary>
    [JsonRequired]
    public string Id { get; init; } = Guid.NewGuid().ToString("D");

    /// <summary>Display name. Mutable and potentially non-unique.</summary>
    [JsonRequired]
    public string Name { get; init; } = "Untitled Theme";

    /// <summary>
    /// Which base design system this theme layers on top of.
    /// </summary>
    [JsonRequired]
    public string BaseDesignSystem { get; init; } = "telsaren.fluent";

    /// <summary>
    /// Version of BaseDesignSystem this theme was authored against.
    /// </summary>
    [JsonRequired]
    public int BaseVersion { get; init; } = 1;

    /// <summary>The Light appearance. Mandatory, concrete.</summary>
    [JsonRequired]
    public AppThemeVariantDefinition Light { get; init; } = new();

    /// <summary>The Dark appearance. Mandatory, concrete.</summary>
    [JsonRequired]
    public AppThemeVariantDefinition Dark { get; init; } = new();

    /// <summary>
    /// True selects Dark and false selects Light.
    /// </summary>
    public AppThemeVariantDefinition Variant(bool dark) => dark ? Dark : Light;

    /// <summary>
    /// Returns a copy with only the chosen appearance replaced; this instance and the other
    /// appearance stay as they are.
    /// </summary>
    public AppThemeDefinition WithVariant(bool dark, AppThemeVariantDefinition variant) =>
        dark ? this with { Dark = variant } : this with { Light = variant };

    /// <summary>
    /// A genuinely new theme — fresh Id, copied Light/Dark overrides under the
    /// given Name — never this one's identity.
    /// </summary>
    public AppThemeDefinition Duplicate(string name) => this with { Id = Guid.NewGuid().ToString("D"), Name = name };
}

/// <summary>
/// One appearance's overrides: a flat Foundations bag (token key -> value)
/// plus the ordered Recipes list. Concrete, not nullable.
/// </summary>
public sealed record AppThemeVariantDefinition
{
    /// <summary>
    /// The ordinal comparer keeps keys case-sensitive and their order independent of culture, so
    /// "Accent" and "accent" are two entries.
    /// </summary>
    public ImmutableSortedDictionary<string, string> Foundations { get; init; } = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Starts as an empty array rather than a default one, so enumerating a new variant yields
    /// nothing instead of throwing.
    /// </summary>
    public ImmutableArray<AppThemeRecipe> Recipes { get; init; } = [];
}
