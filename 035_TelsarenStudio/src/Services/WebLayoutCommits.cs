namespace Telsaren.Studio.Services;

/// <summary>The persisted identity plus exact project text before or after one edit.</summary>
public sealed record WebLayoutSnapshot(string PageCode, string LayoutXml);

/// <summary>One reversible before/after layout pair.</summary>
public sealed record WebLayoutEdit(
    WebLayoutSnapshot Before,
    WebLayoutSnapshot After);
