/*
 * Builds the property-inspector rows for a designer control. For dispatches on the control's
 * ControlType string through an if chain in which the first matching type wins, and returns an
 * array of DesktopInspectorEntry values. Each entry binds a key and a display label to a getter
 * and a setter lambda over a DesignerControlViewModel. Most branches begin with the rows from
 * Shared, and many also spread in the rows from DesktopInspectorEntry.Text(control). Types that
 * match no branch get a general set of font, state and visibility rows. Video separately builds
 * the rows for choosing and playing a video resource from the project's files.
 */
using System.Text.Json;
using Telsaren.Mobile.Layout;
using Telsaren.Studio;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
namespace Telsaren.Studio.Views;
internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// Layout rows placed at the head of most per-type lists. Because this is an expression-bodied
    /// member returning a collection expression, every call builds a new array. Each numeric setter
    /// raises negative input to 0, and most rows also pass the same Math.Max(0, v) as a trailing
    /// value function. For example, a drag increment of -4 is stored as 0. The grid-spacing row
    /// reads and writes a static property and ignores the control argument, so changing it from any
    /// control's inspector changes the value for every control.
    /// </summary>
    private static DesktopInspectorEntry[] Shared(DesignerControlViewModel control) => [
        DesktopInspectorEntry.Number("MinimumBeforeArea", "Design-mode resize area (px)", c => c.MinimumBeforeArea, (c, v) => c.MinimumBeforeArea = Math.Max(0, v), v => Math.Max(0, v)),
        DesktopInspectorEntry.Number("MinimumAfterArea", "Preview resize area (px)", c => c.MinimumAfterArea, (c, v) => c.MinimumAfterArea = Math.Max(0, v), v => Math.Max(0, v)),
        DesktopInspectorEntry.Toggle("ShowsPreview", "Show in multiple-document preview", c => c.ShowsPreview, (c, v) => c.ShowsPreview = v),
        DesktopInspectorEntry.Number("DragIncrement", "Drag/snap increment (px)", c => c.DragIncrement, (c, v) => c.DragIncrement = Math.Max(0, v), v => Math.Max(0, v)),
        DesktopInspectorEntry.Number("GraphicLayoutGridSpacing", "Graphic Manager grid spacing (0 disables)", _ => DesignerControlViewModel.GraphicLayoutGridSpacing, (_, v) => DesignerControlViewModel.GraphicLayoutGridSpacing = Math.Max(0, v)),
    ];

    /// <summary>
    /// Returns the rows for one control. Only the first branch whose type test matches is used, so
    /// adding a type means placing its branch before the final general list. The Table, ListBox,
    /// TabControl, Panel and StackPanel branches build their arrays without the Shared rows.
    /// </summary>
    public DesktopInspectorEntry[] For(DesignerControlViewModel control)
    {
        // ControlType is compared by exact string match, so a type spelled in any other casing
        // falls through to the general list at the end.
        var type = control.ControlType;
        if (type is "Label" or "TextBox")
        {
            // The rich-text row is display-only because its setter ignores both arguments. Its
            // getter shows "(empty)" for a zero-length string and otherwise at most the first 120
            // characters. For example, a 300-character block shows characters 0 to 119, and a
            // 50-character block shows all 50.
            return [.. Shared(control), ..DesktopInspectorEntry.Text(control), new("ColorToolBlock", "Rich text", c => c.ColorToolBlock.Length == 0 ? "(empty)" : c.ColorToolBlock[..Math.Min(120, c.ColorToolBlock.Length)], (_, _) => { })];
        }
        // The stretch choices are offered in this listed order, and the selected string is stored
        // on the control as it is.
        if (type == "Backdrop") return [.. Shared(control), DesktopInspectorEntry.Combo("BackdropStretch", "Image stretching", ["Uniform", "Fill", "UniformToFill", "None"], c => c.BackdropStretch, (c, v) => c.BackdropStretch = v), ..DesktopInspectorEntry.Text(control)];
        // Both focus rows are plain boolean bindings with no value function.
        if (type == "WebView") return [.. Shared(control), new("AllowFocus", "Allow focus", c => c.AllowFocus, (c, v) => c.AllowFocus = v), new("AllowFocusRing", "Show focus ring", c => c.AllowFocusRing, (c, v) => c.AllowFocusRing = v)];
        // Volume and pan store whatever the setter receives, but their value functions bound the
        // input. Volume is held to 0 to 1 and pan to -1 to 1, so a pan of 1.5 becomes 1. Frame
        // rate has no bound.
        if (type == "MediaElement") return [
            .. Shared(control), new("FrameRate", "Frame rate (fps)", c => c.FrameRate, (c, v) => c.FrameRate = v),
            new("AudioVolume", "Volume (0-1)", c => c.AudioVolume, (c, v) => c.AudioVolume = v, v => Math.Clamp(v, 0, 1)), new("AudioPan", "Pan (-1 left, 1 right)", c => c.AudioPan, (c, v) => c.AudioPan = v, v => Math.Clamp(v, -1, 1)),
            new("AudioLoop", "Loop audio by default", c => c.AudioLoop, (c, v) => c.AudioLoop = v),
        ];
        // The content width and height setters raise negative sizes to 0. The three scrollbar
        // flags are stored independently of one another.
        if (type == "ScrollViewer") return [.. Shared(control),
            new("ContentWidth", "Scrollable content width", c => c.ContentWidth, (c, v) => c.ContentWidth = Math.Max(0, v)),
            new("ContentHeight", "Scrollable content", c => c.ContentHeight, (c, v) => c.ContentHeight = Math.Max(0, v)),
            new("HasHorizontalScrollbar", "Horizontal scrollbar", c => c.HasHorizontalScrollbar, (c, v) => c.HasHorizontalScrollbar = v),
            new("HasVerticalScrollbar", "Vertical scrollbar", c => c.HasVerticalScrollbar, (c, v) => c.HasVerticalScrollbar = v),
            new("HideUnneededScrollbars", "Hide unneeded scrollbars", c => c.HideUnneededScrollbars, (c, v) => c.HideUnneededScrollbars = v),
        ];
        // The interval is cast to int, which truncates, and is then raised to at least 1. So 0.5
        // becomes 0 and then 1, and -20 becomes 1.
        if (type == "Timer") return [.. Shared(control), new("TimerInterval", "Interval (ms)", c => c.TimerInterval, (c, v) => c.TimerInterval = Math.Max(1, (int)v)), new("StartsAutomatically", "Start automatically", c => c.StartsAutomatically, (c, v) => c.StartsAutomatically = v)];
        // The time options, the selected date and the date limits are all passed straight through.
        // No check keeps the minimum date before the maximum.
        if (type == "ClockControl") return [.. Shared(control),
            new("UseSeconds", "Show seconds", c => c.UseSeconds, (c, v) => c.UseSeconds = v), new("Use24HourClock", "24-hour clock", c => c.Use24HourClock, (c, v) => c.Use24HourClock = v),
            new("MinuteIncrement", "Minute step", c => c.MinuteIncrement, (c, v) => c.MinuteIncrement = v),
            new("SelectedDate", "Selected date", c => c.SelectedDate, (c, v) => c.SelectedDate = v), new("DisplayDateStart", "Minimum date", c => c.DisplayDateStart, (c, v) => c.DisplayDateStart = v), new("DisplayDateEnd", "Maximum date", c => c.DisplayDateEnd, (c, v) => c.DisplayDateEnd = v), new("Watermark", "Empty text", c => c.Watermark, (c, v) => c.Watermark = v),
        ];
        // The view mode goes through NormaliseCalendarViewMode on both read and write, so the
        // inspector shows the normalised form even if the stored value was never normalised. The
        // other calendar rows store their input unchanged.
        if (type == "DatePickerControl") return
        [
            .. Shared(control),
            new("SelectedDate", "Selected date", c => c.SelectedDate, (c, v) => c.SelectedDate = v),
            new("CalendarViewMode", "Initial month/year view", c => DesignerControlViewModel.NormaliseCalendarViewMode(c.CalendarViewMode), (c, v) => c.CalendarViewMode = DesignerControlViewModel.NormaliseCalendarViewMode(v)),
            new("CalendarDisplayDate", "Visible month", c => c.CalendarDisplayDate, (c, v) => c.CalendarDisplayDate = v),
            new("CalendarDisplayDateStart", "Minimum date", c => c.CalendarDisplayDateStart, (c, v) => c.CalendarDisplayDateStart = v),
            new("CalendarDisplayDateEnd", "Maximum date", c => c.CalendarDisplayDateEnd, (c, v) => c.CalendarDisplayDateEnd = v),
            new("CalendarFirstDayOfWeek", "First day (0 Sunday, 1 Monday)", c => c.CalendarFirstDayOfWeek, (c, v) => c.CalendarFirstDayOfWeek = v),
            new("CalendarShowWeekends", "Show weekends", c => c.CalendarShowWeekends, (c, v) => c.CalendarShowWeekends = v),
            new("CalendarWorkDayStartHour", "Work day start hour", c => c.CalendarWorkDayStartHour, (c, v) => c.CalendarWorkDayStartHour = v),
            new("CalendarWorkDayEndHour", "Work day end hour", c => c.CalendarWorkDayEndHour, (c, v) => c.CalendarWorkDayEndHour = v),
            new("CalendarTimeSlotMinutes", "Time slot minutes", c => c.CalendarTimeSlotMinutes, (c, v) => c.CalendarTimeSlotMinutes = v),
            new("CalendarIsTodayHighlighted", "Highlight today", c => c.CalendarIsTodayHighlighted, (c, v) => c.CalendarIsTodayHighlighted = v),
            new("CalendarShowTimeIndicator", "Show current time", c => c.CalendarShowTimeIndicator, (c, v) => c.CalendarShowTimeIndicator = v),
        ];
        // View and palette are normalised on both read and write. The view row's key,
        // ColourPickerView, differs from the property it binds, ColourPickerSelectedView.
        if (type == "ColourPicker") return [.. Shared(control),
            new("ShowAlpha", "Show alpha", c => c.ShowAlpha, (c, v) => c.ShowAlpha = v),
            new("ColourPickerView", "Initial view", c => DesignerControlViewModel.NormaliseColourPickerView(c.ColourPickerSelectedView), (c, v) => c.ColourPickerSelectedView = DesignerControlViewModel.NormaliseColourPickerView(v)),
            new("ColourPickerPalette", "Palette mode", c => DesignerControlViewModel.NormaliseColourPickerPalette(c.ColourPickerPalette), (c, v) => c.ColourPickerPalette = DesignerControlViewModel.NormaliseColourPickerPalette(v)),
        ];
        if (type == "Backdrop") return [.. Shared(control), DesktopInspectorEntry.Combo("BackdropStretch", "Image stretching", ["Fill", "Uniform", "UniformToFill", "None"], c => c.BackdropStretch, (c, v) => c.BackdropStretch = v), ..DesktopInspectorEntry.Text(control)];
        // Both font-size rows use a value function that keeps the size at least 1. The label angle
        // is held to 0 to 90 in both the setter and the value function, so 120 becomes 90 and -10
        // becomes 0. The chart rows that call Text with a label only have no separate key
        // argument.
        if (type == "Chart") return
        [
            .. Shared(control),
            DesktopInspectorEntry.Text("Chart title", c => c.ChartTitle, (c, v) => c.ChartTitle = v),
            DesktopInspectorEntry.Text("Chart subtitle", c => c.ChartSubtitle, (c, v) => c.ChartSubtitle = v),
            DesktopInspectorEntry.Text("Title font", c => c.ChartTitleFontName, (c, v) => c.ChartTitleFontName = v),
            DesktopInspectorEntry.Number("Title font size", c => c.ChartTitleFontSize, (c, v) => c.ChartTitleFontSize = v, v => Math.Max(1, v)),
            DesktopInspectorEntry.Text("Legend font", c => c.ChartLegendFontName, (c, v) => c.ChartLegendFontName = v),
            DesktopInspectorEntry.Number("Legend font size", c => c.ChartLegendFontSize, (c, v) => c.ChartLegendFontSize = v, v => Math.Max(1, v)),
            DesktopInspectorEntry.Combo("Chart type", ["Bar", "Line", "StepLine", "Area", "StackedArea", "FilledLine", "BumpLine", "Donut"], c => c.ChartType, (c, v) => c.ChartType = v),
            DesktopInspectorEntry.Number("Label angle", c => c.ChartLabelAngle, (c, v) => c.ChartLabelAngle = Math.Clamp(v, 0, 90), v => Math.Clamp(v, 0, 90)),
            new("ChartShowLegend", "Show legend", c => c.ShowLegend, (c, v) => c.ShowLegend = v),
            new("ChartShowGrid", "Show grid", c => c.ShowGrid, (c, v) => c.ShowGrid = v),
            new("ChartShowValues", "Show values", c => c.ShowValues, (c, v) => c.ShowValues = v),
            new("ChartShowTooltips", "Show tooltips", c => c.ShowTooltips, (c, v) => c.ShowTooltips = v),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The shape type is normalised on read and on write, so the combo shows the normalised
        // name. Border thickness and corner radius store raw values, and only their value
        // functions bound them at 0.
        if (type == "Shape") return
        [
            .. Shared(control),
            DesktopInspectorEntry.Combo("ShapeType", "Shape type", ["Ellipse", "Line", "Rectangle"], c => DesignerControlViewModel.NormaliseShapeType(c.ShapeType), (c, v) => c.ShapeType = DesignerControlViewModel.NormaliseShapeType(v)),
            DesktopInspectorEntry.Number("ShapeBorderThickness", "Border Thickness", c => c.ShapeBorderThickness, (c, v) => c.ShapeBorderThickness = v, v => Math.Max(0, v)),
            DesktopInspectorEntry.Number("ShapeCornerRadius", "Corner Radius", c => c.ShapeCornerRadius, (c, v) => c.ShapeCornerRadius = v, v => Math.Max(0, v)),
            new("SpinnerActive", "Spinner Active", c => c.SpinnerActive, (c, v) => c.SpinnerActive = v),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The stretch, direction and alignment combos store the chosen string directly. The border
        // row binds the same HasBorder property that the Table and Panel branches use.
        if (type == "Image") return
        [
            .. Shared(control),
            DesktopInspectorEntry.Combo("Stretch", "Scaling", ["None", "Fill", "Uniform", "UniformToFill"], c => c.Stretch, (c, v) => c.Stretch = v),
            DesktopInspectorEntry.Combo("StretchDirection", "Scale direction", ["Both", "DownOnly", "UpOnly"], c => c.StretchDirection, (c, v) => c.StretchDirection = v),
            DesktopInspectorEntry.Combo("ImageAlignment", "Fixed alignment", ["TopLeft", "TopCenter", "TopRight", "CenterLeft", "Center", "CenterRight", "BottomLeft", "BottomCenter", "BottomRight", "Fill"], c => c.ImageAlignment, (c, v) => c.ImageAlignment = v),
            new("ImageHasBorder", "Show border around visual content", c => c.HasBorder, (c, v) => c.HasBorder = v),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The column widths are kept as one raw string in the form the label describes, with no
        // parsing here. The row and header heights are truncated to int and raised to at least 0,
        // so 18.9 becomes 18 and -3 becomes 0.
        if (type == "Table") return
        [
            new("Columns", "Columns: 'A=W,B=W,C=W'", c => c.ColumnWidths, (c, v) => c.ColumnWidths = v),
            DesktopInspectorEntry.Number("RowHeight", "Row Height", c => c.RowHeight, (c, v) => c.RowHeight = Math.Max(0, (int)v)),
            DesktopInspectorEntry.Number("HeaderHeight", "Header Height", c => c.HeaderHeight, (c, v) => c.HeaderHeight = Math.Max(0, (int)v)),
            new("HasBorder", "Border", c => c.HasBorder, (c, v) => c.HasBorder = v),
            new("HasHeaders", "Show Header", c => c.HasHeaders, (c, v) => c.HasHeaders = v),
            new("GridLinesVisible", "Show Lines", c => c.GridLinesVisible, (c, v) => c.GridLinesVisible = v),
            new("HasHorizontalScrollbar", "Horizontal scrollbar", c => c.HasHorizontalScrollbar, (c, v) => c.HasHorizontalScrollbar = v),
            new("HasVerticalScrollbar", "Vertical scrollbar", c => c.HasVerticalScrollbar, (c, v) => c.HasVerticalScrollbar = v),
            new("HideUnneededScrollbars", "Hide unneeded scrollbars", c => c.HideUnneededScrollbars, (c, v) => c.HideUnneededScrollbars = v),
            DesktopInspectorEntry.Combo("SelectionMode", "Selectable", ["None", "Single", "Extended", "Multiple"], c => c.SelectionMode, (c, v) => c.SelectionMode = v),
            new("PreserveSelectionOnEmptyClick", "Preserve selection when clicking empty space", c => c.PreserveSelectionOnEmptyClick, (c, v) => c.PreserveSelectionOnEmptyClick = v),
            new("ColumnSortable", "Sortable columns", c => c.ColumnSortable, (c, v) => c.ColumnSortable = v),
            new("ColumnSortCycleToNone", "Allow sort to none", c => c.ColumnSortCycleToNone, (c, v) => c.ColumnSortCycleToNone = v),
            new("AllowColumnReorder", "Reorder columns", c => c.AllowColumnReorder, (c, v) => c.AllowColumnReorder = v),
            new("AllowColumnResize", "Resize columns", c => c.AllowColumnResize, (c, v) => c.AllowColumnResize = v),
            new("HoverHighlight", "Highlight rows on hover", c => c.HoverHighlight, (c, v) => c.HoverHighlight = v),
            new("HighlightCurrentCell", "Highlight current row/column", c => c.HighlightCurrentCell, (c, v) => c.HighlightCurrentCell = v),
            new("AllowDragReorder", "Allow Drag Reorder", c => c.AllowDragReorder, (c, v) => c.AllowDragReorder = v),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The item height uses the RowHeight property, the same one Table and StackPanel show
        // under other labels.
        if (type == "ListBox") return
        [
            DesktopInspectorEntry.Number("RowHeight", "Item Height", c => c.RowHeight, (c, v) => c.RowHeight = Math.Max(0, (int)v)),
            DesktopInspectorEntry.Combo("SelectionMode", "Selection Mode", ["None", "Single", "Extended", "Multiple"], c => c.SelectionMode, (c, v) => c.SelectionMode = v),
            new("AllowDragReorder", "Allow Reordering", c => c.AllowDragReorder, (c, v) => c.AllowDragReorder = v),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The tab font size keeps a minimum of 1 through its value function.
        if (type == "TabControl") return
        [
            new("AllowTabReordering", "Allow reordering tabs", c => c.AllowTabReordering, (c, v) => c.AllowTabReordering = v),
            DesktopInspectorEntry.Combo("TabOverflowMode", "Tab overflow", ["Wrap", "Scroll"], c => c.TabOverflowMode, (c, v) => c.TabOverflowMode = v),
            new("ShowCloseButtons", "Show close buttons", c => c.ShowCloseButtons, (c, v) => c.ShowCloseButtons = v),
            DesktopInspectorEntry.Number("SelectedTabIndex", "Selected Tab", c => c.SelectedTabIndex, (c, v) =>
            {
                // The tab count is the number of pieces in InitialTabs split on '\n'. For example,
                // "A\nB\nC" gives 3. A trailing newline adds an empty piece, so "A\nB\n" also
                // gives 3.
                var count = string.IsNullOrEmpty(c.InitialTabs) ? 0 : c.InitialTabs.Split('\n').Length;
                // The index is truncated and clamped to 0 through count-1, or forced to 0 when
                // there are no tabs. With 3 tabs, 5 becomes 2 and -1 becomes 0.
                c.SelectedTabIndex = count > 0 ? Math.Clamp((int)v, 0, count - 1) : 0;
            }),
            DesktopInspectorEntry.Number("TabFontSize", "Font Size", c => c.TabFontSize, (c, v) => c.TabFontSize = v, v => Math.Max(1, v)),
            ..DesktopInspectorEntry.Text(control),
        ];
        // The border thickness is truncated and raised to at least 1, so 0 or 0.7 becomes 1.
        if (type == "Panel") return
        [
            new("HasBorder", "Border", c => c.HasBorder, (c, v) => c.HasBorder = v),
            DesktopInspectorEntry.Number("BorderThickness", "Border Thickness", c => c.BorderThickness, (c, v) => c.BorderThickness = Math.Max(1, (int)v)),
            DesktopInspectorEntry.Number("SelectedPanelIndex", "Selected Panel", c => c.SelectedPanelIndex, (c, v) =>
            {
                // At least one panel is assumed, so an InitialPanelCount of 0 or less still gives
                // a valid range holding only index 0.
                var count = Math.Max(1, c.InitialPanelCount);
                // The index is truncated and then clamped. With 4 panels, 9 becomes 3 and -3
                // becomes 0.
                c.SelectedPanelIndex = Math.Clamp((int)v, 0, count - 1);
            }),
            ..DesktopInspectorEntry.Text(control),
        ];
        // Both stack variants share one branch, and it binds RowHeight and RowSpacing with
        // truncation and a floor of 0.
        if (type is "StackPanel" or "UniformStackPanel") return
        [
            DesktopInspectorEntry.Number("RowHeight", "Panel Height", c => c.RowHeight, (c, v) => c.RowHeight = Math.Max(0, (int)v)),
            DesktopInspectorEntry.Number("RowSpacing", "Control Spacing", c => c.RowSpacing, (c, v) => c.RowSpacing = Math.Max(0, (int)v)),
            DesktopInspectorEntry.Combo("Orientation", "Orientation", ["Horizontal", "Vertical"], c => c.Orientation, (c, v) => c.Orientation = v),
            DesktopInspectorEntry.Number("SelectedRowIndex", "Selected item", c => c.SelectedRowIndex, (c, v) =>
            {
                // Rows are counted the same way as tabs, by splitting InitialRows on '\n', and an
                // empty or null string gives 0.
                var count = string.IsNullOrEmpty(c.InitialRows) ? 0 : c.InitialRows.Split('\n').Length;
                // Unlike the tab index, -1 is allowed here and is the value stored when there are
                // no rows. With 2 rows, 7 becomes 1 and -5 becomes -1.
                c.SelectedRowIndex = count > 0 ? Math.Clamp((int)v, -1, count - 1) : -1;
            }),
            ..DesktopInspectorEntry.Text(control),
        ];
        // This is the fallback for every type not matched above, and it starts from the Shared
        // layout rows.
        var common = Shared(control);
        // The underline row appears only when SupportsUnderline is true. A Button gets only the
        // Text rows in place of opacity, tooltip and cursor. Opacity is held to 0 to 1 by its
        // value function, so 1.4 becomes 1, and the cursor is normalised on both read and write.
        // Every fallback list ends with Enabled and Visible.
        return
        [
            .. common,
            DesktopInspectorEntry.Number("FontSize", "Font Size", c => c.FontSize, (c, v) => c.FontSize = v, v => Math.Max(1, v)),
            new("FontName", "Font Name", c => c.FontName, (c, v) => c.FontName = v),
            new("Bold", "Bold", c => c.Bold, (c, v) => c.Bold = v),
            new("Italic", "Italic", c => c.Italic, (c, v) => c.Italic = v),
            ..!( control.SupportsUnderline) ? []
                : new[] { new DesktopInspectorEntry("Underline", "Underline", c => c.Underline, (c, v) => c.Underline = v) },
            ..type == "Button" ? DesktopInspectorEntry.Text(control)
                : [ new DesktopInspectorEntry("Opacity", "Opacity", c => c.Opacity, (c, v) => c.Opacity = v, v => Math.Clamp(v, 0, 1)), new DesktopInspectorEntry("ToolTip", "Help Pop-up", c => c.ToolTip, (c, v) => c.ToolTip = v),
                    new DesktopInspectorEntry("MouseCursor", "Mouse Pointer", c => DesignerControlViewModel.NormaliseMouseCursor(c.MouseCursor), (c, v) => c.MouseCursor = DesignerControlViewModel.NormaliseMouseCursor(v)),
                    ..DesktopInspectorEntry.Text(control) ],
            new("Enabled", "Enabled", c => c.Enabled, (c, v) => c.Enabled = v),
            new("Visible", "Visible", c => c.Visible, (c, v) => c.Visible = v),
        ];
    }

    /// <summary>
    /// This builds a list on its own that is not tied to For, from the project's resource files,
    /// and it does not include the Shared rows.
    /// </summary>
    internal static DesktopInspectorEntry[] Video(IEnumerable<ProjectResourceFile> resources)
    {
        // The resource list is enumerated once here. Names are sorted by the default string
        // comparer, so the combo lists relative paths in that order, and duplicate paths stay as
        // separate entries.
        var names = resources.Select(file => file.RelativePath).OrderBy(name => name).ToArray();
        // Only the resource name is a combo limited to the listed paths. The volume and stretch
        // rows store their input unchanged.
        return
        [
            DesktopInspectorEntry.Combo("VideoResourceName", "Video resource", names, c => c.VideoResourceName, (c, v) => c.VideoResourceName = v),
            new("VideoAutoPlay", "Play automatically", c => c.VideoAutoPlay, (c, v) => c.VideoAutoPlay = v),
            new("VideoShowControls", "Show playback controls", c => c.VideoShowControls, (c, v) => c.VideoShowControls = v),
            new("VideoLoop", "Loop video", c => c.VideoLoop, (c, v) => c.VideoLoop = v),
            new("VideoMuted", "Muted", c => c.VideoMuted, (c, v) => c.VideoMuted = v),
            new("VideoVolume", "Volume (0-1)", c => c.VideoVolume, (c, v) => c.VideoVolume = v),
            new("VideoStretch", "Video stretching", c => c.VideoStretch, (c, v) => c.VideoStretch = v),
        ];
    }
}
