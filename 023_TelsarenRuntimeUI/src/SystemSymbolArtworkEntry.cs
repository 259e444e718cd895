/*
 * Record of a source size paired with a path-data string.
 */
namespace Telsaren.Runtime.UI;

public sealed record SystemSymbolArtworkEntry(int SourceSize, string PathData);
