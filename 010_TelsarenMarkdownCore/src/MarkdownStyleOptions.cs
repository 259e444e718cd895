/*
 * Holds the values the HTML page builder reads, as an immutable record with init-only defaults,
 * plus a static class of shared constants and complete light and dark presets. Callers make
 * variants with object initializers or with-expressions. Colours are packed ARGB uints with alpha
 * in the top byte, the layout CssColour reads. WithThemeColours passes the current instance to
 * MarkdownThemeDefaults.
 */
namespace Telsaren.MarkdownCore;

public sealed record MarkdownStyleOptions
{
    /// <summary>
    /// WrapHtmlDocument writes Padding, BaseFontSize and CodeFontSize with "px", and turns
    /// LineSpacing into extra line height divided by BaseFontSize.
    /// </summary>
    public int Padding { get; init; } = 8;
    public double BaseFontSize { get; init; } = 13.0;
    public double LineSpacing { get; init; } = 2.0;
    /// <summary>
    /// These scales are written as em multipliers for h1 to h4.
    /// </summary>
    public double Heading1Scale { get; init; } = 2.0;
    public double Heading2Scale { get; init; } = 1.6;
    public double Heading3Scale { get; init; } = 1.3;
    public double Heading4Scale { get; init; } = 1.1;
    public double CodeFontSize { get; init; } = 12.0;
    /// <summary>
    /// The whole list is placed inside one quoted CSS string, ahead of the page's own fallbacks.
    /// </summary>
    public string CodeFontName { get; init; } = MarkdownViewerDefaults.DefaultCodeFontName;
    /// <summary>
    /// The default has alpha zero, so CssColour writes it as "rgba(0,0,0,0)".
    /// </summary>
    public uint BackgroundColour { get; init; } = MarkdownViewerDefaults.BackgroundColour;
    public uint TextColour { get; init; } = 0xFF111827;
    public uint HeadingColour { get; init; } = 0xFF111827;
    public uint LinkColour { get; init; } = 0xFF2563EB;
    public uint VisitedLinkColour { get; init; } = 0xFF7C3AED;
    public uint StrongColour { get; init; } = 0xFF111827;
    public uint EmphasisColour { get; init; } = 0xFF374151;
    public uint InlineCodeTextColour { get; init; } = 0xFFB91C1C;
    public uint InlineCodeBackgroundColour { get; init; } = 0xFFF3F4F6;
    public uint CodeBlockBackgroundColour { get; init; } = 0xFFF9FAFB;
    public uint CodeBlockBorderColour { get; init; } = 0xFFE5E7EB;
    public uint BlockquoteBorderColour { get; init; } = 0xFFD1D5DB;
    public uint BlockquoteTextColour { get; init; } = 0xFF4B5563;
    public uint RuleColour { get; init; } = 0xFFE5E7EB;
    public uint BorderColour { get; init; } = 0xFFD1D5DB;
    public uint SelectionColour { get; init; } = MarkdownViewerDefaults.SelectionColour;

    /// <summary>
    /// isDark picks the dark or light helper; preserveExplicit is passed on unchanged.
    /// </summary>
    public MarkdownStyleOptions WithThemeColours(bool isDark, bool preserveExplicit) =>
        isDark
            ? MarkdownThemeDefaults.ApplyDark(this, preserveExplicit)
            : MarkdownThemeDefaults.ApplyLight(this, preserveExplicit);
}

public static class MarkdownViewerDefaults
{
    public const string DefaultCodeFontName = "Menlo, Consolas, monospace";
    /// <summary>
    /// Alpha byte is zero; both presets reuse this value, so the background does not change between
    /// themes.
    /// </summary>
    public const uint BackgroundColour = 0x00000000;
    /// <summary>
    /// Alpha byte 0x66 is 102, which CssColour writes as 0.4.
    /// </summary>
    public const uint SelectionColour = 0x663B82F6;
    /// <summary>
    /// Evaluates to 20,971,520.
    /// </summary>
    public const int DefaultMaximumImageDownloadSize = 20 * 1024 * 1024;

    /// <summary>
    /// Each colour here matches the record's own default, and the other members are left at their
    /// defaults, so this preset equals new MarkdownStyleOptions() under record value equality.
    /// </summary>
    public static MarkdownStyleOptions LightDefaults { get; } = new()
    {
        BackgroundColour = BackgroundColour,
        TextColour = 0xFF111827,
        HeadingColour = 0xFF111827,
        LinkColour = 0xFF2563EB,
        VisitedLinkColour = 0xFF7C3AED,
        StrongColour = 0xFF111827,
        EmphasisColour = 0xFF374151,
        InlineCodeTextColour = 0xFFB91C1C,
        InlineCodeBackgroundColour = 0xFFF3F4F6,
        CodeBlockBackgroundColour = 0xFFF9FAFB,
        CodeBlockBorderColour = 0xFFE5E7EB,
        BlockquoteBorderColour = 0xFFD1D5DB,
        BlockquoteTextColour = 0xFF4B5563,
        RuleColour = 0xFFE5E7EB,
        BorderColour = 0xFFD1D5DB,
        SelectionColour = SelectionColour
    };

    /// <summary>
    /// Changes only colours; padding, sizes, scales and font keep the record defaults, and the
    /// background and selection values are shared with the light preset.
    /// </summary>
    public static MarkdownStyleOptions DarkDefaults { get; } = new()
    {
        BackgroundColour = BackgroundColour,
        TextColour = 0xFFF3F4F6,
        HeadingColour = 0xFFF3F4F6,
        LinkColour = 0xFF60A5FA,
        VisitedLinkColour = 0xFFC084FC,
        StrongColour = 0xFFF3F4F6,
        EmphasisColour = 0xFFD1D5DB,
        InlineCodeTextColour = 0xFFFCA5A5,
        InlineCodeBackgroundColour = 0xFF374151,
        CodeBlockBackgroundColour = 0xFF111827,
        CodeBlockBorderColour = 0xFF4B5563,
        BlockquoteBorderColour = 0xFF6B7280,
        BlockquoteTextColour = 0xFFD1D5DB,
        RuleColour = 0xFF6B7280,
        BorderColour = 0xFF4B5563,
        SelectionColour = SelectionColour
    };
}
