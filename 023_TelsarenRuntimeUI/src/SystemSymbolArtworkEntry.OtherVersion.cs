namespace Telsaren.Runtime.UI;

/// <summary>
/// Path data of a system symbol's artwork, together with the size of its source.
/// </summary>
public sealed record SystemSymbolArtworkEntry(int SourceSize, string PathData);
