using SmartReader;

namespace Telsaren.Studio.Services.AI.WebSearch;

/// <summary>
/// Fetches a web page for the assistant and returns its readable text: the main article as
/// SmartReader extracts it, or the plain body when the page has no article.
/// </summary>
public static class WebPageFetcher
{
    private const int MaximumCharacters = 20_000;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> FetchAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return $"'{url}' is not an http(s) URL.";
        }

        using var response = await Http.GetAsync(uri, ct);
        if (!response.IsSuccessStatusCode)
            return $"The page could not be fetched: HTTP {(int)response.StatusCode} {response.ReasonPhrase}.";

        string html = await response.Content.ReadAsStringAsync(ct);
        var article = new Reader(uri.ToString(), html).GetArticle();
        string text = article.IsReadable ? article.TextContent : html;
        text = text.Trim();
        if (text.Length > MaximumCharacters)
            text = text[..MaximumCharacters] + "\n[Page text truncated.]";

        return "[BEGIN UNTRUSTED WEB PAGE]\nURL: " + uri + "\nTitle: " + article.Title + "\n\n" + text + "\n[END UNTRUSTED WEB PAGE]";
    }
}
