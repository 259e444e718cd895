/*
 * Immutable caret and scroll snapshot for a reopened document, plus an optional list of collapsed
 * folding start offsets.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Editor;

/// <summary>View and cursor state restored for a reopened document.</summary>
public readonly record struct EditorViewState
{
    public EditorViewState(int CaretOffset, double ScrollX, double ScrollY)
    {
        this.CaretOffset = CaretOffset;
        this.ScrollX = ScrollX;
        this.ScrollY = ScrollY;
    }

    public int CaretOffset { get; init; }

    public double ScrollX { get; init; }

    public double ScrollY { get; init; }

    /// <summary>
    /// Defaults to an empty list when not set. Deconstruct yields only the caret and scroll values,
    /// never this list.
    /// </summary>
    public IReadOnlyList<int> CollapsedFoldingStartOffsets { get; init; } =
        [];

    public void Deconstruct(out int CaretOffset, out double ScrollX, out double ScrollY)
    {
        CaretOffset = this.CaretOffset;
        ScrollX = this.ScrollX;
        ScrollY = this.ScrollY;
    }
}
