/*
 * Holds every layout and colour setting used to render Markdown as an immutable record, with
 * defaults that match the light theme. WithThemeColours produces a new record through
 * MarkdownThemeDefaults rather than changing this one.
 */
namespace Telsaren.MarkdownCore;

public sealed record MarkdownStyleOptions
{
	public int Padding { get; init; } = 8;
	public double BaseFontSize { get; init; } = 13;
	public double LineSpacing { get; init; } = 2;
	public double Heading1Scale { get; init; } = 2;
	public double Heading2Scale { get; init; } = 1.6;
	public double Heading3Scale { get; init; } = 1.3;
	public double Heading4Scale { get; init; } = 1.1;
	public double CodeFontSize { get; init; } = 12;
	public string CodeFontName { get; init; } = MarkdownViewerDefaults.DefaultCodeFontName;
	/// <summary>
	/// Colours are 0xAARRGGBB values, as CssColour reads them; an alpha below 0xFF comes out as
	/// rgba() in CSS.
	/// </summary>
	public uint BackgroundColour { get; init; } = MarkdownViewerDefaults.BackgroundColour;
	public uint TextColour { get; init; } = MarkdownThemeDefaults.LightTextColour;
	public uint HeadingColour { get; init; } = MarkdownThemeDefaults.LightHeadingColour;
	public uint LinkColour { get; init; } = MarkdownThemeDefaults.LightLinkColour;
	public uint VisitedLinkColour { get; init; } = MarkdownThemeDefaults.LightVisitedLinkColour;
	public uint StrongColour { get; init; } = MarkdownThemeDefaults.LightStrongColour;
	public uint EmphasisColour { get; init; } = MarkdownThemeDefaults.LightEmphasisColour;
	public uint InlineCodeTextColour { get; init; } = MarkdownThemeDefaults.LightInlineCodeTextColour;
	public uint InlineCodeBackgroundColour { get; init; } = MarkdownThemeDefaults.LightInlineCodeBackgroundColour;
	public uint CodeBlockBackgroundColour { get; init; } = MarkdownThemeDefaults.LightCodeBlockBackgroundColour;
	public uint CodeBlockBorderColour { get; init; } = MarkdownThemeDefaults.LightCodeBlockBorderColour;
	public uint BlockquoteBorderColour { get; init; } = MarkdownThemeDefaults.LightBlockquoteBorderColour;
	public uint BlockquoteTextColour { get; init; } = MarkdownThemeDefaults.LightBlockquoteTextColour;
	public uint RuleColour { get; init; } = MarkdownThemeDefaults.LightRuleColour;
	public uint BorderColour { get; init; } = MarkdownThemeDefaults.LightBorderColour;
	public uint SelectionColour { get; init; } = MarkdownViewerDefaults.SelectionColour;

	/// <summary>
	/// isDark chooses the dark or light theme. With preserveExplicit false, every colour comes from
	/// that theme and only the layout and code-font values are kept. With it true, every value is
	/// copied from this record and the theme is not read.
	/// </summary>
	public MarkdownStyleOptions WithThemeColours(bool isDark, bool preserveExplicit)
	{
		return isDark
			? MarkdownThemeDefaults.ApplyDark(this, preserveExplicit)
			: MarkdownThemeDefaults.ApplyLight(this, preserveExplicit);
	}
}
