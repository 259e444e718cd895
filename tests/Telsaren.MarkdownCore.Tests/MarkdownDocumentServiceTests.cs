/*
 * Tests MarkdownDocumentService. It must render a full HTML page with headings, task-list
 * checkboxes and theme CSS. Raw HTML is escaped unless allowed. Sections are joined and parsed
 * separately. ARGB colours become CSS. The code font name must not break out of the style element.
 * Theme colours replace only colours, and explicit ones can be preserved.
 */
namespace Telsaren.MarkdownCore.Tests;

public sealed class MarkdownDocumentServiceTests
{
    /// <summary>
    /// The inline &lt;b&gt; element is what the raw-HTML tests look for, escaped or kept.
    /// </summary>
    private const string ReadMe = """
        # Release notes

        ## Tasks

        - [x] Build the compiler
        - [ ] Ship <b>Studio</b>
        """;

    [Fact]
    public void MarkdownFileRendersAsPageWithHeadingsAndTaskList()
    {
        var html = MarkdownDocumentService.ToHtmlDocument(ReadMe, allowRawHtml: false, MarkdownViewerDefaults.DarkDefaults);

        Assert.StartsWith("<!doctype html>", html);
        Assert.Contains(">Release notes</h1>", html);
        Assert.Contains(">Tasks</h2>", html);
        Assert.Contains("type=\"checkbox\" checked=\"checked\"", html);
        Assert.Contains("&lt;b&gt;Studio&lt;/b&gt;", html);
        Assert.Contains("h1,h2,h3,h4,h5,h6{color:#F3F4F6;}", html);
    }

    [Fact]
    public void RawHtmlIsKeptOnlyWhenAllowed()
    {
        Assert.Contains("<b>Studio</b>", MarkdownDocumentService.ToHtml(ReadMe, allowRawHtml: true));
        Assert.DoesNotContain("<b>", MarkdownDocumentService.ToHtml(ReadMe, allowRawHtml: false));
    }

    [Fact]
    public void SectionsAreJoinedByOneBlankLineAndParsedApart()
    {
        // Both sections end with a newline, yet they are joined with exactly one blank line and
        // the result has no trailing newline.
        Assert.Equal("a\n\nb", MarkdownDocumentService.SectionsToPlainText(["a\n", "b\n"], false));
        // The link definition and its use sit in different sections. No href appears, so each
        // section is parsed on its own.
        var html = MarkdownDocumentService.SectionsToHtml(["[x]: https://example.org", "[link][x]"], false);
        Assert.DoesNotContain("href", html);
    }

    /// <summary>
    /// With an alpha of FF the colour becomes a hex triple. An alpha of 0x66 is 102 out of 255,
    /// which is 0.4, so that colour becomes rgba with channels 0x3B, 0x82 and 0xF6 written as 59,
    /// 130 and 246.
    /// </summary>
    [Theory]
    [InlineData(0xFF2563EBu, "#2563EB")]
    [InlineData(0x663B82F6u, "rgba(59,130,246,0.4)")]
    public void ColoursBecomeCss(uint argb, string css) => Assert.Equal(css, MarkdownDocumentService.CssColour(argb));

    [Fact]
    public void CodeFontNameCannotCloseTheStyleElement()
    {
        // The quote, angle brackets and slash in the name are HTML-escaped inside the quoted
        // font-family.
        var html = MarkdownDocumentService.WrapHtmlDocument("", new MarkdownStyleOptions { CodeFontName = "x'</style><script>" });

        Assert.DoesNotContain("</style><script>", html);
        Assert.Contains("font-family:'x&#39;&lt;/style&gt;&lt;script&gt;'", html);
    }

    [Fact]
    public void ThemeColoursReplaceOnlyColoursUnlessExplicitOnesAreKept()
    {
        var style = new MarkdownStyleOptions { BaseFontSize = 20, TextColour = 0xFF000001 };

        // With preserveExplicit false the explicit text colour is replaced by the dark default.
        // With preserveExplicit true it is kept. BaseFontSize is not a colour and is kept in both
        // cases.
        var themed = style.WithThemeColours(isDark: true, preserveExplicit: false);
        var kept = style.WithThemeColours(isDark: true, preserveExplicit: true);

        Assert.Equal(20, themed.BaseFontSize);
        Assert.Equal(MarkdownThemeDefaults.DarkTextColour, themed.TextColour);
        Assert.Equal(0xFF000001u, kept.TextColour);
    }
}
