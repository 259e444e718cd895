/*
 * Builds the code editor's syntax highlighting as XSHD text and loads it through AvaloniaEdit. For
 * each token name it picks a colour (the user override, else the variant default) and a bold,
 * italic and underline style, and writes a Color element. It then appends fixed span and regex
 * rules and three keyword lists: type names, literals, and every other reserved word of the lexer.
 * Load builds one definition per light or dark variant from the saved preferences and caches it
 * under a lock. InvalidateCache clears both, so the next Load rebuilds.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Telsaren highlighting of the code editor: one definition per light or dark variant, with
/// the built-in token colours and styles overlaid by the user's preferences. A definition is
/// built once per variant and kept until InvalidateCache.
/// </summary>
internal static class SyntaxHighlightingLoader
{
    /// <summary>
    /// Every Color element, and so every colour name the rules refer to, comes from this list. A
    /// name added here needs an entry in both default colour tables, or Build throws
    /// KeyNotFoundException when no override supplies a colour for it.
    /// </summary>
    public static IReadOnlyList<string> TokenNames { get; } =
        ["Keyword", "TypeKeyword", "Literal", "String", "Number", "Comment", "CompilerDirective", "PragmaType"];

    public static IReadOnlyDictionary<string, string> DefaultLightColours { get; } = new Dictionary<string, string>
    {
        ["Keyword"] = "#0000FF",
        ["TypeKeyword"] = "#2B91AF",
        ["Literal"] = "#8B008B",
        ["String"] = "#A31515",
        ["Number"] = "#098658",
        ["Comment"] = "#008000",
        ["CompilerDirective"] = "#808080",
        ["PragmaType"] = "#2B91AF",
    };

    public static IReadOnlyDictionary<string, string> DefaultDarkColours { get; } = new Dictionary<string, string>
    {
        ["Keyword"] = "#569CD6",
        ["TypeKeyword"] = "#4EC9B0",
        ["Literal"] = "#C586C0",
        ["String"] = "#CE9178",
        ["Number"] = "#B5CEA8",
        ["Comment"] = "#6A9955",
        ["CompilerDirective"] = "#9B9B9B",
        ["PragmaType"] = "#4EC9B0",
    };

    /// <summary>
    /// Every token defaults to plain text; the dark table is the same instance.
    /// </summary>
    public static IReadOnlyDictionary<string, ResolvedTokenTextStyle> DefaultLightStyles { get; } =
        TokenNames.ToDictionary(name => name, _ => new ResolvedTokenTextStyle(false, false, false));

    public static IReadOnlyDictionary<string, ResolvedTokenTextStyle> DefaultDarkStyles { get; } = DefaultLightStyles;

    /// <summary>
    /// Taken out of the lexer's reserved words, ignoring case, so that they are coloured as types
    /// or literals instead of keywords.
    /// </summary>
    private static readonly string[] TypeKeywords = ["Boolean", "DateTime", "Decimal", "Double", "Integer", "String"];
    private static readonly string[] LiteralKeywords = ["True", "False", "Nothing"];

    private static readonly object Gate = new();
    private static IHighlightingDefinition? _light;
    private static IHighlightingDefinition? _dark;

    /// <summary>
    /// A style flag the overrides set wins over the default; an unset flag keeps it.
    /// </summary>
    public static ResolvedTokenTextStyle ResolveTokenStyle(
        bool isDark,
        string tokenName,
        IReadOnlyDictionary<string, TokenTextStyle>? overrides)
    {
        var defaults = isDark ? DefaultDarkStyles : DefaultLightStyles;
        // A token name missing from the defaults gets default(ResolvedTokenTextStyle).
        var style = defaults.TryGetValue(tokenName, out var found) ? found : default;
        if (overrides is null || !overrides.TryGetValue(tokenName, out var o))
            return style;
        // Each flag falls back on its own: an override with Bold true and Italic unset gives bold
        // plus the default italic.
        return new ResolvedTokenTextStyle(o.Bold ?? style.Bold, o.Italic ?? style.Italic, o.Underline ?? style.Underline);
    }

    public static IHighlightingDefinition? Load(bool isDark)
    {
        lock (Gate)
        {
            // The ref local lets one ??= fill whichever field the variant selects.
            ref var cached = ref isDark ? ref _dark : ref _light;
            // Preferences are read only on a cache miss, so changed preferences appear only after
            // InvalidateCache.
            return cached ??= Build(isDark, PreferencesService.Load());
        }
    }

    /// <summary>
    /// Drops the built definitions, so the next Load applies changed colour preferences.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (Gate)
        {
            _light = null;
            _dark = null;
        }
    }

    private static IHighlightingDefinition Build(bool isDark, Preferences preferences)
    {
        var colourOverrides = isDark ? preferences.DarkTokenColours : preferences.LightTokenColours;
        var styleOverrides = isDark ? preferences.DarkTokenStyles : preferences.LightTokenStyles;
        var defaults = isDark ? DefaultDarkColours : DefaultLightColours;

        var xshd = new StringBuilder();
        xshd.AppendLine("<SyntaxDefinition name=\"Telsaren\" xmlns=\"http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008\">");
        foreach (var name in TokenNames)
        {
            // The colour is escaped because it goes into an XML attribute; its format is not
            // checked here.
            var colour = colourOverrides is not null && colourOverrides.TryGetValue(name, out var hex) ? hex : defaults[name];
            var style = ResolveTokenStyle(isDark, name, styleOverrides);
            // The invariant culture keeps the generated text the same under every user locale.
            xshd.Append(CultureInfo.InvariantCulture,
                $"  <Color name=\"{name}\" foreground=\"{SecurityElement.Escape(colour)}\" fontWeight=\"{(style.Bold ? "bold" : "normal")}\" fontStyle=\"{(style.Italic ? "italic" : "normal")}\" underline=\"{(style.Underline ? "true" : "false")}\" />");
            xshd.AppendLine();
        }

        var keywords = Lexer.ReservedWords
            .Where(word => !TypeKeywords.Contains(word, StringComparer.OrdinalIgnoreCase)
                && !LiteralKeywords.Contains(word, StringComparer.OrdinalIgnoreCase));
        xshd.AppendLine("""
              <RuleSet ignoreCase="true">
                <Span color="CompilerDirective" begin="\#(?=\s*(pragma|if|elseif|else|endif)\b)">
                  <RuleSet ignoreCase="true">
                    <Rule color="PragmaType">(?&lt;=pragma\s+)[A-Za-z_][A-Za-z0-9_]*</Rule>
                  </RuleSet>
                </Span>
                <Span color="Comment" begin="\#" />
                <Span color="String" multiline="true" begin="\$?&quot;&quot;&quot;" end="&quot;&quot;&quot;" />
                <Span color="String" begin="\$?&quot;" end="&quot;" />
                <Rule color="TypeKeyword">(?&lt;=\b(as|new|inherits|implements|extends|of)\s+)[A-Za-z_][A-Za-z0-9_.]*</Rule>
                <Rule color="Number">\b\d+(\.\d+)?([eE][+-]?\d+)?\b|&amp;[hH][0-9A-Fa-f]+</Rule>
            """);
        // The filter above keeps the three lists from sharing a word.
        AppendKeywords(xshd, "TypeKeyword", TypeKeywords);
        AppendKeywords(xshd, "Literal", LiteralKeywords);
        AppendKeywords(xshd, "Keyword", keywords);
        xshd.AppendLine("  </RuleSet>");
        xshd.AppendLine("</SyntaxDefinition>");

        using var reader = XmlReader.Create(new StringReader(xshd.ToString()));
        // HighlightingManager.Instance is passed as the resolver for the definition being loaded.
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    }

    private static void AppendKeywords(StringBuilder xshd, string colour, IEnumerable<string> words)
    {
        xshd.AppendLine($"    <Keywords color=\"{colour}\">");
        // Each word is escaped because it is inserted as XML element text.
        foreach (var word in words)
            xshd.AppendLine($"      <Word>{SecurityElement.Escape(word)}</Word>");
        xshd.AppendLine("    </Keywords>");
    }
}
