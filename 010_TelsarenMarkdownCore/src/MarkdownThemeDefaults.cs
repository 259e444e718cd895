/*
 * Holds paired light and dark colour constants and merges a caller's MarkdownStyleOptions with a
 * theme preset. ApplyLight and ApplyDark take their preset from MarkdownViewerDefaults and pass it
 * to Apply. Apply either copies the caller's style or takes the preset's values while keeping the
 * caller's layout and font settings. The caller's object is never assigned to; a new options value
 * is returned each time.
 */
namespace Telsaren.MarkdownCore;

public static class MarkdownThemeDefaults
{
    /// <summary>
    /// Light palette. Each Light constant has a Dark constant below with the same role, so keep the
    /// two lists aligned when adding a role.
    /// </summary>
    public const uint LightTextColour = 0xff111827;
    public const uint LightHeadingColour = 0xff111827;
    public const uint LightLinkColour = 0xff2563eb;
    public const uint LightVisitedLinkColour = 0xff7c3aed;
    public const uint LightStrongColour = 0xff111827;
    public const uint LightEmphasisColour = 0xff374151;
    public const uint LightInlineCodeTextColour = 0xffb91c1c;
    public const uint LightInlineCodeBackgroundColour = 0xfff3f4f6;
    public const uint LightCodeBlockBackgroundColour = 0xfff9fafb;
    public const uint LightCodeBlockBorderColour = 0xffe5e7eb;
    public const uint LightBlockquoteBorderColour = 0xffd1d5db;
    public const uint LightBlockquoteTextColour = 0xff4b5563;
    public const uint LightRuleColour = 0xffe5e7eb;
    public const uint LightBorderColour = 0xffd1d5db;

    /// <summary>
    /// Dark palette, matching the Light constants above one for one.
    /// </summary>
    public const uint DarkTextColour = 0xfff3f4f6;
    public const uint DarkHeadingColour = 0xfff3f4f6;
    public const uint DarkLinkColour = 0xff60a5fa;
    public const uint DarkVisitedLinkColour = 0xffc084fc;
    public const uint DarkStrongColour = 0xfff3f4f6;
    public const uint DarkEmphasisColour = 0xffd1d5db;
    public const uint DarkInlineCodeTextColour = 0xfffca5a5;
    public const uint DarkInlineCodeBackgroundColour = 0xff374151;
    public const uint DarkCodeBlockBackgroundColour = 0xff111827;
    public const uint DarkCodeBlockBorderColour = 0xff4b5563;
    public const uint DarkBlockquoteBorderColour = 0xff6b7280;
    public const uint DarkBlockquoteTextColour = 0xffd1d5db;
    public const uint DarkRuleColour = 0xff6b7280;
    public const uint DarkBorderColour = 0xff4b5563;

    /// <summary>
    /// Same merge as ApplyDark, but the light preset supplies any colours not kept from style.
    /// </summary>
    internal static MarkdownStyleOptions ApplyLight(MarkdownStyleOptions style, bool preserveExplicit)
    {
        return Apply(style, preserveExplicit, MarkdownViewerDefaults.LightDefaults);
    }

    internal static MarkdownStyleOptions ApplyDark(MarkdownStyleOptions style, bool preserveExplicit)
    {
        return Apply(style, preserveExplicit, MarkdownViewerDefaults.DarkDefaults);
    }

    /// <summary>
    /// preserveExplicit decides whose colours win: true keeps every colour set on style, false
    /// replaces them with the theme's.
    /// </summary>
    private static MarkdownStyleOptions Apply(MarkdownStyleOptions style, bool preserveExplicit, MarkdownStyleOptions theme)
    {
        // The true branch is a field-by-field copy of style, so theme contributes nothing there,
        // and any property not listed gets whatever a new MarkdownStyleOptions starts with. The
        // false branch copies theme and takes only padding, font sizes, line spacing, heading
        // scales and code font from style, so BackgroundColour and SelectionColour also come from
        // theme. Example: with preserveExplicit false and a custom style.LinkColour, the result
        // still carries theme.LinkColour.
        var result = preserveExplicit
            ? new MarkdownStyleOptions
            {
                Padding = style.Padding,
                BaseFontSize = style.BaseFontSize,
                LineSpacing = style.LineSpacing,
                Heading1Scale = style.Heading1Scale,
                Heading2Scale = style.Heading2Scale,
                Heading3Scale = style.Heading3Scale,
                Heading4Scale = style.Heading4Scale,
                CodeFontSize = style.CodeFontSize,
                CodeFontName = style.CodeFontName,
                BackgroundColour = style.BackgroundColour,
                TextColour = style.TextColour,
                HeadingColour = style.HeadingColour,
                LinkColour = style.LinkColour,
                VisitedLinkColour = style.VisitedLinkColour,
                StrongColour = style.StrongColour,
                EmphasisColour = style.EmphasisColour,
                InlineCodeTextColour = style.InlineCodeTextColour,
                InlineCodeBackgroundColour = style.InlineCodeBackgroundColour,
                CodeBlockBackgroundColour = style.CodeBlockBackgroundColour,
                CodeBlockBorderColour = style.CodeBlockBorderColour,
                BlockquoteBorderColour = style.BlockquoteBorderColour,
                BlockquoteTextColour = style.BlockquoteTextColour,
                RuleColour = style.RuleColour,
                BorderColour = style.BorderColour,
                SelectionColour = style.SelectionColour
            }
            : theme with
            {
                Padding = style.Padding,
                BaseFontSize = style.BaseFontSize,
                LineSpacing = style.LineSpacing,
                Heading1Scale = style.Heading1Scale,
                Heading2Scale = style.Heading2Scale,
                Heading3Scale = style.Heading3Scale,
                Heading4Scale = style.Heading4Scale,
                CodeFontSize = style.CodeFontSize,
                CodeFontName = style.CodeFontName
            };
        return result;
    }
}
