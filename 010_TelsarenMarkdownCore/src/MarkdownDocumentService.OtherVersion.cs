/*
 * Converts Markdown into a Markdig syntax tree, plain text, an HTML fragment or a full standalone
 * HTML page, each through one of two shared pipelines picked by allowRawHtml. ToHtmlDocument
 * builds on ToHtml and writes a style sheet from a MarkdownStyleOptions value, turning each colour
 * and the code font name into CSS text with CssColour and CssString.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using Markdig;
using Markdig.Syntax;

namespace Telsaren.MarkdownCore;

public static class MarkdownDocumentService
{
		private static readonly MarkdownPipeline HtmlPipeline = new MarkdownPipelineBuilder()
			.UseAdvancedExtensions()
			.Build();

		/// <summary>
		/// Both pipelines are built once and reused by every call; DisableHtml makes raw HTML in
		/// the source come out as escaped text rather than markup.
		/// </summary>
		private static readonly MarkdownPipeline SafeHtmlPipeline = new MarkdownPipelineBuilder()
			.UseAdvancedExtensions()
			.DisableHtml()
			.Build();

	public static MarkdownPipeline PipelineFor(bool allowRawHtml)
	{
		return allowRawHtml ? HtmlPipeline : SafeHtmlPipeline;
	}

	public static MarkdownDocument Parse(string markdown, bool allowRawHtml)
	{
		return Markdown.Parse(markdown, PipelineFor(allowRawHtml));
	}

	public static string ToPlainText(string markdown, bool allowRawHtml)
	{
		return Markdown.ToPlainText(markdown, PipelineFor(allowRawHtml));
	}

	public static string ToHtml(string markdown, bool allowRawHtml)
	{
		return Markdown.ToHtml(markdown, PipelineFor(allowRawHtml));
	}

	public static string ToHtmlDocument(string markdown, bool allowRawHtml, MarkdownStyleOptions style)
	{
		string body = ToHtml(markdown, allowRawHtml);
		StringBuilder builder = new StringBuilder();
		builder.AppendLine("<!doctype html>");
		builder.AppendLine("<html>");
		builder.AppendLine("<head>");
		builder.AppendLine("<meta charset=\"utf-8\">");
		builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
		builder.AppendLine("<style>");
		// Line height is 1.35 plus LineSpacing divided by the font size, with the divisor held at
		// least 1 so a zero size cannot divide by zero: the defaults give 1.35 + 2 / 13 = 1.5038,
		// written "1.504". Invariant culture keeps the decimal mark a point, as CSS needs.
		builder.Append("body{margin:0;padding:").Append(style.Padding).Append("px;font-family:system-ui,-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;font-size:").Append(style.BaseFontSize.ToString("0.###", CultureInfo.InvariantCulture)).Append("px;line-height:").Append((1.35 + style.LineSpacing / Math.Max(1, style.BaseFontSize)).ToString("0.###", CultureInfo.InvariantCulture)).Append(";color:").Append(CssColour(style.TextColour)).Append(";background:").Append(CssColour(style.BackgroundColour)).AppendLine(";}");
		builder.Append("h1,h2,h3,h4,h5,h6{color:").Append(CssColour(style.HeadingColour)).AppendLine(";}");
		// Only h1 to h4 get a size, in em of the body size; h5 and h6 take only the shared heading
		// colour.
		builder.Append("h1{font-size:").Append(style.Heading1Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
		builder.Append("h2{font-size:").Append(style.Heading2Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
		builder.Append("h3{font-size:").Append(style.Heading3Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
		builder.Append("h4{font-size:").Append(style.Heading4Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
		builder.Append("a{color:").Append(CssColour(style.LinkColour)).AppendLine(";}");
		builder.Append("a:visited{color:").Append(CssColour(style.VisitedLinkColour)).AppendLine(";}");
		builder.Append("strong{color:").Append(CssColour(style.StrongColour)).AppendLine(";}");
		builder.Append("em{color:").Append(CssColour(style.EmphasisColour)).AppendLine(";}");
		// The chosen font name sits inside single quotes, hence CssString; the monospace list
		// after it serves as the fallback.
		builder.Append("code{font-family:'").Append(CssString(style.CodeFontName)).Append("',ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:").Append(style.CodeFontSize.ToString("0.###", CultureInfo.InvariantCulture)).Append("px;color:").Append(CssColour(style.InlineCodeTextColour)).Append(";background:").Append(CssColour(style.InlineCodeBackgroundColour)).AppendLine(";padding:0 0.2em;border-radius:3px;}");
		builder.Append("pre{background:").Append(CssColour(style.CodeBlockBackgroundColour)).Append(";border:1px solid ").Append(CssColour(style.CodeBlockBorderColour)).AppendLine(";padding:10px 12px;border-radius:4px;overflow:auto;}");
		builder.Append("blockquote{margin-left:0;padding-left:12px;border-left:3px solid ").Append(CssColour(style.BlockquoteBorderColour)).Append(";color:").Append(CssColour(style.BlockquoteTextColour)).AppendLine(";}");
		builder.Append("hr{border:0;border-top:1px solid ").Append(CssColour(style.RuleColour)).AppendLine(";}");
		builder.AppendLine("</style>");
		builder.AppendLine("</head>");
		builder.AppendLine("<body>");
		builder.AppendLine(body);
		builder.AppendLine("</body>");
		builder.AppendLine("</html>");
		return builder.ToString();
	}

	/// <summary>
	/// Reads the value as 0xAARRGGBB: a fully opaque colour becomes #RRGGBB hex, and any other
	/// becomes rgba() with alpha divided by 255, so 0xFF102030 gives "#102030" and 0x80FF0000 gives
	/// rgba(255,0,0,0.502).
	/// </summary>
	public static string CssColour(uint argb)
	{
		byte alpha = (byte)(argb >> 24);
		byte red = (byte)(argb >> 16);
		byte green = (byte)(argb >> 8);
		byte blue = (byte)argb;
		if (alpha != 255)
		{
			return "rgba(" + red + "," + green + "," + blue + "," +
				(alpha / 255.0).ToString("0.###", CultureInfo.InvariantCulture) + ")";
		}
		return "#" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2");
	}

	public static string CssString(string value)
	{
		// HTML-encodes first, then doubles backslashes, then escapes apostrophes, so a name such
		// as a\b is written as a\\b within the quoted font-family value.
		return WebUtility.HtmlEncode(value).Replace("\\", "\\\\").Replace("'", "\\'", StringComparison.Ordinal);
	}
}
