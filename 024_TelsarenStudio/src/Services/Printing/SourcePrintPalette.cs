using SkiaSharp;

namespace Telsaren.Studio.Services.Printing;

/// <summary>
/// The resolved colours and boldness for one printed source view. A named token that the
/// palette opts out of resolves to <see cref="BaseText"/> — never to an unstyled default —
/// because a token absent here would print at whatever colour the drawing code last used.
/// </summary>
internal sealed record SourcePrintPalette(
    SKColor Paper,
    SKColor BaseText,
    SKColor GutterText,
    SKColor RuleLine,
    IReadOnlyDictionary<string, SKColor> TokenColours,
    IReadOnlySet<string> BoldTokens)
{
    /// <summary>
    /// The colour a named token prints in. A null name, or a token absent from the
    /// palette, prints as <see cref="BaseText"/>.
    /// </summary>
    public SKColor ResolveColour(string? tokenName)
    {
        // Lookup uses whatever comparer the dictionary was built with; the factory builds
        // case-insensitive ones.
        if (tokenName is null || !TokenColours.TryGetValue(tokenName, out var colour))
            return BaseText;
        return colour;
    }

    /// <summary>
    /// Whether the token prints bold.
    /// </summary>
    public bool IsBold(string? tokenName)
        => tokenName is not null && BoldTokens.Contains(tokenName);
}
