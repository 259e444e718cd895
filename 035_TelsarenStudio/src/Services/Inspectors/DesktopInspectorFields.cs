/*
 * Holds a fixed, case-insensitive table of inspector field descriptions keyed by string id and
 * hands entries out one at a time by id or all together. The static initializer builds the table
 * once. Entries whose values are limited to a set of names get that set either written inline or
 * taken from the compiler's built-in enum registry through EnumChoices. EnumSubset checks that a
 * hand-picked list names only members of a registry enum. Both helpers run while the table is
 * being built, so a missing enum type or an unknown member name fails the static initialisation
 * itself rather than a later lookup. Get and TryGet differ only in how they report a missing id.
 */
using Telsaren.Compiler;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Because the class is static, every caller shares the one table. If the table's initializer
/// throws, the runtime wraps that exception in a TypeInitializationException on the first access to
/// any member here. Every later access fails the same way, so one bad enum or member name blocks
/// All, TryGet and Get alike, not just the entry that caused it.
/// </summary>
internal static class DesktopInspectorFields
{
    /// <summary>
    /// Each key repeats the first constructor argument, so a new entry must use the same string in
    /// both places, or a lookup returns an entry whose first argument differs from the key used to
    /// find it. The comparer makes 'control.text' and 'control.Text' the same key. The
    /// indexer-style initializer means a repeated key silently replaces the earlier entry instead
    /// of throwing. The fourth argument is null, an inline list or a registry-derived list. The
    /// last argument is a lambda reading a member of its argument, except in the document.*
    /// entries, which pass null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, InspectorField> Fields =
        new Dictionary<string, InspectorField>(StringComparer.OrdinalIgnoreCase)
        {
            ["control.SelectionBackground"] = new("control.SelectionBackground", "SelectionBackground", "Selection Background", null, c => c.SelectionBackground),
            ["control.SelectionText"] = new("control.SelectionText", "SelectionText", "Selection Text", null, c => c.SelectionText),
            ["control.AcceptTabs"] = new("control.AcceptTabs", "AcceptTabs", "AcceptTabs", null, c => c.AcceptTabs),
            ["control.AllowColumnReorder"] = new("control.AllowColumnReorder", "AllowColumnReorder", "AllowColumnReorder", null, c => c.AllowColumnReorder),
            ["control.AllowColumnResize"] = new("control.AllowColumnResize", "AllowColumnResize", "AllowColumnResize", null, c => c.AllowColumnResize),
            ["control.AllowDragReorder"] = new("control.AllowDragReorder", "AllowDragReorder", "Drag Reorder", null, c => c.AllowDragReorder),
            ["control.AllowDuplicates"] = new("control.AllowDuplicates", "AllowDuplicates", "AllowDuplicates", null, c => c.AllowDuplicates),
            ["control.AllowEmptySelection"] = new("control.AllowEmptySelection", "AllowEmptySelection", "AllowEmptySelection", null, c => c.AllowEmptySelection),
            ["control.AllowFocus"] = new("control.AllowFocus", "AllowFocus", "AllowFocus", null, c => c.AllowFocus),
            ["control.AllowFocusRing"] = new("control.AllowFocusRing", "AllowFocusRing", "AllowFocusRing", null, c => c.AllowFocusRing),
            ["control.AllowRawHTML"] = new("control.AllowRawHTML", "AllowRawHTML", "AllowRawHTML", null, c => c.AllowRawHTML),
            ["control.AllowTabReordering"] = new("control.AllowTabReordering", "AllowTabReordering", "AllowTabReordering", null, c => c.AllowTabReordering),
            ["control.AudioLoop"] = new("control.AudioLoop", "AudioLoop", "Loop", null, c => c.AudioLoop),
            ["control.AudioPan"] = new("control.AudioPan", "AudioPan", "Pan", null, c => c.AudioPan),
            ["control.AudioVolume"] = new("control.AudioVolume", "AudioVolume", "Volume", null, c => c.AudioVolume),
            ["control.AutoComplete"] = new("control.AutoComplete", "AutoComplete", "AutoComplete", null, c => c.AutoComplete),
            ["control.BackdropImageAsset"] = new("control.BackdropImageAsset", "BackdropImageAsset", "Backdrop", null, c => c.BackdropImageAsset),
            ["control.BackdropStretch"] = new("control.BackdropStretch", "BackdropStretch", "BackdropStretch", EnumChoices("ImageStretch"), c => c.BackdropStretch),
            ["control.BaseFontSize"] = new("control.BaseFontSize", "BaseFontSize", "BaseFontSize", null, c => c.BaseFontSize),
            ["control.BasePath"] = new("control.BasePath", "BasePath", "BasePath", null, c => c.BasePath),
            ["control.BaseURL"] = new("control.BaseURL", "BaseURL", "BaseURL", null, c => c.BaseURL),
            ["control.Bold"] = new("control.Bold", "Bold", "Bold", null, c => c.Bold),
            ["control.BorderThickness"] = new("control.BorderThickness", "BorderThickness", "BorderThickness", null, c => c.BorderThickness),
            ["control.BridgeEnabled"] = new("control.BridgeEnabled", "BridgeEnabled", "BridgeEnabled", null, c => c.BridgeEnabled),
            ["control.CalendarDisplayDate"] = new("control.CalendarDisplayDate", "CalendarDisplayDate", "DisplayDate", null, c => c.CalendarDisplayDate),
            ["control.CalendarDisplayDateEnd"] = new("control.CalendarDisplayDateEnd", "CalendarDisplayDateEnd", "DisplayDateEnd", null, c => c.CalendarDisplayDateEnd),
            ["control.CalendarDisplayDateStart"] = new("control.CalendarDisplayDateStart", "CalendarDisplayDateStart", "DisplayDateStart", null, c => c.CalendarDisplayDateStart),
            ["control.CalendarFirstDayOfWeek"] = new("control.CalendarFirstDayOfWeek", "CalendarFirstDayOfWeek", "FirstDayOfWeek", null, c => c.CalendarFirstDayOfWeek),
            ["control.CalendarIsTodayHighlighted"] = new("control.CalendarIsTodayHighlighted", "CalendarIsTodayHighlighted", "IsTodayHighlighted", null, c => c.CalendarIsTodayHighlighted),
            ["control.CalendarShowTimeIndicator"] = new("control.CalendarShowTimeIndicator", "CalendarShowTimeIndicator", "ShowTimeIndicator", null, c => c.CalendarShowTimeIndicator),
            ["control.CalendarShowWeekends"] = new("control.CalendarShowWeekends", "CalendarShowWeekends", "ShowWeekends", null, c => c.CalendarShowWeekends),
            ["control.CalendarTimeSlotMinutes"] = new("control.CalendarTimeSlotMinutes", "CalendarTimeSlotMinutes", "TimeSlotMinutes", null, c => c.CalendarTimeSlotMinutes),
            ["control.CalendarViewMode"] = new("control.CalendarViewMode", "CalendarViewMode", "ViewMode", ["Month", "Week", "Day"], c => c.CalendarViewMode),
            ["control.CalendarWorkDayEndHour"] = new("control.CalendarWorkDayEndHour", "CalendarWorkDayEndHour", "WorkDayEndHour", null, c => c.CalendarWorkDayEndHour),
            ["control.CalendarWorkDayStartHour"] = new("control.CalendarWorkDayStartHour", "CalendarWorkDayStartHour", "WorkDayStartHour", null, c => c.CalendarWorkDayStartHour),
            ["control.Caption"] = new("control.Caption", "Caption", "Caption", null, c => c.Caption),
            ["control.CharacterCase"] = new("control.CharacterCase", "CharacterCase", "CharacterCase", ["Normal", "UpperCase", "LowerCase"], c => c.CharacterCase),
            ["control.ChartLabelAngle"] = new("control.ChartLabelAngle", "ChartLabelAngle", "LabelAngle", null, c => c.ChartLabelAngle),
            ["control.ChartLegendFontName"] = new("control.ChartLegendFontName", "ChartLegendFontName", "LegendFontName", null, c => c.ChartLegendFontName),
            ["control.ChartLegendFontSize"] = new("control.ChartLegendFontSize", "ChartLegendFontSize", "LegendFontSize", null, c => c.ChartLegendFontSize),
            ["control.ChartSubtitle"] = new("control.ChartSubtitle", "ChartSubtitle", "Subtitle", null, c => c.ChartSubtitle),
            ["control.ChartTitle"] = new("control.ChartTitle", "ChartTitle", "Title", null, c => c.ChartTitle),
            ["control.ChartTitleFontName"] = new("control.ChartTitleFontName", "ChartTitleFontName", "TitleFontName", null, c => c.ChartTitleFontName),
            ["control.ChartTitleFontSize"] = new("control.ChartTitleFontSize", "ChartTitleFontSize", "TitleFontSize", null, c => c.ChartTitleFontSize),
            ["control.ChartType"] = new("control.ChartType", "ChartType", "Type", EnumChoices("ChartType"), c => c.ChartType),
            ["control.Checked"] = new("control.Checked", "Checked", "Checked", null, c => c.Checked),
            ["control.ClipContents"] = new("control.ClipContents", "ClipContents", "ClipContents", null, c => c.ClipContents),
            ["control.CodeFontName"] = new("control.CodeFontName", "CodeFontName", "CodeFontName", null, c => c.CodeFontName),
            ["control.CodeFontSize"] = new("control.CodeFontSize", "CodeFontSize", "CodeFontSize", null, c => c.CodeFontSize),
            ["control.ColourPickerPalette"] = new("control.ColourPickerPalette", "ColourPickerPalette", "Palette", null, c => c.ColourPickerPalette),
            ["control.ColourPickerSelectedView"] = new("control.ColourPickerSelectedView", "ColourPickerSelectedView", "SelectedView", null, c => c.ColourPickerSelectedView),
            ["control.ColumnCount"] = new("control.ColumnCount", "ColumnCount", "ColumnCount", null, c => c.ColumnCount),
            ["control.ColumnSortCycleToNone"] = new("control.ColumnSortCycleToNone", "ColumnSortCycleToNone", "ColumnSortCycleToNone", null, c => c.ColumnSortCycleToNone),
            ["control.ColumnSortable"] = new("control.ColumnSortable", "ColumnSortable", "ColumnSortable", null, c => c.ColumnSortable),
            ["control.ColumnWidths"] = new("control.ColumnWidths", "ColumnWidths", "ColumnWidths", null, c => c.ColumnWidths),
            ["control.ContentHeight"] = new("control.ContentHeight", "ContentHeight", "ContentHeight", null, c => c.ContentHeight),
            ["control.ContentWidth"] = new("control.ContentWidth", "ContentWidth", "ContentWidth", null, c => c.ContentWidth),
            ["control.CornerRadius"] = new("control.CornerRadius", "CornerRadius", "CornerRadius", null, c => c.CornerRadius),
            ["control.ButtonCornerRadius"] = new("control.ButtonCornerRadius", "ButtonCornerRadius", "CornerRadius", null, c => c.ButtonCornerRadius),
            ["control.DateTimePickerLocaleIdentifier"] = new("control.DateTimePickerLocaleIdentifier", "DateTimePickerLocaleIdentifier", "Locale", null, c => c.DateTimePickerLocaleIdentifier),
            ["control.DecimalPlaces"] = new("control.DecimalPlaces", "DecimalPlaces", "DecimalPlaces", null, c => c.DecimalPlaces),
            ["control.DisplayDateEnd"] = new("control.DisplayDateEnd", "DisplayDateEnd", "DisplayDateEnd", null, c => c.DisplayDateEnd),
            ["control.DisplayDateStart"] = new("control.DisplayDateStart", "DisplayDateStart", "DisplayDateStart", null, c => c.DisplayDateStart),
            ["control.DownloadPolicy"] = new("control.DownloadPolicy", "DownloadPolicy", "DownloadPolicy", ["Ask", "DownloadsFolder", "Block"], c => c.DownloadPolicy),
            ["control.DragIncrement"] = new("control.DragIncrement", "DragIncrement", "DragIncrement", null, c => c.DragIncrement),
            ["control.Ellipsis"] = new("control.Ellipsis", "Ellipsis", "Ellipsis", null, c => c.Ellipsis),
            ["control.Enabled"] = new("control.Enabled", "Enabled", "Enabled", null, c => c.Enabled),
            ["control.EqualSegmentWidths"] = new("control.EqualSegmentWidths", "EqualSegmentWidths", "EqualSegmentWidths", null, c => c.EqualSegmentWidths),
            ["control.FontName"] = new("control.FontName", "FontName", "FontName", null, c => c.FontName),
            ["control.FontSize"] = new("control.FontSize", "FontSize", "FontSize", null, c => c.FontSize),
            ["control.FrameRate"] = new("control.FrameRate", "FrameRate", "FrameRate", null, c => c.FrameRate),
            ["control.FrozenColumnCount"] = new("control.FrozenColumnCount", "FrozenColumnCount", "FrozenColumnCount", null, c => c.FrozenColumnCount),
            ["control.GridLinesVisible"] = new("control.GridLinesVisible", "GridLinesVisible", "GridLinesVisible", null, c => c.GridLinesVisible),
            ["control.HasBackgroundColour"] = new("control.HasBackgroundColour", "HasBackgroundColour", "HasBackgroundColour", null, c => c.HasBackgroundColour),
            ["control.HasBorder"] = new("control.HasBorder", "HasBorder", "HasBorder", null, c => c.HasBorder),
            ["control.HasClearButton"] = new("control.HasClearButton", "HasClearButton", "HasClearButton", null, c => c.HasClearButton),
            ["control.HasHeaders"] = new("control.HasHeaders", "HasHeaders", "HasHeaders", null, c => c.HasHeaders),
            ["control.HasHorizontalScrollbar"] = new("control.HasHorizontalScrollbar", "HasHorizontalScrollbar", "HasHorizontalScrollbar", null, c => c.HasHorizontalScrollbar),
            ["control.HasTextColour"] = new("control.HasTextColour", "HasTextColour", "HasTextColour", null, c => c.HasTextColour),
            ["control.HasUpDownButtons"] = new("control.HasUpDownButtons", "HasUpDownButtons", "HasUpDownButtons", null, c => c.HasUpDownButtons),
            ["control.HasVerticalScrollbar"] = new("control.HasVerticalScrollbar", "HasVerticalScrollbar", "HasVerticalScrollbar", null, c => c.HasVerticalScrollbar),
            ["control.HeaderHeight"] = new("control.HeaderHeight", "HeaderHeight", "HeaderHeight", null, c => c.HeaderHeight),
            ["control.Heading1Scale"] = new("control.Heading1Scale", "Heading1Scale", "Heading1Scale", null, c => c.Heading1Scale),
            ["control.Heading2Scale"] = new("control.Heading2Scale", "Heading2Scale", "Heading2Scale", null, c => c.Heading2Scale),
            ["control.Heading3Scale"] = new("control.Heading3Scale", "Heading3Scale", "Heading3Scale", null, c => c.Heading3Scale),
            ["control.Heading4Scale"] = new("control.Heading4Scale", "Heading4Scale", "Heading4Scale", null, c => c.Heading4Scale),
            ["control.Height"] = new("control.Height", "Height", "Height", null, c => c.Height),
            ["control.HideUnneededScrollbars"] = new("control.HideUnneededScrollbars", "HideUnneededScrollbars", "HideUnneededScrollbars", null, c => c.HideUnneededScrollbars),
            ["control.HighlightCurrentCell"] = new("control.HighlightCurrentCell", "HighlightCurrentCell", "HighlightCurrentCell", null, c => c.HighlightCurrentCell),
            ["control.HoverHighlight"] = new("control.HoverHighlight", "HoverHighlight", "HoverHighlight", null, c => c.HoverHighlight),
            ["control.Html"] = new("control.Html", "Html", "HTML", null, c => c.Html),
            ["control.ImageAlignment"] = new("control.ImageAlignment", "ImageAlignment", "ImageAlignment", EnumSubset("ImageAlignment",
                "TopLeft", "Top", "TopRight", "Left", "Centre", "Right", "BottomLeft", "Bottom", "BottomRight"), c => c.ImageAlignment),
            ["control.ImageAsset"] = new("control.ImageAsset", "ImageAsset", "Image", null, c => c.ImageAsset),
            ["control.Increment"] = new("control.Increment", "Increment", "Increment", null, c => c.Increment),
            ["control.Indeterminate"] = new("control.Indeterminate", "Indeterminate", "Indeterminate", null, c => c.Indeterminate),
            ["control.InitialPanelCount"] = new("control.InitialPanelCount", "InitialPanelCount", "PanelCount", null, c => c.InitialPanelCount),
            ["control.InputMask"] = new("control.InputMask", "InputMask", "InputMask", null, c => c.InputMask),
            ["control.Italic"] = new("control.Italic", "Italic", "Italic", null, c => c.Italic),
            ["control.LineSpacing"] = new("control.LineSpacing", "LineSpacing", "LineSpacing", null, c => c.LineSpacing),
            ["control.MarkdownText"] = new("control.MarkdownText", "MarkdownText", "MarkdownText", null, c => c.MarkdownText),
            ["control.MaximumCharactersAllowed"] = new("control.MaximumCharactersAllowed", "MaximumCharactersAllowed", "Max Characters", null, c => c.MaximumCharactersAllowed),
            ["control.MaximumTags"] = new("control.MaximumTags", "MaximumTags", "MaximumTags", null, c => c.MaximumTags),
            ["control.MinimumAfterArea"] = new("control.MinimumAfterArea", "MinimumAfterArea", "MinimumAfterArea", null, c => c.MinimumAfterArea),
            ["control.MinimumBeforeArea"] = new("control.MinimumBeforeArea", "MinimumBeforeArea", "MinimumBeforeArea", null, c => c.MinimumBeforeArea),
            ["control.MinuteIncrement"] = new("control.MinuteIncrement", "MinuteIncrement", "MinuteIncrement", null, c => c.MinuteIncrement),
            ["control.MouseCursor"] = new("control.MouseCursor", "MouseCursor", "MouseCursor", null, c => c.MouseCursor),
            ["control.Multiline"] = new("control.Multiline", "Multiline", "Multiline", null, c => c.Multiline),
            ["control.Name"] = new("control.Name", "Name", "Name", null, c => c.Name),
            ["control.Opacity"] = new("control.Opacity", "Opacity", "Opacity", null, c => c.Opacity),
            ["control.OpenLinksInBrowser"] = new("control.OpenLinksInBrowser", "OpenLinksInBrowser", "OpenLinksInBrowser", null, c => c.OpenLinksInBrowser),
            ["control.Orientation"] = new("control.Orientation", "Orientation", "Orientation", EnumChoices("Orientation"), c => c.Orientation),
            ["control.Orientation.AddComboRow"] = new("control.Orientation.AddComboRow", "Orientation", "Orientation",
                Enumerable.Reverse(EnumChoices("Orientation")).ToArray(), c => c.Orientation),
            ["control.Padding"] = new("control.Padding", "Padding", "Padding", null, c => c.Padding),
            ["control.ParseOnComma"] = new("control.ParseOnComma", "ParseOnComma", "ParseOnComma", null, c => c.ParseOnComma),
            ["control.Password"] = new("control.Password", "Password", "Password", null, c => c.Password),
            ["control.PdfResourceName"] = new("control.PdfResourceName", "PdfResourceName", "ResourceName", null, c => c.PdfResourceName),
            ["control.PdfShowDownloadButton"] = new("control.PdfShowDownloadButton", "PdfShowDownloadButton", "ShowDownloadButton", null, c => c.PdfShowDownloadButton),
            ["control.PdfShowToolbar"] = new("control.PdfShowToolbar", "PdfShowToolbar", "ShowToolbar", null, c => c.PdfShowToolbar),
            ["control.PdfZoom"] = new("control.PdfZoom", "PdfZoom", "Zoom", null, c => c.PdfZoom),
            ["control.PdfZoomMode"] = new("control.PdfZoomMode", "PdfZoomMode", "ZoomMode", EnumChoices("PDFZoomMode"), c => c.PdfZoomMode),
            ["control.PlaceholderText"] = new("control.PlaceholderText", "PlaceholderText", "PlaceholderText", null, c => c.PlaceholderText),
            ["control.PlaceholderText.Placeholder"] = new("control.PlaceholderText.Placeholder", "PlaceholderText", "Placeholder", null, c => c.PlaceholderText),
            ["control.PreserveScrollPosition"] = new("control.PreserveScrollPosition", "PreserveScrollPosition", "PreserveScrollPosition", null, c => c.PreserveScrollPosition),
            ["control.PreserveSelectionOnEmptyClick"] = new("control.PreserveSelectionOnEmptyClick", "PreserveSelectionOnEmptyClick", "PreserveSelectionOnEmptyClick", null, c => c.PreserveSelectionOnEmptyClick),
            ["control.ReadOnly"] = new("control.ReadOnly", "ReadOnly", "ReadOnly", null, c => c.ReadOnly),
            ["control.RowHeight"] = new("control.RowHeight", "RowHeight", "RowHeight", null, c => c.RowHeight),
            ["control.RowSpacing"] = new("control.RowSpacing", "RowSpacing", "RowSpacing", null, c => c.RowSpacing),
            ["control.Scope"] = new("control.Scope", "Scope", "Scope", ["Public", "Protected", "Private"], c => c.Scope),
            ["control.SelectedDate"] = new("control.SelectedDate", "SelectedDate", "SelectedDate", null, c => c.SelectedDate),
            ["control.SelectedPanelIndex"] = new("control.SelectedPanelIndex", "SelectedPanelIndex", "SelectedPanelIndex", null, c => c.SelectedPanelIndex),
            ["control.SelectedRowIndex"] = new("control.SelectedRowIndex", "SelectedRowIndex", "SelectedIndex", null, c => c.SelectedRowIndex),
            ["control.SelectedTabIndex"] = new("control.SelectedTabIndex", "SelectedTabIndex", "SelectedTabIndex", null, c => c.SelectedTabIndex),
            ["control.SelectionEnabled"] = new("control.SelectionEnabled", "SelectionEnabled", "SelectionEnabled", null, c => c.SelectionEnabled),
            ["control.SelectionMode"] = new("control.SelectionMode", "SelectionMode", "SelectionMode", EnumChoices("SelectionMode"), c => c.SelectionMode),
            ["control.ShapeBorderThickness"] = new("control.ShapeBorderThickness", "ShapeBorderThickness", "BorderThickness", null, c => c.ShapeBorderThickness),
            ["control.ShapeCornerRadius"] = new("control.ShapeCornerRadius", "ShapeCornerRadius", "CornerRadius", null, c => c.ShapeCornerRadius),
            ["control.ShapeType"] = new("control.ShapeType", "ShapeType", "ShapeType", null, c => c.ShapeType),
            ["control.ShowAlpha"] = new("control.ShowAlpha", "ShowAlpha", "ShowAlpha", null, c => c.ShowAlpha),
            ["control.ShowCaption"] = new("control.ShowCaption", "ShowCaption", "ShowCaption", null, c => c.ShowCaption),
            ["control.ShowCloseButtons"] = new("control.ShowCloseButtons", "ShowCloseButtons", "ShowCloseButtons", null, c => c.ShowCloseButtons),
            ["control.ShowGrid"] = new("control.ShowGrid", "ShowGrid", "ShowGrid", null, c => c.ShowGrid),
            ["control.ShowLegend"] = new("control.ShowLegend", "ShowLegend", "ShowLegend", null, c => c.ShowLegend),
            ["control.ShowTooltips"] = new("control.ShowTooltips", "ShowTooltips", "ShowTooltips", null, c => c.ShowTooltips),
            ["control.ShowValues"] = new("control.ShowValues", "ShowValues", "ShowValues", null, c => c.ShowValues),
            ["control.ShowsPreview"] = new("control.ShowsPreview", "ShowsPreview", "ShowsPreview", null, c => c.ShowsPreview),
            ["control.SnapToTicks"] = new("control.SnapToTicks", "SnapToTicks", "SnapToTicks", null, c => c.SnapToTicks),
            ["control.Sorted"] = new("control.Sorted", "Sorted", "Sorted", null, c => c.Sorted),
            ["control.Source"] = new("control.Source", "Source", "Source", null, c => c.Source),
            ["control.SpinnerActive"] = new("control.SpinnerActive", "SpinnerActive", "Active", null, c => c.SpinnerActive),
            ["control.StartsAutomatically"] = new("control.StartsAutomatically", "StartsAutomatically", "Auto Start", null, c => c.StartsAutomatically),
            ["control.Stretch"] = new("control.Stretch", "Stretch", "Stretch", EnumChoices("ImageStretch"), c => c.Stretch),
            ["control.StretchDirection"] = new("control.StretchDirection", "StretchDirection", "StretchDirection", EnumChoices("ImageStretchDirection"), c => c.StretchDirection),
            ["control.SuggestionMinimumLength"] = new("control.SuggestionMinimumLength", "SuggestionMinimumLength", "Suggestion Minimum Length", null, c => c.SuggestionMinimumLength),
            ["control.SymbolPosition"] = new("control.SymbolPosition", "SymbolPosition", "Symbol Position", EnumChoices("SymbolPosition"), c => c.SymbolPosition),
            ["control.TabFontSize"] = new("control.TabFontSize", "TabFontSize", "TabFontSize", null, c => c.TabFontSize),
            ["control.TabOverflowMode"] = new("control.TabOverflowMode", "TabOverflowMode", "TabOverflowMode", EnumChoices("TabOverflowMode"), c => c.TabOverflowMode),
            ["control.TabStop"] = new("control.TabStop", "TabStop", "TabStop", null, c => c.TabStop),
            ["control.TagsHaveCloseButton"] = new("control.TagsHaveCloseButton", "TagsHaveCloseButton", "TagsHaveCloseButton", null, c => c.TagsHaveCloseButton),
            ["control.Pressed"] = new("control.Pressed", "Pressed", "Pressed", null, c => c.Pressed),
            ["control.IconAsset"] = new("control.IconAsset", "IconAsset", "Image Asset", null, c => c.IconAsset),
            ["control.IconSize"] = new("control.IconSize", "IconSize", "Icon Size", null, c => c.IconSize),
            ["control.Text"] = new("control.Text", "Text", "Text", null, c => c.Text),
            ["control.TextAlign"] = new("control.TextAlign", "TextAlign", "TextAlign", EnumSubset("TextAlignment", "Left", "Centre", "Right"), c => c.TextAlign),
            ["control.TextAlignment"] = new("control.TextAlignment", "TextAlignment", "TextAlignment", EnumSubset("TextAlignment", "Left", "Centre", "Right"), c => c.TextAlignment),
            ["control.Thickness"] = new("control.Thickness", "Thickness", "Thickness", null, c => c.Thickness),
            ["control.TickFrequency"] = new("control.TickFrequency", "TickFrequency", "TickFrequency", null, c => c.TickFrequency),
            ["control.TickPlacement"] = new("control.TickPlacement", "TickPlacement", "TickPlacement", EnumChoices("TickPlacement"), c => c.TickPlacement),
            ["control.TimerInterval"] = new("control.TimerInterval", "TimerInterval", "Interval", null, c => c.TimerInterval),
            ["control.ToolTip"] = new("control.ToolTip", "ToolTip", "ToolTip", null, c => c.ToolTip),
            ["control.Underline"] = new("control.Underline", "Underline", "Underline", null, c => c.Underline),
            ["control.Url"] = new("control.Url", "Url", "URL", null, c => c.Url),
            ["control.Use24HourClock"] = new("control.Use24HourClock", "Use24HourClock", "Use24HourClock", null, c => c.Use24HourClock),
            ["control.UseGroupingSeparators"] = new("control.UseGroupingSeparators", "UseGroupingSeparators", "UseGroupingSeparators", null, c => c.UseGroupingSeparators),
            ["control.UseSeconds"] = new("control.UseSeconds", "UseSeconds", "UseSeconds", null, c => c.UseSeconds),
            ["control.UseThemeColours"] = new("control.UseThemeColours", "UseThemeColours", "UseThemeColours", null, c => c.UseThemeColours),
            ["control.UserAgent"] = new("control.UserAgent", "UserAgent", "UserAgent", null, c => c.UserAgent),
            ["control.UserStyleSheet"] = new("control.UserStyleSheet", "UserStyleSheet", "UserStyleSheet", null, c => c.UserStyleSheet),
            ["control.VerticalTextAlignment"] = new("control.VerticalTextAlignment", "VerticalTextAlignment", "VerticalTextAlignment", EnumSubset("TextAlignment", "Top", "Middle", "Bottom"), c => c.VerticalTextAlignment),
            ["control.Visible"] = new("control.Visible", "Visible", "Visible", null, c => c.Visible),
            ["control.Watermark"] = new("control.Watermark", "Watermark", "Watermark", null, c => c.Watermark),
            ["control.Width"] = new("control.Width", "Width", "Width", null, c => c.Width),
            ["control.WrapText"] = new("control.WrapText", "WrapText", "WrapText", null, c => c.WrapText),
            ["control.X"] = new("control.X", "X", "Left", null, c => c.X),
            ["control.Y"] = new("control.Y", "Y", "Top", null, c => c.Y),
            ["document.DesignerContainerClipContents"] = new("document.DesignerContainerClipContents", "DesignerContainerClipContents", "ClipContents", null, null),
            ["document.DesignerMenuBar"] = new("document.DesignerMenuBar", "DesignerMenuBar", "MenuBar", null, null),
            ["document.DesignerToolbar"] = new("document.DesignerToolbar", "DesignerToolbar", "Toolbar", null, null),
            ["document.DesignerWindowFullScreen"] = new("document.DesignerWindowFullScreen", "DesignerWindowFullScreen", "FullScreen", null, null),
            ["document.DesignerWindowHasBackgroundColour"] = new("document.DesignerWindowHasBackgroundColour", "DesignerWindowHasBackgroundColour", "HasBackgroundColour", null, null),
            ["document.DesignerWindowHasCloseButton"] = new("document.DesignerWindowHasCloseButton", "DesignerWindowHasCloseButton", "HasCloseButton", null, null),
            ["document.DesignerWindowHasResizeButton"] = new("document.DesignerWindowHasResizeButton", "DesignerWindowHasResizeButton", "HasResizeButton", null, null),
            ["document.DesignerWindowHeight"] = new("document.DesignerWindowHeight", "DesignerWindowHeight", "Height", null, null),
            ["document.DesignerWindowLeft"] = new("document.DesignerWindowLeft", "DesignerWindowLeft", "Left", null, null),
            ["document.DesignerWindowMaximisable"] = new("document.DesignerWindowMaximisable", "DesignerWindowMaximisable", "Maximisable", null, null),
            ["document.DesignerWindowMinimisable"] = new("document.DesignerWindowMinimisable", "DesignerWindowMinimisable", "Minimisable", null, null),
            ["document.DesignerWindowOpacity"] = new("document.DesignerWindowOpacity", "DesignerWindowOpacity", "Opacity", null, null),
            ["document.DesignerWindowResizeable"] = new("document.DesignerWindowResizeable", "DesignerWindowResizeable", "Resizeable", null, null),
            ["document.DesignerWindowStayInFront"] = new("document.DesignerWindowStayInFront", "DesignerWindowStayInFront", "StayInFront", null, null),
            ["document.DesignerWindowTitle"] = new("document.DesignerWindowTitle", "DesignerWindowTitle", "Title", null, null),
            ["document.DesignerWindowTitleBarVisible"] = new("document.DesignerWindowTitleBarVisible", "DesignerWindowTitleBarVisible", "TitleBarVisible", null, null),
            ["document.DesignerWindowTop"] = new("document.DesignerWindowTop", "DesignerWindowTop", "Top", null, null),
            ["document.DesignerWindowTransparentBackground"] = new("document.DesignerWindowTransparentBackground", "DesignerWindowTransparentBackground", "TransparentBackground", null, null),
            ["document.DesignerWindowWidth"] = new("document.DesignerWindowWidth", "DesignerWindowWidth", "Width", null, null),
            ["control.VideoStretch"] = new("control.VideoStretch", "VideoStretch", "Stretch", null, c => c.VideoStretch),
            ["control.VideoVolume"] = new("control.VideoVolume", "VideoVolume", "Volume", null, c => c.VideoVolume),
            ["control.VideoMuted"] = new("control.VideoMuted", "VideoMuted", "Muted", null, c => c.VideoMuted),
            ["control.VideoLoop"] = new("control.VideoLoop", "VideoLoop", "Loop", null, c => c.VideoLoop),
            ["control.VideoShowControls"] = new("control.VideoShowControls", "VideoShowControls", "ShowControls", null, c => c.VideoShowControls),
            ["control.VideoAutoPlay"] = new("control.VideoAutoPlay", "VideoAutoPlay", "AutoPlay", null, c => c.VideoAutoPlay),
            ["control.VideoResourceName"] = new("control.VideoResourceName", "VideoResourceName", "ResourceName", null, c => c.VideoResourceName),
            ["control.GaugeCaption"] = new("control.GaugeCaption", "GaugeCaption", "Caption", null, c => c.GaugeCaption),
            ["control.GaugeValueText"] = new("control.GaugeValueText", "GaugeValueText", "ValueText", null, c => c.GaugeValueText),
            ["control.GaugeShowValue"] = new("control.GaugeShowValue", "GaugeShowValue", "ShowValue", null, c => c.GaugeShowValue),
            ["control.GaugeThickness"] = new("control.GaugeThickness", "GaugeThickness", "Thickness", null, c => c.GaugeThickness),
            ["control.MeterSegmented"] = new("control.MeterSegmented", "MeterSegmented", "Segmented", null, c => c.MeterSegmented),
            ["control.MeterLabelPosition"] = new("control.MeterLabelPosition", "MeterLabelPosition", "LabelPosition", null, c => c.MeterLabelPosition),
            ["control.GaugeThresholds"] = new("control.GaugeThresholds", "GaugeThresholds", "Thresholds", null, c => c.GaugeThresholds),
            ["control.GaugeSweepAngle"] = new("control.GaugeSweepAngle", "GaugeSweepAngle", "SweepAngle", null, c => c.GaugeSweepAngle),
            ["control.GaugeStartAngle"] = new("control.GaugeStartAngle", "GaugeStartAngle", "StartAngle", null, c => c.GaugeStartAngle)
        };

