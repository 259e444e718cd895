/*
 * Inspector setters that apply one property edit to a designer control and, when the stored value
 * actually changes, record a pair of closures through _subscribedVm.PushPropertyUndoAction. The
 * first closure writes the old value back and the second writes the new one. ControlSetters works
 * on the single object held in c, and SelectionSetters works on every entry of its controls list.
 * Numeric setters coerce their input first, by truncating to int, flooring at zero or clamping to
 * an index range, then compare the coerced value with the old one, so an edit that coerces to the
 * current value records nothing. When _subscribedVm is null the value is still written but no undo
 * entry exists. The small helper classes carry captured state such as panel counts, option lists
 * and per-child indexes for panel selection and panel-count undo and redo.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    private sealed partial class ControlSetters
    {
        /// <summary>
        /// Negative radii are stored as 0. An undo entry is recorded only when the stored value
        /// moved by more than 0.01, so going from 4.0 to 4.005 is written but not recorded as its
        /// own undo step.
        /// </summary>
        internal void SetShapeCornerRadius(double v)
        {
            var old = c.ShapeCornerRadius;
            var coerced = Math.Max(0, v);
            c.ShapeCornerRadius = coerced;
            if (Math.Abs(old - coerced) > .01)
            {
                // The closures capture old and coerced rather than v, so undo and redo replay
                // exactly what was stored.
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShapeCornerRadius = old, () => c.ShapeCornerRadius = coerced);
            }
        }

        internal void SetSpinnerActive(bool v)
        {
            var old = c.SpinnerActive;
            c.SpinnerActive = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SpinnerActive = old, () => c.SpinnerActive = v);
            }
        }

        /// <summary>
        /// Truncates the input to a non-negative int and keeps FrozenColumnCount no larger than
        /// ColumnCount. Both values go into one undo entry so they always move together.
        /// </summary>
        internal void SetDataGridColumnCount(double v)
        {
            var old = c.ColumnCount;
            var oldFrozen = c.FrozenColumnCount;
            var count = Math.Max(0, (int)v);
            c.ColumnCount = count;
            // For example, with ColumnCount 6, FrozenColumnCount 4 and input 2.7, count becomes 2
            // and the frozen count is lowered to 2.
            if (c.FrozenColumnCount > count)
            {
                c.FrozenColumnCount = count;
            }

            var nextFrozen = c.FrozenColumnCount;
            // The entry fires when either count changed. Undoing the example restores 6 and 4
            // together and rebuilds the inspector, because the frozen-count editor's range depends
            // on ColumnCount.
            if (old != count || oldFrozen != nextFrozen)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        c.ColumnCount = old;
                        c.FrozenColumnCount = oldFrozen;
                        catalogue._view.RebuildInspector();
                    },
                    () =>
                    {
                        c.ColumnCount = count;
                        c.FrozenColumnCount = nextFrozen;
                        catalogue._view.RebuildInspector();
                    });
            }

            if (old != count || oldFrozen != nextFrozen)
            {
                // Frozen-column clamp may change alongside ColumnCount; rebuild the inspector.
                catalogue._view.RebuildInspector();
            }
        }

        /// <summary>
        /// The upper bound is wrapped in Math.Max because Math.Clamp throws when max is below min,
        /// which a negative ColumnCount would cause. With ColumnCount 5, input 8 stores 5 and input
        /// -2 stores 0. Unlike the column-count setter, this one does not rebuild the inspector.
        /// </summary>
        internal void SetFrozenColumnCount(int v)
        {
            var old = c.FrozenColumnCount;
            var clamped = Math.Clamp(v, 0, Math.Max(0, c.ColumnCount));
            c.FrozenColumnCount = clamped;
            if (old != clamped)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.FrozenColumnCount = old, () => c.FrozenColumnCount = clamped);
            }
        }

        /// <summary>
        /// Stored verbatim with no parsing. String == compares contents, so retyping the same text
        /// records no undo entry.
        /// </summary>
        internal void SetColumnWidths(string v)
        {
            var old = c.ColumnWidths;
            c.ColumnWidths = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ColumnWidths = old, () => c.ColumnWidths = v);
            }
        }

        /// <summary>
        /// The (int) cast truncates toward zero, so 24.9 stores 24 and -0.5 becomes 0. The change
        /// test compares ints, so fractional edits within the same integer record nothing.
        /// </summary>
        internal void SetDataGridRowHeight(double v)
        {
            var old = c.RowHeight;
            var value = Math.Max(0, (int)v);
            c.RowHeight = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.RowHeight = old, () => c.RowHeight = value);
            }
        }

        /// <summary>
        /// Same coercion as row height: truncate to int, floor at 0, record only on an integer
        /// change.
        /// </summary>
        internal void SetHeaderHeight(double v)
        {
            var old = c.HeaderHeight;
            var value = Math.Max(0, (int)v);
            c.HeaderHeight = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HeaderHeight = old, () => c.HeaderHeight = value);
            }
        }

        internal void SetHasHeaders(bool v)
        {
            var old = c.HasHeaders;
            c.HasHeaders = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasHeaders = old, () => c.HasHeaders = v);
            }
        }

        internal void SetGridLinesVisible(bool v)
        {
            var old = c.GridLinesVisible;
            c.GridLinesVisible = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.GridLinesVisible = old, () => c.GridLinesVisible = v);
            }
        }

        /// <summary>
        /// Writes HasHorizontalScrollbar, the same property that SetTableViewHorizontalScrollbar
        /// writes, with identical logic.
        /// </summary>
        internal void SetDataGridHorizontalScrollbar(bool v)
        {
            var old = c.HasHorizontalScrollbar;
            c.HasHorizontalScrollbar = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasHorizontalScrollbar = old, () => c.HasHorizontalScrollbar = v);
            }
        }

        /// <summary>
        /// Writes HasVerticalScrollbar, the same property that SetTableViewVerticalScrollbar
        /// writes.
        /// </summary>
        internal void SetDataGridVerticalScrollbar(bool v)
        {
            var old = c.HasVerticalScrollbar;
            c.HasVerticalScrollbar = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasVerticalScrollbar = old, () => c.HasVerticalScrollbar = v);
            }
        }

        internal void SetDataGridHideUnneededScrollbars(bool v)
        {
            var old = c.HideUnneededScrollbars;
            c.HideUnneededScrollbars = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HideUnneededScrollbars = old, () => c.HideUnneededScrollbars = v);
            }
        }

        /// <summary>
        /// Stored as given with no check against a set of allowed modes. SetTableViewSelectionMode
        /// and SetSegmentedSelectionMode write the same SelectionMode property.
        /// </summary>
        internal void SetDataGridSelectionMode(string v)
        {
            var old = c.SelectionMode;
            c.SelectionMode = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectionMode = old, () => c.SelectionMode = v);
            }
        }

        internal void SetPreserveSelectionOnEmptyClick(bool v)
        {
            var old = c.PreserveSelectionOnEmptyClick;
            c.PreserveSelectionOnEmptyClick = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.PreserveSelectionOnEmptyClick = old, () => c.PreserveSelectionOnEmptyClick = v);
            }
        }

        internal void SetColumnSortable(bool v)
        {
            var old = c.ColumnSortable;
            c.ColumnSortable = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ColumnSortable = old, () => c.ColumnSortable = v);
            }
        }

        internal void SetColumnSortCycleToNone(bool v)
        {
            var old = c.ColumnSortCycleToNone;
            c.ColumnSortCycleToNone = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ColumnSortCycleToNone = old, () => c.ColumnSortCycleToNone = v);
            }
        }

        internal void SetAllowColumnReorder(bool v)
        {
            var old = c.AllowColumnReorder;
            c.AllowColumnReorder = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowColumnReorder = old, () => c.AllowColumnReorder = v);
            }
        }

        internal void SetAllowColumnResize(bool v)
        {
            var old = c.AllowColumnResize;
            c.AllowColumnResize = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowColumnResize = old, () => c.AllowColumnResize = v);
            }
        }

        internal void SetHoverHighlight(bool v)
        {
            var old = c.HoverHighlight;
            c.HoverHighlight = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HoverHighlight = old, () => c.HoverHighlight = v);
            }
        }

        internal void SetHighlightCurrentCell(bool v)
        {
            var old = c.HighlightCurrentCell;
            c.HighlightCurrentCell = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HighlightCurrentCell = old, () => c.HighlightCurrentCell = v);
            }
        }

        internal void SetDataGridAllowDragReorder(bool v)
        {
            var old = c.AllowDragReorder;
            c.AllowDragReorder = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowDragReorder = old, () => c.AllowDragReorder = v);
            }
        }

        /// <summary>
        /// Negative widths are stored as 0, and a change of 0.01 or less is written without an undo
        /// entry.
        /// </summary>
        internal void SetContentWidth(double v)
        {
            var old = c.ContentWidth;
            var vv = Math.Max(0, v);
            c.ContentWidth = vv;
            if (Math.Abs(old - vv) > .01)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ContentWidth = old, () => c.ContentWidth = vv);
            }
        }

        /// <summary>
        /// Same floor and 0.01 tolerance as SetContentWidth, applied to ContentHeight.
        /// </summary>
        internal void SetContentHeight(double v)
        {
            var old = c.ContentHeight;
            var vv = Math.Max(0, v);
            c.ContentHeight = vv;
            if (Math.Abs(old - vv) > .01)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ContentHeight = old, () => c.ContentHeight = vv);
            }
        }

        /// <summary>
        /// Identical in effect to SetDataGridHorizontalScrollbar, since both write
        /// HasHorizontalScrollbar.
        /// </summary>
        internal void SetTableViewHorizontalScrollbar(bool v)
        {
            var old = c.HasHorizontalScrollbar;
            c.HasHorizontalScrollbar = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasHorizontalScrollbar = old, () => c.HasHorizontalScrollbar = v);
            }
        }

        internal void SetTableViewVerticalScrollbar(bool v)
        {
            var old = c.HasVerticalScrollbar;
            c.HasVerticalScrollbar = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasVerticalScrollbar = old, () => c.HasVerticalScrollbar = v);
            }
        }

        internal void SetTableViewHideUnneededScrollbars(bool v)
        {
            var old = c.HideUnneededScrollbars;
            c.HideUnneededScrollbars = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HideUnneededScrollbars = old, () => c.HideUnneededScrollbars = v);
            }
        }

        /// <summary>
        /// Shares RowHeight and its truncate-and-floor rule with SetDataGridRowHeight and
        /// SetSegmentHeight.
        /// </summary>
        internal void SetTableViewRowHeight(double v)
        {
            var old = c.RowHeight;
            var value = Math.Max(0, (int)v);
            c.RowHeight = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.RowHeight = old, () => c.RowHeight = value);
            }
        }

        internal void SetTableViewSelectionMode(string v)
        {
            var old = c.SelectionMode;
            c.SelectionMode = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectionMode = old, () => c.SelectionMode = v);
            }
        }

        internal void SetTableViewAllowDragReorder(bool v)
        {
            var old = c.AllowDragReorder;
            c.AllowDragReorder = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowDragReorder = old, () => c.AllowDragReorder = v);
            }
        }

        /// <summary>
        /// Clamps the requested index to the rows described by InitialRows, with -1 allowed to mean
        /// no row.
        /// </summary>
        internal void SetSelectedRowIndex(double v)
        {
            // Rows are counted by splitting on '\n', so "a\nb\nc" gives 3, and a trailing newline
            // adds one more, empty, row. A null or empty string counts as 0.
            var rowCount = string.IsNullOrEmpty(c.InitialRows) ? 0 : c.InitialRows.Split('\n').Length;
            // With 3 rows, input 7 stores 2 and -5 stores -1. With 0 rows every input stores -1,
            // so the range is never empty and Clamp cannot throw.
            var clamped = rowCount > 0 ? Math.Clamp((int)v, -1, rowCount - 1) : -1;
            var old = c.SelectedRowIndex;
            c.SelectedRowIndex = clamped;
            if (old != clamped)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectedRowIndex = old, () => c.SelectedRowIndex = clamped);
            }
        }

        /// <summary>
        /// Widens the int index to double for numeric editors.
        /// </summary>
        internal double GetSelectedRowIndex()
        {
            return c.SelectedRowIndex;
        }

        internal void SetSegmentedSelectionMode(string value)
        {
            var old = c.SelectionMode;
            c.SelectionMode = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectionMode = old, () => c.SelectionMode = value);
            }
        }

        internal void SetAllowEmptySelection(bool value)
        {
            var old = c.AllowEmptySelection;
            c.AllowEmptySelection = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowEmptySelection = old, () => c.AllowEmptySelection = value);
            }
        }

        internal void SetEqualSegmentWidths(bool value)
        {
            var old = c.EqualSegmentWidths;
            c.EqualSegmentWidths = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.EqualSegmentWidths = old, () => c.EqualSegmentWidths = value);
            }
        }

        /// <summary>
        /// Segment height is kept in RowHeight, the same property the grid and table row-height
        /// setters write.
        /// </summary>
        internal void SetSegmentHeight(double v)
        {
            var old = c.RowHeight;
            var value = Math.Max(0, (int)v);
            c.RowHeight = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.RowHeight = old, () => c.RowHeight = value);
            }
        }

        /// <summary>
        /// Segment spacing is kept in RowSpacing, truncated to int and floored at 0.
        /// </summary>
        internal void SetSegmentSpacing(double v)
        {
            var old = c.RowSpacing;
            var value = Math.Max(0, (int)v);
            c.RowSpacing = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.RowSpacing = old, () => c.RowSpacing = value);
            }
        }

        internal void SetOrientation(string v)
        {
            var old = c.Orientation;
            c.Orientation = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Orientation = old, () => c.Orientation = v);
            }
        }

        /// <summary>
        /// Same row counting and clamping as SetSelectedRowIndex, so both entry points store
        /// identical results for the same input.
        /// </summary>
        internal void SetSelectedRowIndexNumber(double v)
        {
            var rowCount = string.IsNullOrEmpty(c.InitialRows) ? 0 : c.InitialRows.Split('\n').Length;
            var clamped = rowCount > 0 ? Math.Clamp((int)v, -1, rowCount - 1) : -1;
            var old = c.SelectedRowIndex;
            c.SelectedRowIndex = clamped;
            if (old != clamped)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectedRowIndex = old, () => c.SelectedRowIndex = clamped);
            }
        }

        /// <summary>
        /// Reads the same SelectedRowIndex as GetSelectedRowIndex.
        /// </summary>
        internal double GetSelectedRowIndexNumber()
        {
            return c.SelectedRowIndex;
        }

        /// <summary>
        /// Wraps c in a one-element collection expression so the view model's multi-control reset
        /// path handles a single control.
        /// </summary>
        internal void ResetTypography()
        {
            catalogue._subscribedVm?.ResetDesignerTypography([c]);
        }

        /// <summary>
        /// Typography edits are handed to ChangeDesignerTypography with the property name, a
        /// getter, a setter and the new value, so undo recording for these happens in the view
        /// model rather than here.
        /// </summary>
        internal void SetFontSize(double v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography([c], "FontSize", x => x.FontSize, (x, value) => x.FontSize = value, v);
        }

        internal void SetFontName(string v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography([c], "FontName", x => x.FontName, (x, value) => x.FontName = value, v);
        }

        internal void SetBold(bool v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography([c], "Bold", x => x.Bold, (x, value) => x.Bold = value, v);
        }

        internal void SetItalic(bool v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography([c], "Italic", x => x.Italic, (x, value) => x.Italic = value, v);
        }

        /// <summary>
        /// Underline does not use ChangeDesignerTypography like the four setters above. It is
        /// written directly and gets its own undo pair.
        /// </summary>
        internal void SetUnderline(bool v)
        {
            var old = c.Underline;
            c.Underline = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Underline = old, () => c.Underline = v);
            }
        }

        /// <summary>
        /// Stored with no range clamp. The change test is exact double equality, so even tiny
        /// differences record an undo entry.
        /// </summary>
        internal void SetOpacity(double v)
        {
            var old = c.Opacity;
            c.Opacity = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Opacity = old, () => c.Opacity = v);
            }
        }

        internal void SetToolTip(string v)
        {
            var old = c.ToolTip;
            c.ToolTip = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ToolTip = old, () => c.ToolTip = v);
            }
        }

        /// <summary>
        /// Normalises the cursor name through DesignerControlViewModel before storing it.
        /// </summary>
        internal void SetMouseCursor(string v)
        {
            var old = c.MouseCursor;
            var next = DesignerControlViewModel.NormaliseMouseCursor(v);
            c.MouseCursor = next;
            // The normalised value is compared, so an input that normalises to the current cursor
            // records nothing.
            if (old != next)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.MouseCursor = old, () => c.MouseCursor = next);
            }
        }

        internal void SetEnabled(bool v)
        {
            var old = c.Enabled;
            c.Enabled = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Enabled = old, () => c.Enabled = v);
            }
        }

        internal void SetVisible(bool v)
        {
            var old = c.Visible;
            c.Visible = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Visible = old, () => c.Visible = v);
            }
        }
    }

    /// <summary>
    /// Holds the panel count and setters scope that SelectPanel needs to clamp and record a
    /// panel-index change.
    /// </summary>
    private sealed class ActivePanelSelection
    {
        /// <summary>
        /// Must be at least 1 before SelectPanel runs, because Math.Clamp throws when panelCount -
        /// 1 is below 0.
        /// </summary>
        public int panelCount;

        public ControlSetters scope;

        internal void SelectPanel(int v)
        {
            // For example, with panelCount 3, input 5 selects 2 and input -1 selects 0.
            var clamped = Math.Clamp(v, 0, panelCount - 1);
            var old = scope.c.SelectedPanelIndex;
            scope.c.SelectedPanelIndex = clamped;
            if (old != clamped)
            {
                scope.catalogue._subscribedVm?.PushPropertyUndoAction(() => scope.c.SelectedPanelIndex = old, () => scope.c.SelectedPanelIndex = clamped);
            }
        }
    }

    /// <summary>
    /// Captured state for undoing a panel-count change. The redo object also reads newCount and
    /// scope from here.
    /// </summary>
    private sealed class PanelCountUndo
    {
        public int oldCount;

        public int oldSelected;

        /// <summary>
        /// Maps each affected child to the ParentTabIndex it had before the count changed.
        /// </summary>
        public Dictionary<DesignerControlViewModel, int> childOldIndexes;

        public int newCount;

        public ControlSetters scope;

        /// <summary>
        /// Restores count, selection and child indexes, then rebuilds the inspector so editors that
        /// depend on the panel count match the restored state.
        /// </summary>
        internal void Undo()
        {
            scope.c.InitialPanelCount = oldCount;
            scope.c.SelectedPanelIndex = oldSelected;
            foreach (var (child, oldIndex) in childOldIndexes)
            {
                child.ParentTabIndex = oldIndex;
            }

            scope.catalogue._view.RebuildInspector();
        }
    }

    /// <summary>
    /// Holds the post-change selection and child indexes. Count and scope come from the linked undo
    /// object, so undo must be filled in before Redo runs.
    /// </summary>
    private sealed class PanelCountRedo
    {
        public int redoSelected;

        public Dictionary<DesignerControlViewModel, int> childRedoIndexes;

        /// <summary>
        /// Shared reference used for newCount and scope, which keeps undo and redo pointing at the
        /// same control.
        /// </summary>
        public PanelCountUndo undo;

        /// <summary>
        /// Mirrors Undo in the same order: count, then selection, then children, then an inspector
        /// rebuild.
        /// </summary>
        internal void Redo()
        {
            undo.scope.c.InitialPanelCount = undo.newCount;
            undo.scope.c.SelectedPanelIndex = redoSelected;
            foreach (var (child, newIndex) in childRedoIndexes)
            {
                child.ParentTabIndex = newIndex;
            }

            undo.scope.catalogue._view.RebuildInspector();
        }
    }

    /// <summary>
    /// Maps a chosen panel label to its position in panelOptions and moves the control to that
    /// panel.
    /// </summary>
    private sealed class ParentPanelSelection
    {
        public string[] panelOptions;

        public ControlSetters scope;

        internal void MoveToPanel(string v)
        {
            var newIndex = Array.IndexOf(panelOptions, v);
            // An unknown label gives -1 from Array.IndexOf and is ignored, as is choosing the
            // current panel. Neither records an undo entry. No inspector rebuild happens here.
            if (newIndex >= 0 && newIndex != scope.c.ParentTabIndex)
            {
                var old = scope.c.ParentTabIndex;
                scope.c.ParentTabIndex = newIndex;
                scope.catalogue._subscribedVm?.PushPropertyUndoAction(
                    () => scope.c.ParentTabIndex = old,
                    () => scope.c.ParentTabIndex = newIndex);
            }
        }
    }

    private sealed partial class SelectionSetters
    {
        /// <summary>
        /// The owning catalogue, which supplies _subscribedVm for undo and _view for view-level
        /// operations.
        /// </summary>
        public DesktopInspectorCatalogue catalogue;

        /// <summary>
        /// Every setter in this class applies to all of these controls at once.
        /// </summary>
        public IReadOnlyList<DesignerControlViewModel> controls;

        /// <summary>
        /// Passes the current view model, which may be null, along to ResolveBase.
        /// </summary>
        internal string ResolveBaseFor(DesignerControlViewModel c)
        {
            return DesktopInspectorCatalogue.ResolveBase(c, catalogue._subscribedVm);
        }

        /// <summary>
        /// Hands the whole selection to the view, which performs the change and its undo itself.
        /// </summary>
        internal void SetPdfZoom(double v)
        {
            catalogue._view.SetPdfZoomWithUndo(controls, v);
        }

        /// <summary>
        /// Turns the stored asset path into whatever label the view's image picker shows for it.
        /// </summary>
        internal string GetBackdropAssetSelection(DesignerControlViewModel c)
        {
            return catalogue._view.GetImageAssetSelection(c.BackdropImageAsset);
        }

        /// <summary>
        /// The picker label "(None)" clears the asset to an empty string. Any other value is
        /// normalised before being written to every control.
        /// </summary>
        internal void SetBackdropAsset(string v)
        {
            var newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            // ToArray captures each control's current asset now. A lazy Select would read the new
            // values by the time undo ran.
            var oldValues = controls.Select(c => (c, c.BackdropImageAsset)).ToArray();
            foreach (var c in controls)
            {
                c.BackdropImageAsset = newValue;
            }

            // Recorded without checking for a change, so reselecting the same asset still adds an
            // undo step.
            catalogue._subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    foreach (var (c, oldValue) in oldValues)
                    {
                        c.BackdropImageAsset = oldValue;
                    }
                },
                () =>
                {
                    // Redo iterates controls at redo time, applying the single new value to every
                    // control in the list.
                    foreach (var c in controls)
                    {
                        c.BackdropImageAsset = newValue;
                    }
                });
        }

        internal string GetBackdropImageSelection(DesignerControlViewModel c)
        {
            return catalogue._view.GetImageAssetSelection(c.BackdropImageAsset);
        }

        /// <summary>
        /// Performs the same clearing, normalisation and undo recording on BackdropImageAsset as
        /// SetBackdropAsset.
        /// </summary>
        internal void SetBackdropImage(string v)
        {
            var newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            var oldValues = controls.Select(c => (c, c.BackdropImageAsset)).ToArray();
            foreach (var c in controls)
            {
                c.BackdropImageAsset = newValue;
            }

            catalogue._subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    foreach (var (c, oldValue) in oldValues)
                    {
                        c.BackdropImageAsset = oldValue;
                    }
                },
                () =>
                {
                    foreach (var c in controls)
                    {
                        c.BackdropImageAsset = newValue;
                    }
                });
        }

        /// <summary>
        /// Resets chart typography for the whole selection in a single view-model call.
        /// </summary>
        internal void ResetChartTypography()
        {
            catalogue._subscribedVm?.ResetDesignerChartTypography(controls);
        }

        /// <summary>
        /// Reads the effective value for this key, with the control's own value passed along. The
        /// result is cast to string, so anything else returned would throw.
        /// </summary>
        internal string GetChartTitleFontName(DesignerControlViewModel c)
        {
            return (string)catalogue._view.EffectiveThemeTypography(c, "ChartTitleFontName", c.ChartTitleFontName);
        }

        /// <summary>
        /// Uses the same typography path as the single-control font setters, but over the whole
        /// selection.
        /// </summary>
        internal void SetChartTitleFontName(string v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "ChartTitleFontName", c => c.ChartTitleFontName, (c, n) => c.ChartTitleFontName = n, v);
        }

        /// <summary>
        /// The result is unboxed to double, which throws unless the returned object is a boxed
        /// double.
        /// </summary>
        internal double GetChartTitleFontSize(DesignerControlViewModel c)
        {
            return (double)catalogue._view.EffectiveThemeTypography(c, "ChartTitleFontSize", c.ChartTitleFontSize);
        }

        internal void SetChartTitleFontSize(double v)
        {
            // Routes the size change for all selected controls through ChangeDesignerTypography.
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "ChartTitleFontSize", c => c.ChartTitleFontSize, (c, n) => c.ChartTitleFontSize = n, v);
        }

        internal string GetChartLegendFontName(DesignerControlViewModel c)
        {
            return (string)catalogue._view.EffectiveThemeTypography(c, "ChartLegendFontName", c.ChartLegendFontName);
        }

        internal void SetChartLegendFontName(string v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "ChartLegendFontName", c => c.ChartLegendFontName, (c, n) => c.ChartLegendFontName = n, v);
        }

        /// <summary>
        /// Reads the legend size through the same effective-typography lookup and double unboxing
        /// as the title size.
        /// </summary>
        internal double GetChartLegendFontSize(DesignerControlViewModel c)
        {
            return (double)catalogue._view.EffectiveThemeTypography(c, "ChartLegendFontSize", c.ChartLegendFontSize);
        }
    }
}
