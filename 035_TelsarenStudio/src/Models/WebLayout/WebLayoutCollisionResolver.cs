using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Resolves overlapping control slots into a predictable next available row.</summary>
public static class WebLayoutCollisionResolver
{
    /// <summary>True when two same-breakpoint rectangles occupy any common grid cell.</summary>
    public static bool Overlaps(
        WebControlPlacement first,
        WebControlPlacement second)
    {
        // Placements from different breakpoints live on different grids and never collide.
        if (first.Breakpoint != second.Breakpoint)
        {
            return false;
        }

        // Independent row endpoints let a 3x3 control coexist conceptually with neighbouring
        // 1x1 controls while still preventing every rectangle that shares a cell.
        long firstRowEnd = (long)first.Row + first.RowSpan;
        // Row ends are widened to long because Row and RowSpan are unbounded ints that can
        // overflow when added.
        long secondRowEnd = (long)second.Row + second.RowSpan;
        var firstColumnEnd = first.Column + first.ColumnSpan;
        var secondColumnEnd = second.Column + second.ColumnSpan;

        // Half-open intervals: a control ending at row 3 and another starting at row 3 share no
        // cell.
        return first.Row < secondRowEnd && second.Row < firstRowEnd &&
            first.Column < secondColumnEnd && second.Column < firstColumnEnd;
    }

    /// <summary>
    /// Normalizes overlapping slots in a complete surface tree. Each region scans its own control
    /// collection upward; companion spans never borrow rows from another region.
    /// </summary>
    public static bool NormalizeOverlaps(WebPageLayoutDocument document)
    {
        var changed = false;
        foreach (var surface in document.SurfacesPreOrder())
        {
            // Every surface is visited even after one changes, so the result reports whether any
            // surface changed.
            changed |= NormalizeSurface(
                surface.Controls,
                surface.Owner,
                document.AuthoredBreakpoints);
        }

        return changed;
    }

    /// <summary>
    /// Normalizes one surface; embedded-control capacity depends on the embedding control.
    /// </summary>
    public static bool NormalizeSurface(
        IReadOnlyList<WebControlModel> controls,
        WebControlModel? owner = null,
        IReadOnlyList<WebBreakpoint>? breakpoints = null)
    {
        var changed = false;
        foreach (var currentBreakpoint in breakpoints ?? WebBreakpointInfo.All)
        {
            // Top-level surfaces have no owner and stay vertically unbounded; embedded surfaces
            // get their row capacity from the owner's type and its row span at this breakpoint.
            int? capacity = owner is null
                ? null
                : WebSlotGeometry.RowCapacity(owner.Type, owner.GetPlacement(currentBreakpoint).RowSpan);
            var fixedPlacements = new List<WebControlPlacement>();
            // Locked controls are placed first so they keep their slots and unlocked controls move
            // around them; the sort is stable, so ties keep list order.
            foreach (var control in controls.OrderByDescending(control => control.IsLocked))
            {
                var original = control.GetPlacement(currentBreakpoint);
                var resolved = original;
                if (capacity.HasValue)
                {
                    // Capacity is applied before the overlap test, so a placement outside its
                    // slice is pulled in even when nothing overlaps it.
                    resolved = ClampToRowCapacity(resolved, capacity.Value);
                }
                if (OverlapsAny(resolved, fixedPlacements))
                {
                    resolved = MoveToNextFreeRow(resolved, fixedPlacements, capacity);
                }

                // Only a real change is written back, which keeps the return value accurate for
                // callers that mark the document dirty.
                if (resolved != original)
                {
                    control.SetPlacement(resolved);
                    changed = true;
                }

                // Unchanged placements are reserved too, so later controls in list order yield to
                // earlier ones.
                fixedPlacements.Add(resolved);
            }
        }

        return changed;
    }

    /// <summary>True when the candidate rectangle overlaps any fixed rectangle.</summary>
    public static bool OverlapsAny(
        WebControlPlacement placement,
        IEnumerable<WebControlPlacement> fixedPlacements)
    {
        return fixedPlacements.Any(fixedPlacement => Overlaps(placement, fixedPlacement));
    }

