/*
 * Builds the page layout for the current editing scenario in a fixed order:
 * EvaluateEditingArrangement prepares Measurements, derives the safe and padded rectangles, plans
 * every control's width recursively with PlanWidth, asks Measurements for heights at those widths,
 * and then positions items through PlaceGroup, PlaceItem and StackChildren, which call each other
 * down the tree of rows, columns and expanders. It chooses between a side-by-side arrangement,
 * where each group scrolls on its own, and a compact one, where both groups stack and share one
 * offset. The three scroll fields persist between evaluations and are clamped each time. The
 * finished result is cached in _lastArrangement, and ScrollEditingViewport moves the offsets
 * against that cached result.
 */
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.ViewModels;

// The editing-time arrangement of the page (where each control sits while editing), which the
// surface, the drop targeting, the palette drop check, the resize gesture and the wheel read;
// written from those callers. It measures the preview views, places each group's items and
// hands the result to the preview panel.
public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// The one offset both groups share in the compact arrangement; PlaceGroup receives it by ref,
    /// and it is clamped on every evaluation, so shorter content pulls it back.
    /// </summary>
    double _compactScroll;
    /// <summary>
    /// Used only side by side; the compact arrangement leaves these untouched, so their offsets
    /// survive a switch to compact and back and are clamped when next placed.
    /// </summary>
    double _primaryScroll;
    double _secondaryScroll;

    /// <summary>The page arranged for the editing scenario; null without a document.</summary>
    public MobileArrangementResult? EvaluateEditingArrangement()
    {
        // A preview document, when present, is arranged instead of the stored one.
        var document = _previewDocument ?? _document;
        if (document is null)
        {
            // Clearing the cache makes a later wheel call evaluate again instead of scrolling
            // against the layout of a document that is gone.
            _lastArrangement = null;
            RefreshNotices();
            return null;
        }
        var scenario = Session.EditingScenario;
        var environment = scenario.ToEnvironment();
        // The Measurements calls in this method always run in this order: Prepare,
        // PrepareNavigation, Intrinsic, Heights, then Arrange with the finished result.
        Measurements.Prepare(document, environment, scenario.IsDarkMode, EffectiveImageAssets, _page.Code);
        // The navigation chrome (a docked bar, or the header title's bar) takes its room from the top.
        environment = Measurements.PrepareNavigation(document, _project?.Metadata.MobileNavigation?.Root,
            environment, scenario.NavigationBarPlacement);
        var intrinsic = Measurements.Intrinsic();

        // These insets come from the environment that PrepareNavigation returned, so they already
        // include the navigation room.
        var insets = environment.SafeInsets;
        // Example: a 390×844 viewport with insets top 47, bottom 34 and no side insets gives a
        // safe area of (0, 47, 390, 763); Math.Max keeps the size at zero when the insets exceed
        // the viewport.
        var safe = new MobileLayoutRect(insets.Leading, insets.Top,
            Math.Max(0, environment.Viewport.Width - insets.Leading - insets.Trailing),
            Math.Max(0, environment.Viewport.Height - insets.Top - insets.Bottom));
        var spacing = document.Spacing;
        // With 16 points of padding on every side, that safe area becomes (16, 63, 358, 731).
        var padded = new MobileLayoutRect(safe.X + spacing.PaddingLeading, safe.Y + spacing.PaddingTop,
            Math.Max(0, safe.Width - spacing.PaddingLeading - spacing.PaddingTrailing),
            Math.Max(0, safe.Height - spacing.PaddingTop - spacing.PaddingBottom));
        // Keyboard rectangles are clipped to the safe area, and those lying wholly outside it are
        // dropped.
        var geometry = new MobileContentGeometry(safe, padded)
        {
            LocalKeyboard = environment.Keyboard.Occlusions
                .Select(rectangle => MobileContentGeometry.Clip(rectangle, safe))
                .Where(rectangle => !rectangle.IsEmpty)
                .ToArray(),
        };

        // Both groups side by side when the secondary has items and both minimum widths fit;
        // otherwise one column, the secondary below the primary.
        var hasSecondary = document.SecondaryControlIds.Count > 0;
        // Example: padded width 700, minimum column widths 300 and 300 and a gap of 20 need 620,
        // so the groups sit side by side.
        var sideBySide = hasSecondary && padded.Width >= document.PrimaryGroupSize.MinimumColumnWidth
            + spacing.InterGroupGap + document.SecondaryGroupSize.MinimumColumnWidth;
        // Continuing the example, the primary gets (700 − 20) / 2 = 340; the secondary takes the
        // remainder, so both widths plus the gap always add up to the padded width.
        var primaryWidth = sideBySide ? (padded.Width - spacing.InterGroupGap) / 2 : padded.Width;
        var secondaryWidth = sideBySide ? padded.Width - spacing.InterGroupGap - primaryWidth : padded.Width;

        // First pass: the width each control gets; then their heights at those widths.
        var widths = new Dictionary<Guid, double>();
        // Every width is planned before Heights is called, because heights are measured at the
        // widths in this plan.
        foreach (var id in document.PrimaryControlIds) PlanWidth(document, id, primaryWidth, intrinsic, widths);
        foreach (var id in document.SecondaryControlIds) PlanWidth(document, id, secondaryWidth, intrinsic, widths);
        var heights = Measurements.Heights(new MobileArrangementWidthPlan(widths));

        MobileArrangedGroup? primary;
        MobileArrangedGroup? secondary;
        // Stays 0 side by side, where each group reports its own maximum instead.
        double compactMaximum = 0;
        if (sideBySide)
        {
            primary = PlaceGroup(document, MobileLayoutGroupSlot.Primary, padded.X, padded.Y, primaryWidth,
                padded, intrinsic, widths, heights, ref _primaryScroll, scrollsAlone: true);
            secondary = PlaceGroup(document, MobileLayoutGroupSlot.Secondary,
                padded.X + primaryWidth + spacing.InterGroupGap, padded.Y, secondaryWidth,
                padded, intrinsic, widths, heights, ref _secondaryScroll, scrollsAlone: true);
        }
        else
        {
            // Example: primary content 900, secondary 300 and a gap of 20 give a total of 1220;
            // with a padded height of 731 the page can scroll by 489.
            var primaryHeight = GroupContentHeight(document, document.PrimaryControlIds, intrinsic, widths, heights);
            var secondaryHeight = hasSecondary
                ? GroupContentHeight(document, document.SecondaryControlIds, intrinsic, widths, heights) : 0;
            var total = primaryHeight + (hasSecondary ? spacing.InterGroupGap + secondaryHeight : 0);
            compactMaximum = Math.Max(0, total - padded.Height);
            // Clamping before placement keeps a shrunken page from being shown scrolled past its
            // end.
            _compactScroll = Math.Clamp(_compactScroll, 0, compactMaximum);
            // Both groups take the same ref offset and maximum, so they scroll as one page; the
            // secondary starts one gap below the primary's content height, before the offset is
            // subtracted.
            primary = PlaceGroup(document, MobileLayoutGroupSlot.Primary, padded.X, padded.Y, padded.Width,
                padded, intrinsic, widths, heights, ref _compactScroll, scrollsAlone: false, compactMaximum);
            secondary = hasSecondary
                ? PlaceGroup(document, MobileLayoutGroupSlot.Secondary, padded.X,
                    padded.Y + primaryHeight + spacing.InterGroupGap, padded.Width,
                    padded, intrinsic, widths, heights, ref _compactScroll, scrollsAlone: false, compactMaximum)
                : null;
        }

        // CompactActualScroll is reported as 0 side by side, although _compactScroll keeps its
        // value for later.
        var result = new MobileArrangementResult(
            sideBySide ? MobileLayoutArrangement.SideBySide : MobileLayoutArrangement.Compact,
            geometry, primary, secondary, document.Validate())
        {
            CompactMaximumScroll = compactMaximum,
            CompactActualScroll = sideBySide ? 0 : _compactScroll,
        };
        Measurements.Arrange(result);
        // ScrollEditingViewport reads this cached result; it keeps the old offsets until the next
        // evaluation.
        _lastArrangement = result;
        RefreshNotices();
        return result;
    }

    /// <summary>Scrolls a group (the whole page in the compact arrangement) by a wheel delta:
    /// a positive delta moves towards the top. The offset stays within the group's range.</summary>
    public void ScrollEditingViewport(MobileLayoutGroupSlot slot, double delta)
    {
        // The layout is evaluated here only when nothing is cached.
        var arrangement = _lastArrangement ?? EvaluateEditingArrangement();
        // Zero, NaN and infinite deltas leave the offsets as they are and raise no
        // ViewportChanged.
        if (arrangement is null || delta == 0 || !double.IsFinite(delta)) return;
        if (arrangement.Arrangement == MobileLayoutArrangement.Compact)
        {
            // In the compact arrangement the slot is ignored; for example an offset of 120 with a
            // delta of 40 becomes 80, held within zero and the page maximum.
            _compactScroll = Math.Clamp(_compactScroll - delta, 0, arrangement.CompactMaximumScroll);
        }
        else if (slot == MobileLayoutGroupSlot.Primary && arrangement.Primary is { } primary)
        {
            // Side by side, only the named group's offset moves; a secondary slot with no
            // secondary group changes nothing, yet ViewportChanged is still raised.
            _primaryScroll = Math.Clamp(_primaryScroll - delta, 0, primary.MaximumScroll);
        }
        else if (slot == MobileLayoutGroupSlot.Secondary && arrangement.Secondary is { } secondary)
        {
            _secondaryScroll = Math.Clamp(_secondaryScroll - delta, 0, secondary.MaximumScroll);
        }
        ViewportChanged?.Invoke();
    }

    // A leaf's width: a fixed or preferred width (within its limits), its content width, or all
    // of the available width; containers hand their width on to their children.
    static void PlanWidth(MobileLayoutDocument document, Guid id, double available,
        IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic, Dictionary<Guid, double> widths)
    {
        // A negative available width is treated as zero for everything below it.
        available = Math.Max(0, available);
        if (document.Rows.TryGetValue(id, out var row))
        {
            // Each child of a row is planned at one cell width, not at the row's width.
            var cellWidth = RowCellWidth(row, available);
            foreach (var child in row.ChildIds) PlanWidth(document, child, cellWidth, intrinsic, widths);
            return;
        }
        if (document.Columns.TryGetValue(id, out var column))
        {
            // A column hands its full width to every child.
            foreach (var child in column.ChildIds) PlanWidth(document, child, available, intrinsic, widths);
            return;
        }
        // Non-visual controls and unknown ids get no entry in the plan.
        if (!document.Controls.TryGetValue(id, out var control) || control.IsNonVisual) return;
        // An expander, and its children beneath it, take the whole available width.
        widths[id] = control.IsExpander ? available : LeafWidth(control, available, intrinsic);
        foreach (var child in control.ExpanderChildIds) PlanWidth(document, child, available, intrinsic, widths);
    }

    static double LeafWidth(MobileLayoutControl control, double available,
        IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic)
    {
        var sizing = control.Sizing;
        // Without an intrinsic measurement, the content width falls back to the available width,
        // so Content mode then fills it.
        var natural = intrinsic.TryGetValue(control.Id, out var measured) ? measured.PreferredWidth : available;
        var width = sizing.WidthMode switch
        {
            MobileWidthMode.Fixed or MobileWidthMode.Preferred => sizing.PreferredWidth ?? natural,
            MobileWidthMode.Content => natural,
            _ => available,
        };
        // The minimum is applied before the maximum, so the maximum wins when the two conflict;
        // example: preferred 500, limits 100 and 400, available 358 gives 400 and then 358.
        width = Math.Min(Math.Max(width, sizing.MinimumWidth), sizing.MaximumWidth);
        return Math.Min(width, available);
    }

    // A row shares its width among its cells: its column count (or its child count) per line.
    static int RowCellsPerLine(MobileLayoutRow row) =>
        Math.Max(1, row.Sizing.Columns ?? row.ChildIds.Count);

    static double RowCellWidth(MobileLayoutRow row, double available)
    {
        // Example: three cells per line, 358 available and a spacing of 8 give (358 − 16) / 3 =
        // 114; RowCellsPerLine never returns less than 1, so an empty row divides by one.
        var perLine = RowCellsPerLine(row);
        return Math.Max(0, (available - (perLine - 1) * row.Sizing.ChildSpacing) / perLine);
    }

    double GroupContentHeight(MobileLayoutDocument document, IReadOnlyList<Guid> ids,
        IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic, Dictionary<Guid, double> widths,
        IReadOnlyDictionary<Guid, MobileControlHeight> heights)
    {
        // In measure-only mode nothing is added, so this list stays empty and is discarded.
        var rows = new List<MobileMeasuredRow>();
        var y = 0d;
        var any = false;
        foreach (var id in ids)
        {
            // Items are measured at x 0 with the width from the plan, or 0 for an id without an
            // entry.
            var height = PlaceItem(document, id, null, 0, y, widths.GetValueOrDefault(id, 0), intrinsic,
                widths, heights, rows, measureOnly: true);
            // Items that take no place add neither height nor row spacing; spacing falls only
            // between placed items.
            if (height < 0) continue;
            if (any) y += document.Spacing.RowSpacing;
            y += height;
            any = true;
        }
        return y;
    }

    MobileArrangedGroup PlaceGroup(MobileLayoutDocument document, MobileLayoutGroupSlot slot, double x, double top,
        double width, MobileLayoutRect padded, IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic,
        Dictionary<Guid, double> widths, IReadOnlyDictionary<Guid, MobileControlHeight> heights,
        ref double scroll, bool scrollsAlone, double compactMaximum = 0)
    {
        var ids = document.ControlIdsForSlot(slot);
        var content = GroupContentHeight(document, ids, intrinsic, widths, heights);
        double maximum;
        MobileLayoutRect bounds;
        // Example: content of 1000 in a padded height of 731 lets this group scroll by 269.
        if (scrollsAlone)
        {
            bounds = new MobileLayoutRect(x, top, width, padded.Height);
            maximum = Math.Max(0, content - padded.Height);
            scroll = Math.Clamp(scroll, 0, maximum);
        }
        else
        {
            // In the compact arrangement the bounds cover the whole content, and the caller has
            // already clamped the shared offset.
            bounds = new MobileLayoutRect(x, top, width, content);
            maximum = compactMaximum;
        }
        var rows = new List<MobileMeasuredRow>();
        // Subtracting the offset shifts the content upwards, so rows scrolled off the top get Y
        // values above the group's top.
        var y = top - scroll;
        var any = false;
        foreach (var id in ids)
        {
            // The spacing follows the same rule as GroupContentHeight, so the measured and the
            // placed heights agree.
            var rowTop = any ? y + document.Spacing.RowSpacing : y;
            var height = PlaceItem(document, id, null, x, rowTop, width, intrinsic, widths, heights, rows, measureOnly: false);
            if (height < 0) continue;
            y = rowTop + height;
            any = true;
        }
        // What shows of each row: its part inside the group's visible area.
        var visibleArea = scrollsAlone ? bounds : padded;
        // Each row keeps its full bounds; only VisibleBounds is clipped, against the group's own
        // bounds or, in the compact arrangement, the whole padded area.
        var clipped = rows.Select(row => row with { VisibleBounds = MobileContentGeometry.Clip(row.Bounds, visibleArea) }).ToArray();
        return new MobileArrangedGroup(slot, bounds, clipped, scroll, maximum);
    }

    // Places one item (and its children) at (x, y) in the given width; returns its height, or -1
    // for an item that takes no place (a non-visual component or an unknown id).
    double PlaceItem(MobileLayoutDocument document, Guid id, Guid? parent, double x, double y, double width,
        IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic, Dictionary<Guid, double> widths,
        IReadOnlyDictionary<Guid, MobileControlHeight> heights, List<MobileMeasuredRow> rows, bool measureOnly)
    {
        // This minimum touch target is the height of an empty row or column and of a control with
        // no measured or intrinsic height.
        var minimumTarget = Session.EditingScenario.Interaction.MinimumTouchTarget;
        // A container's entry is appended before its children, so parents precede children in the
        // list; its height is filled in later by SetHeight through the saved index.
        void Add(double height, bool placeholder)
        {
            if (measureOnly) return;
            var bounds = new MobileLayoutRect(x, y, width, height);
            rows.Add(new MobileMeasuredRow(id, bounds, bounds, parent is not null, placeholder) { ParentRowId = parent });
        }

        if (document.Rows.TryGetValue(id, out var row))
        {
            var index = rows.Count;
            // A row with no children is marked as a placeholder.
            Add(0, row.ChildIds.Count == 0);
            var perLine = RowCellsPerLine(row);
            var cellWidth = RowCellWidth(row, width);
            var lineTop = y;
            var lineHeight = 0d;
            var used = 0d;
            var column = 0;
            foreach (var child in row.ChildIds)
            {
                // Example: three per line, heights 40, 60 and 50 and then 30 and 45, with line
                // spacing 10: the first line is 60 high, the second starts 70 lower, and the total
                // is 70 + 45 = 115.
                if (column == perLine)
                {
                    lineTop += lineHeight + row.Sizing.LineSpacing;
                    used = lineTop - y;
                    lineHeight = 0;
                    column = 0;
                }
                var cellX = x + column * (cellWidth + row.Sizing.ChildSpacing);
                var height = PlaceItem(document, child, id, cellX, lineTop, cellWidth, intrinsic, widths, heights,
                    rows, measureOnly);
                // A skipped child does not use up a column.
                if (height < 0) continue;
                lineHeight = Math.Max(lineHeight, height);
                column++;
            }
            // An empty row still takes the minimum touch target in height.
            var total = row.ChildIds.Count == 0 ? minimumTarget : used + lineHeight;
            SetHeight(rows, index, total, measureOnly);
            return total;
        }
        if (document.Columns.TryGetValue(id, out var columnContainer))
        {
            var index = rows.Count;
            Add(0, columnContainer.ChildIds.Count == 0);
            var total = StackChildren(document, columnContainer.ChildIds, id, x, y, width, columnContainer.Sizing.Spacing,
                intrinsic, widths, heights, rows, measureOnly);
            if (columnContainer.ChildIds.Count == 0) total = minimumTarget;
            SetHeight(rows, index, total, measureOnly);
            return total;
        }
        if (!document.Controls.TryGetValue(id, out var control) || control.IsNonVisual) return -1;
        // A control missing from the width plan takes the width it is given.
        var controlWidth = widths.GetValueOrDefault(id, width);
        // Heights come from the measured heights first, then the intrinsic sizes, then the minimum
        // touch target.
        var own = heights.TryGetValue(id, out var measured) ? measured.Height
            : intrinsic.TryGetValue(id, out var natural) ? natural.Height : minimumTarget;
        if (!control.IsExpander)
        {
            // A narrower control sits by its horizontal alignment in the space it is given.
            var offset = control.Sizing.HorizontalAlignment switch
            {
                MobileHorizontalAlignment.Center => (width - controlWidth) / 2,
                MobileHorizontalAlignment.End => width - controlWidth,
                _ => 0,
            };
            if (!measureOnly)
            {
                // Math.Max keeps a control that is wider than its space at the start edge instead
                // of moving it left.
                var bounds = new MobileLayoutRect(x + Math.Max(0, offset), y, controlWidth, own);
                rows.Add(new MobileMeasuredRow(id, bounds, bounds, parent is not null, false) { ParentRowId = parent });
            }
            return own;
        }
        // An expander: its header, then its children below it.
        var expanderIndex = rows.Count;
        Add(0, false);
        // The gap below the header is added only when the expander has children.
        var childrenTop = y + own + (control.ExpanderChildIds.Count > 0 ? control.ExpanderSizing.ChildSpacing : 0);
        var childrenHeight = StackChildren(document, control.ExpanderChildIds, id, x, childrenTop, width,
            control.ExpanderSizing.ChildSpacing, intrinsic, widths, heights, rows, measureOnly);
        // An expander's height is its header, the gap and its stacked children.
        var expanderHeight = childrenTop - y + childrenHeight;
        SetHeight(rows, expanderIndex, expanderHeight, measureOnly);
        return expanderHeight;
    }

    double StackChildren(MobileLayoutDocument document, IReadOnlyList<Guid> children, Guid parent, double x, double y,
        double width, double gap, IReadOnlyDictionary<Guid, MobileControlIntrinsic> intrinsic,
        Dictionary<Guid, double> widths, IReadOnlyDictionary<Guid, MobileControlHeight> heights,
        List<MobileMeasuredRow> rows, bool measureOnly)
    {
        var top = y;
        var any = false;
        foreach (var child in children)
        {
            var childTop = any ? top + gap : top;
            var height = PlaceItem(document, child, parent, x, childTop, width, intrinsic, widths, heights, rows, measureOnly);
            if (height < 0) continue;
            top = childTop + height;
            any = true;
        }
        // The gap falls only between children that take a place, so skipped ones leave no extra
        // space.
        return top - y;
    }

    static void SetHeight(List<MobileMeasuredRow> rows, int index, double height, bool measureOnly)
    {
        // In measure-only mode Add appends nothing, so there is no entry to update.
        if (measureOnly || index >= rows.Count) return;
        var row = rows[index];
        var bounds = row.Bounds with { Height = height };
        // VisibleBounds is reset to the full bounds here; PlaceGroup clips it afterwards.
        rows[index] = row with { Bounds = bounds, VisibleBounds = bounds };
    }
}
