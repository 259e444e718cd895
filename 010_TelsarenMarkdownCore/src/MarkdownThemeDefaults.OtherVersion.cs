/*
 * Supplies the constant colours and the two ready-made style records for the light and dark
 * themes, plus the merge that WithThemeColours uses to lay a theme over a caller's style.
 * LightDefaults and DarkDefaults set every colour but no layout value, so their layout fields stay
 * at the record defaults until Apply takes the caller's layout values instead. The record's own
 * initialisers read these constants too, which needs no static initialisation order because const
 * values are fixed at compile time.
 */
namespace Telsaren.MarkdownCore;

public static class MarkdownViewerDefaults
{
	public const string DefaultCodeFontName = "Menlo, Consolas, monospace";
	/// <summary>
	/// With alpha 0, this background is fully transparent, and CssColour writes it as
	/// rgba(0,0,0,0). Both themes share it and the selection colour.
	/// </summary>
	public const uint BackgroundColour = 0x00000000;
	public const uint SelectionColour = 0x663B82F6;
	public const int DefaultMaximumImageDownloadSize = 20971520;
	/// <summary>
	/// Sets each colour to the same value as the record's own initialisers, so it equals new
	/// MarkdownStyleOptions() by record value equality.
	/// </summary>
	public static MarkdownStyleOptions LightDefaults { get; } = new MarkdownStyleOptions
	{
		BackgroundColour = BackgroundColour,
		TextColour = MarkdownThemeDefaults.LightTextColour,
		HeadingColour = MarkdownThemeDefaults.LightHeadingColour,
		LinkColour = MarkdownThemeDefaults.LightLinkColour,
		VisitedLinkColour = MarkdownThemeDefaults.LightVisitedLinkColour,
		StrongColour = MarkdownThemeDefaults.LightStrongColour,
		EmphasisColour = MarkdownThemeDefaults.LightEmphasisColour,
		InlineCodeTextColour = MarkdownThemeDefaults.LightInlineCodeTextColour,
		InlineCodeBackgroundColour = MarkdownThemeDefaults.LightInlineCodeBackgroundColour,
		CodeBlockBackgroundColour = MarkdownThemeDefaults.LightCodeBlockBackgroundColour,
		CodeBlockBorderColour = MarkdownThemeDefaults.LightCodeBlockBorderColour,
		BlockquoteBorderColour = MarkdownThemeDefaults.LightBlockquoteBorderColour,
		BlockquoteTextColour = MarkdownThemeDefaults.LightBlockquoteTextColour,
		RuleColour = MarkdownThemeDefaults.LightRuleColour,
		BorderColour = MarkdownThemeDefaults.LightBorderColour,
		SelectionColour = SelectionColour
	};
	/// <summary>
	/// Differs from LightDefaults only in the fourteen theme colours; background and selection are
	/// the same in both.
	/// </summary>
	public static MarkdownStyleOptions DarkDefaults { get; } = new MarkdownStyleOptions
	{
		BackgroundColour = BackgroundColour,
		TextColour = MarkdownThemeDefaults.DarkTextColour,
		HeadingColour = MarkdownThemeDefaults.DarkHeadingColour,
		LinkColour = MarkdownThemeDefaults.DarkLinkColour,
		VisitedLinkColour = MarkdownThemeDefaults.DarkVisitedLinkColour,
		StrongColour = MarkdownThemeDefaults.DarkStrongColour,
		EmphasisColour = MarkdownThemeDefaults.DarkEmphasisColour,
		InlineCodeTextColour = MarkdownThemeDefaults.DarkInlineCodeTextColour,
		InlineCodeBackgroundColour = MarkdownThemeDefaults.DarkInlineCodeBackgroundColour,
		CodeBlockBackgroundColour = MarkdownThemeDefaults.DarkCodeBlockBackgroundColour,
		CodeBlockBorderColour = MarkdownThemeDefaults.DarkCodeBlockBorderColour,
		BlockquoteBorderColour = MarkdownThemeDefaults.DarkBlockquoteBorderColour,
		BlockquoteTextColour = MarkdownThemeDefaults.DarkBlockquoteTextColour,
		RuleColour = MarkdownThemeDefaults.DarkRuleColour,
		BorderColour = MarkdownThemeDefaults.DarkBorderColour,
		SelectionColour = SelectionColour
	};
}

public static class MarkdownThemeDefaults
{
	/// <summary>
	/// Each value is 0xAARRGGBB with alpha 0xFF, so all of them reach CSS as opaque #RRGGBB hex.
	/// </summary>
	public const uint LightTextColour = 0xFF111827;
	public const uint LightHeadingColour = 0xFF111827;
	public const uint LightLinkColour = 0xFF2563EB;
	public const uint LightVisitedLinkColour = 0xFF7C3AED;
	public const uint LightStrongColour = 0xFF111827;
	public const uint LightEmphasisColour = 0xFF374151;
	public const uint LightInlineCodeTextColour = 0xFFB91C1C;
	public const uint LightInlineCodeBackgroundColour = 0xFFF3F4F6;
	public const uint LightCodeBlockBackgroundColour = 0xFFF9FAFB;
	public const uint LightCodeBlockBorderColour = 0xFFE5E7EB;
	public const uint LightBlockquoteBorderColour = 0xFFD1D5DB;
	public const uint LightBlockquoteTextColour = 0xFF4B5563;
	public const uint LightRuleColour = 0xFFE5E7EB;
	public const uint LightBorderColour = 0xFFD1D5DB;

	public const uint DarkTextColour = 0xFFF3F4F6;
	public const uint DarkHeadingColour = 0xFFF3F4F6;
	public const uint DarkLinkColour = 0xFF60A5FA;
	public const uint DarkVisitedLinkColour = 0xFFC084FC;
	public const uint DarkStrongColour = 0xFFF3F4F6;
	public const uint DarkEmphasisColour = 0xFFD1D5DB;
	public const uint DarkInlineCodeTextColour = 0xFFFCA5A5;
	public const uint DarkInlineCodeBackgroundColour = 0xFF374151;
	public const uint DarkCodeBlockBackgroundColour = 0xFF111827;
	public const uint DarkCodeBlockBorderColour = 0xFF4B5563;
	public const uint DarkBlockquoteBorderColour = 0xFF6B7280;
	public const uint DarkBlockquoteTextColour = 0xFFD1D5DB;
	public const uint DarkRuleColour = 0xFF6B7280;
	public const uint DarkBorderColour = 0xFF4B5563;

	/// <summary>
	/// Both wrappers only pick the theme record; all merging happens in Apply.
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
	/// Always returns a new record and leaves style unchanged, since every property is init-only.
	/// </summary>
	private static MarkdownStyleOptions Apply(MarkdownStyleOptions style, bool preserveExplicit, MarkdownStyleOptions theme)
	{
		if (!preserveExplicit)
		{
			// The with copy takes all sixteen colours from the theme and overrides only the nine
			// layout and code-font properties from style. For example, a dark theme over a style
			// with BaseFontSize 16 keeps 16 but gets the dark text colour.
			return theme with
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
		}

		// Copies all twenty-five properties of style by name and never reads theme. A property
		// added to MarkdownStyleOptions must be added here too, or it falls back to its
		// initialiser instead of the caller's value.
		return new MarkdownStyleOptions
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
		};
	}
}
