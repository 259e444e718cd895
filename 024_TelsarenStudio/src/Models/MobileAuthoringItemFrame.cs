
/*
 * Computes editor frames for the controls in one group slot of a mobile layout. Measured top-level
 * rows from an arrangement are indexed by control id. The document's own control order for the
 * slot is then walked: measured items take their visible bounds, and document rows with no
 * measurement get fixed-height placeholder frames. Each placeholder is stacked below the last
 * visible bottom and clipped to the padded content area.
 */
namespace Telsaren.Studio.Models;

/// <summary>Decoupled editor item geometry.</summary>
public sealed record MobileAuthoringItemFrame(
    Guid Id,
    MobileLayoutRect Frame,
    bool IsRowContainer,
    bool IsPlaceholder);

/// <summary>Pure row membership and frame calculations for the mobile form authoring editor.</summary>
public static class MobileRowAuthoring
{
    /// <summary>The editor drop target height for an empty row; export still omits the row.</summary>
    public const double EmptyRowPlaceholderHeight = 44d;

    public static IReadOnlyList<MobileAuthoringItemFrame> GroupItemFrames(
        MobileLayoutDocument document,
        MobileArrangementResult arrangement,
        MobileLayoutGroupSlot slot)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(arrangement);

        // When the chosen group is null, no rows are indexed, so every document row in the slot
        // becomes a placeholder starting at the padded top.
        var group = slot == MobileLayoutGroupSlot.Primary ? arrangement.Primary : arrangement.Secondary;
        var width = arrangement.Geometry.Padded;
        var rowsById = new Dictionary<Guid, MobileMeasuredRow>();
        if (group is not null)
        {
            foreach (var row in group.Rows)
            {
                // Row cells are left out, so only top-level entries can be matched by id; a later
                // entry with the same ControlId replaces an earlier one.
                if (!row.IsRowCell)
                {
                    rowsById[row.ControlId] = row;
                }
            }
        }

        // Inline/table groups expose their own scrollable, origin-relative geometry. Other exports
        // stay pinned below the runtime top toolbar rather than scrolling with field content.
        var top = group is null || arrangement.Arrangement == MobileLayoutArrangement.Form
            ? width.Y
            : group.Bounds.Y - group.ActualScroll;
        var frames = new List<MobileAuthoringItemFrame>();
        double? previousBottom = null;
        foreach (var id in document.ControlIdsForSlot(slot))
        {
            if (rowsById.TryGetValue(id, out var row))
            {
                var visible = row.VisibleBounds;
                // An empty visible rect still yields a frame but does not move previousBottom, so
                // the next placeholder stacks under the last visible item.
                if (!visible.IsEmpty)
                {
                    previousBottom = visible.Bottom;
                }
                frames.Add(new MobileAuthoringItemFrame(
                    id,
                    visible,
                    document.Rows.ContainsKey(id),
                    row.IsPlaceholderRow));
                continue;
            }

            // Unmeasured ids that are not document rows get no frame at all.
            if (!document.Rows.ContainsKey(id))
            {
                continue;
            }

            // The first placeholder sits at top; after a row ending at 120 with RowSpacing 8, the
            // next starts at 128.
            var y = (previousBottom ?? top) + (previousBottom is null ? 0 : document.Spacing.RowSpacing);
            var bounds = group is null
                ? MobileContentGeometry.Clip(
                    new MobileLayoutRect(width.X, y, width.Width, EmptyRowPlaceholderHeight),
                    width)
                : MobileContentGeometry.Clip(
                    new MobileLayoutRect(
                        group.Bounds.X,
                        y,
                        group.Bounds.Width,
                        EmptyRowPlaceholderHeight),
                    width);
            // A placeholder clipped away entirely is dropped and leaves previousBottom unchanged.
            if (!bounds.IsEmpty)
            {
                frames.Add(new MobileAuthoringItemFrame(id, bounds, IsRowContainer: true, IsPlaceholder: true));
                previousBottom = bounds.Bottom;
            }
        }

        return frames;
    }
}
