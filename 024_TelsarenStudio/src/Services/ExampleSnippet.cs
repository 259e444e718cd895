using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// One bundled example as <see cref="ExampleIndex"/> finds it: the id is its slash path without
/// extension, Path adds the extension and Folder is the path's first segment.
/// </summary>
internal sealed record ExampleSnippet(
    string Id,
    string Path,
    string Folder,
    string Title,
    string Content,
    IReadOnlySet<string> Keywords);