    /// <summary>Reduces a span so the corresponding rectangle remains inside the grid.</summary>
    public static WebControlPlacement ClampSpanToGrid(WebControlPlacement placement, int columnCount)
    {
        var span = Math.Clamp(placement.ColumnSpan, 1, columnCount);
        // Column is floored at zero here, so a negative column leaves the span measured from the
        // grid's left edge.
        span = Math.Min(span, columnCount - Math.Max(0, placement.Column));
        span = Math.Max(1, span);
        return placement with { ColumnSpan = span };
    }

    /// <summary>
    /// Clamps both a row position and its vertical span to a bounded strip or embedded slice.
    /// The vertical span never changes the column or the column span.
    /// </summary>
    public static WebControlPlacement ClampToRowCapacity(
        WebControlPlacement placement,
        int rowCapacity)
    {
        // Span is clamped before row so the row range rowCapacity - span is never negative; a span
        // of 3 in a capacity of 4 allows rows 0 to 1.
        var span = Math.Clamp(placement.RowSpan, 1, rowCapacity);
        return placement with
        {
            Row = Math.Clamp(placement.Row, 0, rowCapacity - span),
            RowSpan = span
        };
    }

    /// <summary>
    /// Resolves a requested batch in list order, preserving any reservations made by earlier
    /// members of the same add or paste operation.
    /// </summary>
    public static IReadOnlyList<WebControlPlacement> ResolveBatchPlacements(
        IReadOnlyList<WebControlPlacement> requestedInOrder,
        IEnumerable<WebControlPlacement> fixedPlacements,
        int? rowCapacity = null)
    {
        var resolved = new List<WebControlPlacement>(requestedInOrder.Count);
        foreach (var requested in requestedInOrder)
        {
            // Earlier resolved members join the fixed set, so two pasted controls asking for the
            // same cell end up on different rows.
            resolved.Add(MoveToNextFreeRow(
                requested,
                fixedPlacements.Concat(resolved),
                rowCapacity));
        }

        return resolved;
    }

    /// <summary>
    /// Moves a rectangle to the requested column on the first available same-breakpoint row.
    /// An unbounded surface scans downward until a free row; a bounded slice wraps through its allotted rows.
    /// </summary>
    public static WebControlPlacement MoveToNextFreeRow(
        WebControlPlacement requested,
        IEnumerable<WebControlPlacement> fixedPlacements,
        int? rowCapacity = null)
    {
        var comparable = fixedPlacements
            .Where(fixedPlacement => fixedPlacement.Breakpoint == requested.Breakpoint)
            .ToList();
        // In a bounded slice the request is clamped first, so the scan starts from a row that
        // fits.
        var candidate = rowCapacity is { } capacity
            ? ClampToRowCapacity(requested, capacity)
            : requested;

        if (rowCapacity is { } boundedCapacity)
        {
            var maximumRow = boundedCapacity - candidate.RowSpan;
            // First pass scans from the requested row down to the last row that still fits the
            // span.
            for (var row = candidate.Row; row <= maximumRow; row++)
            {
                var moved = candidate with { Row = row };
                if (!OverlapsAny(moved, comparable))
                {
                    return moved;
                }
            }

            // Second pass wraps to the top of the slice and stops before the starting row already
            // tried.
            for (var row = 0; row < candidate.Row; row++)
            {
                var moved = candidate with { Row = row };
                if (!OverlapsAny(moved, comparable))
                {
                    return moved;
                }
            }

            // When every row overlaps, the clamped candidate is returned even though it still
            // collides.
            return candidate;
        }

        // nextRow is at or below the bottom edge of the lowest fixed rectangle, and a row there
        // overlaps nothing, which bounds the loop.
        var nextRow = comparable.Count == 0
            ? requested.Row
            : Math.Max(
                requested.Row,
                comparable.Max(fixedPlacement => fixedPlacement.Row + fixedPlacement.RowSpan));

        while (OverlapsAny(candidate, comparable) && candidate.Row <= nextRow)
        {
            candidate = candidate with { Row = candidate.Row + 1 };
        }

        return candidate;
    }
}
