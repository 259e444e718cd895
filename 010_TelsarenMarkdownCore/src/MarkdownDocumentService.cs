/*
 * Converts Markdown into a parsed tree, plain text or HTML through one of two cached Markdig
 * pipelines, picked by whether raw HTML is allowed, and can wrap the HTML in a standalone page
 * whose stylesheet comes from a MarkdownStyleOptions. Every conversion goes through PipelineFor,
 * so the raw-HTML flag means the same thing everywhere. The section helpers convert each piece
 * separately and then join the results. CssColour and CssString turn style values into CSS text
 * for that page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Markdig;
using Markdig.Syntax;

namespace Telsaren.MarkdownCore;

public static class MarkdownDocumentService
{
    /// <summary>
    /// Built once and shared by every call: advanced extensions with raw HTML left enabled.
    /// </summary>
    private static readonly MarkdownPipeline HtmlPipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    /// <summary>
    /// Same extensions, but DisableHtml makes Markdig treat HTML tags in the source as text rather
    /// than passing them through as raw HTML.
    /// </summary>
    private static readonly MarkdownPipeline SafeHtmlPipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    public static MarkdownPipeline PipelineFor(bool allowRawHtml) => allowRawHtml ? HtmlPipeline : SafeHtmlPipeline;

    public static MarkdownDocument Parse(string markdown, bool allowRawHtml) =>
        Markdig.Markdown.Parse(markdown, PipelineFor(allowRawHtml));

    public static string ToPlainText(string markdown, bool allowRawHtml) =>
        Markdig.Markdown.ToPlainText(markdown, PipelineFor(allowRawHtml));

    public static string ToHtml(string markdown, bool allowRawHtml) =>
        Markdig.Markdown.ToHtml(markdown, PipelineFor(allowRawHtml));

    /// <summary>
    /// Each section is parsed on its own, so a list or quote never carries into the next one;
    /// trailing CR/LF is trimmed before joining with a blank line, e.g. outputs "a\n" and "b\n"
    /// give "a\n\nb"; no sections give "".
    /// </summary>
    public static string SectionsToPlainText(IEnumerable<string> sections, bool allowRawHtml) =>
        string.Join("\n\n", sections.Select(section => ToPlainText(section, allowRawHtml).TrimEnd('\r', '\n')));

    /// <summary>
    /// Fragments are joined with no separator, relying on the line breaks each fragment already
    /// ends with; no sections give "".
    /// </summary>
    public static string SectionsToHtml(IEnumerable<string> sections, bool allowRawHtml) =>
        string.Concat(sections.Select(section => ToHtml(section, allowRawHtml)));

    public static string ToHtmlDocument(string markdown, bool allowRawHtml, MarkdownStyleOptions style) =>
        WrapHtmlDocument(ToHtml(markdown, allowRawHtml), style);

    /// <summary>
    /// Writes a fixed head with an inline stylesheet, then inserts html unescaped inside body, so
    /// the caller must pass finished markup. Numbers use invariant culture and "0.###", so the
    /// decimal mark is always '.' with at most three places, e.g. 13.0 becomes "13" and 1.6 stays
    /// "1.6".
    /// </summary>
    public static string WrapHtmlDocument(string html, MarkdownStyleOptions style)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html>");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\">");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        builder.AppendLine("<style>");
        builder.Append("body{margin:0;padding:").Append(style.Padding).Append("px;font-family:system-ui,-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;font-size:")
            .Append(style.BaseFontSize.ToString("0.###", CultureInfo.InvariantCulture))
            .Append("px;line-height:")
            .Append((1.35 + style.LineSpacing / Math.Max(1.0, style.BaseFontSize)).ToString("0.###", CultureInfo.InvariantCulture))
            .Append(";color:")
            .Append(CssColour(style.TextColour))
            .Append(";background:")
            .Append(CssColour(style.BackgroundColour))
            .AppendLine(";}");
        builder.Append("h1,h2,h3,h4,h5,h6{color:").Append(CssColour(style.HeadingColour)).AppendLine(";}");
        // Only h1 to h4 get a size multiplier; h5 and h6 get only the heading colour.
        builder.Append("h1{font-size:").Append(style.Heading1Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
        builder.Append("h2{font-size:").Append(style.Heading2Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
        builder.Append("h3{font-size:").Append(style.Heading3Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
        builder.Append("h4{font-size:").Append(style.Heading4Scale.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine("em;}");
        builder.Append("a{color:").Append(CssColour(style.LinkColour)).AppendLine(";}");
        builder.Append("a:visited{color:").Append(CssColour(style.VisitedLinkColour)).AppendLine(";}");
        builder.Append("strong{color:").Append(CssColour(style.StrongColour)).AppendLine(";}");
        builder.Append("em{color:").Append(CssColour(style.EmphasisColour)).AppendLine(";}");
        // The configured name goes into one single-quoted CSS string, followed by fixed monospace
        // fallbacks.
        builder.Append("code{font-family:'").Append(CssString(style.CodeFontName)).Append("',ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:")
            .Append(style.CodeFontSize.ToString("0.###", CultureInfo.InvariantCulture))
            .Append("px;color:")
            .Append(CssColour(style.InlineCodeTextColour))
            .Append(";background:")
            .Append(CssColour(style.InlineCodeBackgroundColour))
            .AppendLine(";padding:0 0.2em;border-radius:3px;}");
        builder.Append("pre{background:").Append(CssColour(style.CodeBlockBackgroundColour)).Append(";border:1px solid ").Append(CssColour(style.CodeBlockBorderColour)).AppendLine(";padding:10px 12px;border-radius:4px;overflow:auto;}");
        builder.Append("blockquote{margin-left:0;padding-left:12px;border-left:3px solid ").Append(CssColour(style.BlockquoteBorderColour)).Append(";color:").Append(CssColour(style.BlockquoteTextColour)).AppendLine(";}");
        builder.Append("hr{border:0;border-top:1px solid ").Append(CssColour(style.RuleColour)).AppendLine(";}");
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine(html);
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");
        return builder.ToString();
    }

    /// <summary>
    /// Reads the top byte as alpha. Opaque values become #RRGGBB, e.g. 0xFF2563EB gives "#2563EB";
    /// any other alpha gives rgba with alpha scaled to 0–1, e.g. 0x663B82F6 gives
    /// "rgba(59,130,246,0.4)".
    /// </summary>
    public static string CssColour(uint argb)
    {
        var a = (byte)(argb >> 24);
        var r = (byte)(argb >> 16);
        var g = (byte)(argb >> 8);
        var b = (byte)argb;
        return a == 255
            ? $"#{r:X2}{g:X2}{b:X2}"
            : $"rgba({r},{g},{b},{(a / 255.0).ToString("0.###", CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// HTML encoding runs first and turns characters such as '&lt;' and '&amp;' into entities, so
    /// the value cannot end the style element; backslashes are then doubled so CSS does not read
    /// them as escapes.
    /// </summary>
    public static string CssString(string value) =>
        WebUtility.HtmlEncode(value)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal);
}