    /// <summary>
    /// Copies the values into a new array on every read. Callers therefore get a snapshot that
    /// cannot change the table, and each read allocates, so a loop should read it once. Dictionary
    /// does not promise to return values in insertion order, so code that needs a stable display
    /// order should sort the result rather than rely on the order of the initializer. Keys that
    /// share a member, such as control.PlaceholderText and control.PlaceholderText.Placeholder,
    /// both appear here as separate entries.
    /// </summary>
    internal static IReadOnlyCollection<InspectorField> All => Fields.Values.ToArray();

    /// <summary>
    /// Returns the given names exactly as passed, in the caller's order rather than the registry's,
    /// after confirming that each is a member of the registry enum named by type. The table uses it
    /// where only part of an enum is offered, such as TextAlignment limited to Left, Centre and
    /// Right for TextAlign, or to Top, Middle and Bottom for VerticalTextAlignment. An empty list
    /// passes the check and yields an empty array.
    /// </summary>
    private static string[] EnumSubset(string type, params string[] supported)
    {
        // Fetching the full member list also confirms the enum type exists. An unknown type throws
        // from EnumChoices with that method's message before the subset is examined at all.
        var all = EnumChoices(type);
        // Matching is ordinal and case-sensitive, unlike the table's keys, so 'centre' fails
        // against a member spelled 'Centre'. Any stops at the first name with no match. For
        // ImageAlignment, all nine listed names must exist in the registry, or the whole table
        // fails to build. Duplicate names in the list are not rejected and would be returned
        // twice.
        if (supported.Any(name => !Array.Exists(all, choice => string.Equals(choice, name, StringComparison.Ordinal))))
        {
            // The message names the enum type but not the offending member, so finding the bad
            // name means comparing the call site's list against the registry by hand. Because this
            // runs while the static table is built, callers see it wrapped in a
            // TypeInitializationException.
            throw new InvalidOperationException($"Inspector subset contains an unknown '{type}' member.");
        }
        // Returns the caller's own params array, not a copy. Each call site builds a fresh array
        // for its arguments, so no two table entries share one.
        return supported;
    }

