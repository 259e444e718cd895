/*
 * Holds print settings, including header and footer templates, and expands those templates by
 * replacing brace-wrapped tokens with values from a PrintTokenContext.
 */
using System.Globalization;

namespace Telsaren.Studio.Services.Printing;

public sealed class PrintOptions
{
    /// <summary>
    /// Matches a name of one or more ASCII letters inside braces, with group 1 capturing the name:
    /// "{Page}" gives "Page", but "{page 2}" is not a token.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenRegex = new(@"\{([A-Za-z]+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);

    public SourcePrintScope Scope { get; set; }
    public SourcePrintColourMode ColourMode { get; set; }
    public SourcePrintLongLineMode LongLineMode { get; set; }
    public bool ShowLineNumbers { get; set; } = true;
    public bool IncludeContentsPage { get; set; } = true;
    public int IndentWidth { get; set; } = 2;
    public double FontSize { get; set; } = 9.5;
    public string HeaderTemplate { get; set; } = DefaultHeaderTemplate;
    public string FooterTemplate { get; set; } = DefaultFooterTemplate;

    public const string DefaultHeaderTemplate = "{Solution} — {Item}";
    public const string DefaultFooterTemplate = "Page {Page} of {Pages} · {Date}";

    /// <summary>
    /// Names are lowered before matching, so "{PAGE}" works too. Null text values become empty
    /// strings, and unknown names such as "{Foo}" stay as written. With Page 3 and Pages 12, the
    /// default footer starts "Page 3 of 12 · ". A null or empty template returns an empty string.
    /// </summary>
    public static string ExpandTokens(string? template, PrintTokenContext context) =>
        string.IsNullOrEmpty(template) ? "" : TokenRegex.Replace(template, match => match.Groups[1].Value.ToLowerInvariant() switch
        {
            "solution" => context.Solution ?? "",
            "project" => context.Project ?? "",
            "item" => context.Item ?? "",
            "method" => context.Method ?? "",
            "page" => context.Page.ToString(CultureInfo.InvariantCulture),
            "pages" => context.Pages.ToString(CultureInfo.InvariantCulture),
            "date" => context.PrintedAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
            "time" => context.PrintedAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            "version" => context.Version ?? "",
            _ => match.Value,
        });
}
