using System.Collections.Generic;
using Telsaren;

namespace Telsaren.StdLib;

/// <summary>
/// Coordinate-only toolbar layout model.
/// </summary>
internal sealed record ToolbarLayoutCandidate<T>(
    T Item,
    ToolbarLayoutItemKind Kind,
    bool Visible,
    ToolbarLayoutOverflowPolicy Overflow,
    int OverflowPriority,
    double PrimaryWidth);

/// <summary>
/// Coordinate-only overflow partition result.
/// </summary>
internal sealed record ToolbarOverflowLayoutResult<T>(
    IReadOnlyList<T> PrimaryItems,
    IReadOnlyList<T> OverflowItems,
    bool ShowOverflowButton);