    /// <summary>
    /// Maps each registry member to its Name in the order the registry yields them, building a new
    /// array on each call. control.Stretch and control.BackdropStretch, both built from
    /// ImageStretch, therefore hold separate arrays. control.Orientation.AddComboRow passes its
    /// result through Enumerable.Reverse and ToArray, which leave the source alone and produce a
    /// new array in the opposite order. Registry members [A, B] become [B, A] for that entry, while
    /// control.Orientation keeps [A, B]. A type absent from the registry throws instead of
    /// producing an empty choice list.
    /// </summary>
    private static string[] EnumChoices(string type) =>
        BuiltInEnumRegistry.TryGetMembers(type, out var members)
            ? members.Select(member => member.Name).ToArray()
            : throw new InvalidOperationException($"Inspector enum '{type}' is missing from the compiler catalogue.");

    /// <summary>
    /// Looks the id up with the table's case-insensitive comparer. On a miss it returns false, and
    /// field holds its default value. The null-forgiving operator only silences the nullable
    /// warning, so callers must check the return value before using field. A null id makes the
    /// dictionary throw ArgumentNullException rather than return false.
    /// </summary>
    internal static bool TryGet(string id, out InspectorField field) => Fields.TryGetValue(id, out field!);

    /// <summary>
    /// For callers that treat an unregistered id as an error: unlike TryGet, a miss here throws
    /// with the requested id in the message instead of returning a default. Lookup ignores case, so
    /// Get("CONTROL.WIDTH") returns the control.Width entry.
    /// </summary>
    internal static InspectorField Get(string id)
    {
        // A single TryGetValue both tests for the key and fetches its entry, which saves the
        // second hash lookup that ContainsKey followed by the indexer would need.
        if (!Fields.TryGetValue(id, out var field))
        {
            // The method throws InvalidOperationException rather than the KeyNotFoundException
            // that the dictionary's indexer would raise. Callers catching KeyNotFoundException
            // will therefore not catch a miss here.
            throw new InvalidOperationException($"No inspector binding metadata is registered for '{id}'.");
        }
        return field;
    }
}
