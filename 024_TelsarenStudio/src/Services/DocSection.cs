namespace Telsaren.Studio.Services;

/// <summary>
/// One section of the language documentation: its id, the headings above it joined into a
/// breadcrumb, and its Markdown text.
/// </summary>
internal sealed record DocSection(string Id, string Breadcrumb, string Content);
