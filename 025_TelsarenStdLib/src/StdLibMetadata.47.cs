using System;
using System.Collections.Immutable;
using System.Threading;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Built on the first read of Value, not when the class is initialised. The constructor without
    /// a mode defaults to ExecutionAndPublication, so this catalog is built once and thread-safely
    /// like the others. CreateMobileCatalog is bound as a method group taking no arguments, while
    /// the other factories below are lambdas passing null.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> MobileCatalogValue = new(CreateMobileCatalog);
    private static readonly object _lock = new();
    /// <summary>
    /// ExecutionAndPublication lets only one thread run the factory, while concurrent readers block
    /// until it finishes. Every caller then sees the same catalog instance. If the factory throws,
    /// Lazy caches that exception and rethrows it on every later read of Value, so a failed build
    /// is never retried for the life of the process.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> ApplicationCatalogValue =
        new(() => CreateApplicationCatalog(null), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// The automation catalog has its own Lazy. Reading it never builds the application catalog or
    /// any other target, and each target pays its build cost only when first used.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> AutomationCatalogValue =
        new(() => CreateAutomationCatalog(null), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// The worker catalog is built with a null argument, the same as the other fixed targets. Its
    /// instance is cached separately from the rest.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> WorkerCatalogValue =
        new(() => CreateWorkerCatalog(null), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// This and LegacyWebDrawingCatalogValue call the same factory and differ only in the boolean:
    /// false here, true for legacy web drawing. They are two independent instances, so building one
    /// never builds or reuses the other.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> WebCatalogValue =
        new(() => CreateWebCatalog(null, false), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Passing true selects the legacy web drawing catalog. Keep this flag in step with the field
    /// name, because swapping the two booleans would silently give each field the other's catalog.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> LegacyWebDrawingCatalogValue =
        new(() => CreateWebCatalog(null, true), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// The web canvas client catalog comes from its own factory rather than CreateWebCatalog, so
    /// neither web flag applies to it.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> WebCanvasClientCatalogValue =
        new(() => CreateWebCanvasClientCatalog(null), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// The studio scripting catalog is built lazily and cached once, like the other targets.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> StudioScriptStdLibCatalogValue =
        new(() => CreateStudioScriptCatalog(null), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Each entry is one (TypeName, PropertyName) pair naming a property that scripts may set.
    /// Names are plain strings, so a misspelt type or property compiles fine and simply never
    /// matches anything.
    /// </summary>
    private static readonly (string TypeName, string PropertyName)[] WritableProperties =
    {
        ("TextField", "SelectionBackground"), ("TextField", "SelectionText"),
        ("TextField", "HasSelectionBackground"), ("TextField", "HasSelectionText"),
        ("TextArea", "SelectionBackground"), ("TextArea", "SelectionText"),
        ("TextArea", "HasSelectionBackground"), ("TextArea", "HasSelectionText"),
        ("SearchField", "SelectionBackground"), ("SearchField", "SelectionText"),
        ("SearchField", "HasSelectionBackground"), ("SearchField", "HasSelectionText"),
        ("NumericTextField", "SelectionBackground"), ("NumericTextField", "SelectionText"),
        ("NumericTextField", "HasSelectionBackground"), ("NumericTextField", "HasSelectionText"),
        ("TagField", "SelectionBackground"), ("TagField", "SelectionText"),
        ("TagField", "HasSelectionBackground"),
        ("TagField", "HasSelectionText"),
        ("Clipboard", "Text"), ("Clipboard", "Picture"),
        ("DesktopApplication", "MenuBar"),
        ("TrayIcon", "Icon"), ("TrayIcon", "LightModeIcon"), ("TrayIcon", "DarkModeIcon"),
        ("TrayIcon", "TemplateIcon"), ("TrayIcon", "Menu"), ("TrayIcon", "ToolTip"),
        ("Window", "Title"), ("Window", "BackgroundColour"), ("Window", "HasBackgroundColour"), ("Window", "TransparentBackground"),
        ("Window", "Width"), ("Window", "Height"), ("Window", "MinimumWidth"), ("Window", "MinimumHeight"),
        ("Window", "MaximumWidth"), ("Window", "MaximumHeight"), ("Window", "Left"), ("Window", "Top"),
        ("Window", "Resizeable"), ("Window", "HasResizeButton"), ("Window", "HasCloseButton"), ("Window", "Minimisable"),
        ("Window", "Maximisable"), ("Window", "FullScreen"), ("Window", "StayInFront"), ("Window", "TitleBarVisible"),
        ("Window", "MenuBar"), ("Window", "Toolbar"), ("Window", "Mask"), ("Window", "Opacity"),
        ("Toolbar", "Visible"), ("Toolbar", "Density"), ("Toolbar", "LabelPosition"), ("Toolbar", "OverflowButtonVisibility"),
        ("ToolbarItem", "Name"), ("ToolbarItem", "Visible"), ("ToolbarItem", "Tag"), ("ToolbarItem", "Text"),
        ("ToolbarItem", "Enabled"), ("ToolbarItem", "Tooltip"),
        ("ToolbarActionItem", "Icon"), ("ToolbarActionItem", "Symbol"), ("ToolbarActionItem", "Overflow"),
        ("ToolbarActionItem", "OverflowPriority"), ("ToolbarToggleButton", "Pressed"), ("ToolbarMenuButton", "Menu"),
        ("ToolbarSplitButton", "Menu"), ("ToolbarFixedSpace", "Width"),
        ("Control", "Name"), ("Control", "Tag"), ("Control", "Left"), ("Control", "Top"), ("Control", "Width"),
        ("Control", "Height"), ("Control", "Enabled"), ("Control", "Visible"), ("Control", "TabIndex"),
        ("Control", "TabStop"), ("Control", "Opacity"), ("Control", "ToolTip"), ("Control", "FontSize"),
        ("Control", "Bold"), ("Control", "Italic"), ("Control", "FontName"), ("Control", "LockLeft"),
        ("Control", "LockTop"), ("Control", "LockRight"), ("Control", "LockBottom"), ("Control", "MouseCursor"),
        ("Button", "Text"), ("Button", "Icon"), ("Button", "Symbol"), ("Button", "SymbolPosition"),
        ("Button", "TextAlign"), ("Button", "BackgroundColour"), ("Button", "HasBackgroundColour"),
        ("Button", "TextColour"), ("Button", "HasTextColour"), ("Button", "CornerRadius"),
        ("Button", "HasCornerRadius"), ("Button", "IsDefault"), ("Button", "IsCancel"),
        ("Label", "Text"), ("Label", "Multiline"), ("Label", "Ellipsis"), ("Label", "TextAlignment"),
        ("Label", "VerticalTextAlignment"), ("Label", "TextColour"),
        ("Label", "HasTextColour"), ("Label", "Underline"), ("Link", "Text"),
        ("Link", "TextColour"), ("Link", "HasTextColour"), ("Link", "URL"),
        ("TextField", "Text"), ("TextField", "PlaceholderText"), ("TextField", "ReadOnly"),
        ("TextField", "MaximumCharactersAllowed"), ("TextField", "Password"), ("TextField", "HasPasswordRevealButton"),
        ("TextField", "ShowPasswordLabel"), ("TextField", "HidePasswordLabel"), ("TextField", "InputMask"), ("TextField", "TextAlignment"),
        ("TextField", "TextColour"), ("TextField", "HasTextColour"), ("TextField", "BackgroundColour"), ("TextField", "HasBackgroundColour"),
        ("TextField", "CharacterCase"), ("TextField", "SelectionStart"), ("TextField", "SelectionLength"),
        ("TextField", "SelectedText"), ("NumericTextField", "Value"), ("NumericTextField", "Minimum"),
        ("NumericTextField", "Maximum"), ("NumericTextField", "Increment"), ("NumericTextField", "DecimalPlaces"),
        ("NumericTextField", "UseGroupingSeparators"), ("NumericTextField", "HasUpDownButtons"),
        ("NumericTextField", "PlaceholderText"), ("NumericTextField", "ReadOnly"), ("NumericTextField", "TextAlignment"),
        ("NumericTextField", "TextColour"), ("NumericTextField", "HasTextColour"),
        ("TextArea", "Text"), ("TextArea", "AcceptTabs"), ("TextArea", "PlaceholderText"),
        ("TextArea", "ReadOnly"), ("TextArea", "MaximumCharactersAllowed"), ("TextArea", "TextAlignment"),
        ("TextArea", "VerticalTextAlignment"), ("TextArea", "TextColour"), ("TextArea", "HasTextColour"),
        ("TextArea", "BackgroundColour"), ("TextArea", "HasBackgroundColour"),
        ("TextArea", "WrapText"), ("TextArea", "SelectionStart"), ("TextArea", "SelectionLength"), ("TextArea", "SelectedText"),
        ("CheckBox", "Text"), ("CheckBox", "Checked"),
        ("RadioButton", "Text"), ("RadioButton", "Checked"), ("RadioButton", "GroupName"),
        ("ComboBox", "Text"), ("ComboBox", "Placeholder"),
        ("ComboBox", "SelectedRowIndex"), ("ComboBox", "SelectedIndex"), ("ComboBox", "AutoComplete"),
        ("ComboBox", "Sorted"), ("ComboBox", "ReadOnly"), ("PopupMenu", "SelectedRowIndex"),
        ("RadioButtonGroup", "SelectedRowIndex"),
        ("RadioButtonGroup", "RowHeight"), ("RadioButtonGroup", "RowSpacing"), ("RadioButtonGroup", "Orientation"),
        ("Canvas", "AllowFocus"), ("Canvas", "AllowFocusRing"),
        ("GameCanvas", "BackColour"), ("GameCanvas", "FrameRate"), ("GameCanvas", "CameraX"), ("GameCanvas", "CameraY"),
        ("CollisionMask", "ScaleX"), ("CollisionMask", "ScaleY"), ("CollisionMask", "X"), ("CollisionMask", "Y"),
        ("TileLayer", "X"), ("TileLayer", "Y"), ("TileLayer", "Layer"), ("TileLayer", "Visible"),
        ("TileLayer", "Opacity"), ("TileLayer", "Projection"),
        ("Sprite", "X"), ("Sprite", "Y"), ("Sprite", "VelocityX"), ("Sprite", "VelocityY"),
        ("Sprite", "Rotation"), ("Sprite", "ScaleX"), ("Sprite", "ScaleY"), ("Sprite", "Visible"),
        ("Sprite", "Opacity"), ("Sprite", "Layer"), ("Sprite", "FlipX"), ("Sprite", "FlipY"),
        ("Sprite", "OriginX"), ("Sprite", "OriginY"), ("Sprite", "CollisionEnabled"),
        ("Sprite", "CollidesWithBoundary"), ("Sprite", "CollisionGroup"), ("Sprite", "Frame"),
        ("Sprite", "Name"), ("Sprite", "Tag"), ("ProgressBar", "Value"),
        ("ProgressBar", "Minimum"), ("ProgressBar", "Maximum"), ("ProgressBar", "Indeterminate"),
        ("ProgressBar", "BackgroundColour"), ("ProgressBar", "FillColour"),
        ("Separator", "Orientation"), ("Separator", "Thickness"), ("Splitter", "Orientation"), ("Splitter", "Position"), ("Splitter", "Thickness"), ("Splitter", "MinimumBeforeArea"),
        ("Splitter", "MinimumAfterArea"), ("Splitter", "ShowsPreview"), ("Splitter", "DragIncrement"), ("Spinner", "Active"), ("Spinner", "Colour"),
        ("Slider", "Value"), ("Slider", "Minimum"), ("Slider", "Maximum"), ("Slider", "TickFrequency"),
        ("Slider", "TickPlacement"), ("Slider", "Orientation"), ("Slider", "SnapToTicks"),
        ("DateTimePicker", "SelectedDate"), ("DateTimePicker", "Locale"), ("DateTimePicker", "Watermark"), ("DateTimePicker", "DisplayDateStart"),
        ("DateTimePicker", "DisplayDateEnd"), ("Calendar", "SelectedDate"), ("Calendar", "DisplayDate"),
        ("Calendar", "DisplayDateStart"), ("Calendar", "DisplayDateEnd"), ("Calendar", "Locale"), ("Calendar", "FirstDayOfWeek"),
        ("Calendar", "IsTodayHighlighted"), ("Calendar", "ViewMode"), ("Calendar", "ShowWeekends"), ("Calendar", "WorkDayStartHour"), ("Calendar", "WorkDayEndHour"), ("Calendar", "TimeSlotMinutes"), ("Calendar", "ShowTimeIndicator"),
        ("CalendarItem", "Title"), ("CalendarItem", "StartDate"), ("CalendarItem", "EndDate"), ("CalendarItem", "AllDay"),
        ("CalendarItem", "Colour"), ("CalendarItem", "TextColour"), ("CalendarItem", "Tag"), ("TimePicker", "SelectedTime"),
        ("TimePicker", "Hour"), ("TimePicker", "Minute"), ("TimePicker", "Second"), ("TimePicker", "UseSeconds"),
        ("TimePicker", "Use24HourClock"), ("TimePicker", "MinuteIncrement"), ("ColourPicker", "SelectedColour"),
        ("ColourPicker", "ShowAlpha"), ("ColourPicker", "SelectedView"), ("ColourPicker", "Palette"), ("ContainerControl", "BackgroundColour"),
        ("ContainerControl", "ClipContents"), ("ScrollBox", "ContentWidth"), ("ScrollBox", "ContentHeight"), ("ScrollBox", "ScrollX"),
        ("ScrollBox", "ScrollY"), ("ScrollBox", "HasHorizontalScrollbar"), ("ScrollBox", "HasVerticalScrollbar"),
        ("ScrollBox", "HideUnneededScrollbars"), ("ScrollBox", "BackgroundColour"), ("GroupBox", "Caption"),
        ("GroupBox", "ShowCaption"), ("GroupBox", "ClipContents"), ("GroupBox", "BorderColour"),
        ("GroupBox", "HasBorderColour"), ("GroupBox", "BorderThickness"), ("GroupBox", "CornerRadius"),
        ("GroupBox", "CaptionColour"), ("GroupBox", "HasCaptionColour"), ("TabPanel", "SelectedTabIndex"),
        ("TabPanel", "TabFontSize"), ("TabPanel", "TabOverflowMode"), ("TabPanel", "ShowCloseButtons"),
        ("TabPanel", "AllowTabReordering"), ("TabPanel", "HasBorder"), ("TabPanel", "BorderThickness"), ("TabPanel", "BorderColour"), ("PagePanel", "SelectedPanelIndex"),
        ("ListBox", "ColumnCount"), ("ListBox", "ColumnWidths"), ("ListBox", "RowHeight"), ("ListBox", "HeaderHeight"),
        ("ListBox", "SelectedRowIndex"), ("ListBox", "SelectionMode"), ("ListBox", "HasHeaders"), ("ListBox", "HasBorder"),
        ("ListBox", "GridLinesVisible"), ("ListBox", "FrozenColumnCount"), ("ListBox", "ColumnSortable"),
        ("ListBox", "ColumnSortCycleToNone"), ("ListBox", "AllowColumnReorder"), ("ListBox", "AllowColumnResize"),
        ("ListBox", "HoverHighlight"), ("ListBox", "HighlightCurrentCell"),
        ("ListBox", "AllowDragReorder"), ("ListBox", "PreserveSelectionOnEmptyClick"),
        ("ListBox", "ScrollX"), ("ListBox", "ScrollY"), ("ListBox", "TopVisibleRowIndex"),
        ("ListBox", "HasHorizontalScrollbar"), ("ListBox", "HasVerticalScrollbar"), ("ListBox", "HideUnneededScrollbars"),
        ("TreeViewNode", "Text"), ("TreeViewNode", "Icon"), ("TreeViewNode", "Tag"), ("TreeViewNode", "IsExpanded"), ("TreeViewNode", "IsEditable"),
        ("TreeView", "SelectedNode"), ("TreeView", "SelectionMode"), ("TreeView", "RowHeight"), ("TreeView", "AllowDragReorder"),
        ("SearchField", "Text"), ("SearchField", "PlaceholderText"), ("SearchField", "ReadOnly"),
        ("SearchField", "HasClearButton"), ("SearchField", "MaximumCharactersAllowed"), ("SearchField", "TextAlignment"),
        ("SearchField", "TextColour"), ("SearchField", "HasTextColour"), ("SearchField", "SelectionStart"),
        ("SearchField", "SelectionLength"), ("SearchField", "SelectedText"),
        ("TagField", "Text"), ("TagField", "PlaceholderText"), ("TagField", "ReadOnly"), ("TagField", "Multiline"),
        ("TagField", "TagsHaveCloseButton"), ("TagField", "ParseOnComma"), ("TagField", "AllowDuplicates"),
        ("TagField", "MaximumTags"), ("TagField", "SuggestionMinimumLength"), ("TagField", "TagBackgroundColour"),
        ("TagField", "TagTextColour"),
        ("ImageViewer", "Image"), ("ImageViewer", "Stretch"), ("ImageViewer", "StretchDirection"), ("ImageViewer", "ImageAlignment"),
        ("ImageViewer", "HasBorder"), ("Canvas", "Backdrop"), ("Canvas", "BackdropStretch"),
        ("MarkdownViewer", "MarkdownText"),
        ("MarkdownViewer", "BasePath"), ("MarkdownViewer", "MaximumImageDownloadSize"), ("MarkdownViewer", "MarkdownStyleName"), ("MarkdownViewer", "CodeFontName"), ("MarkdownViewer", "AllowRawHTML"),
        ("MarkdownViewer", "OpenLinksInBrowser"), ("MarkdownViewer", "PreserveScrollPosition"), ("MarkdownViewer", "SelectionEnabled"),
        ("MarkdownViewer", "WrapText"), ("MarkdownViewer", "HasBorder"),
        ("MarkdownViewer", "Padding"), ("MarkdownViewer", "BorderThickness"), ("MarkdownViewer", "CornerRadius"),
        ("MarkdownViewer", "ScrollX"), ("MarkdownViewer", "ScrollY"), ("MarkdownViewer", "BaseFontSize"), ("MarkdownViewer", "LineSpacing"),
        ("MarkdownViewer", "Heading1Scale"), ("MarkdownViewer", "Heading2Scale"), ("MarkdownViewer", "Heading3Scale"),
        ("MarkdownViewer", "Heading4Scale"), ("MarkdownViewer", "CodeFontSize"), ("MarkdownViewer", "BackgroundColour"), ("MarkdownViewer", "BorderColour"),
        ("MarkdownViewer", "TextColour"), ("MarkdownViewer", "HeadingColour"), ("MarkdownViewer", "LinkColour"),
        ("MarkdownViewer", "VisitedLinkColour"), ("MarkdownViewer", "StrongColour"), ("MarkdownViewer", "EmphasisColour"),
        ("MarkdownViewer", "InlineCodeTextColour"), ("MarkdownViewer", "InlineCodeBackgroundColour"),
        ("MarkdownViewer", "CodeBlockBackgroundColour"), ("MarkdownViewer", "CodeBlockBorderColour"), ("MarkdownViewer", "BlockquoteBorderColour"),
        ("MarkdownViewer", "BlockquoteTextColour"), ("MarkdownViewer", "RuleColour"), ("MarkdownViewer", "SelectionColour"), ("HTMLViewer", "Source"),
        ("HTMLViewer", "HTML"), ("HTMLViewer", "BaseURL"), ("HTMLViewer", "UserAgent"), ("HTMLViewer", "UserStyleSheet"), ("HTMLViewer", "BridgeEnabled"),
        ("HTMLViewer", "OpenLinksInBrowser"), ("HTMLViewer", "UseThemeColours"), ("AudioPlayer", "Volume"), ("AudioPlayer", "Pan"),
        ("AudioPlayer", "Position"), ("AudioPlayer", "Loop"), ("Graphics", "DrawingColour"), ("Graphics", "PenSize"),
        ("Graphics", "Opacity"), ("Graphics", "AntiAlias"), ("Graphics", "LineCap"), ("Graphics", "LineJoin"), ("Graphics", "FontName"),
        ("Graphics", "FontSize"), ("Graphics", "Bold"), ("Graphics", "Italic"), ("Graphics", "LineDash"), ("Graphics", "LineDashOffset"),
        ("Graphics", "TextAlignment"), ("Graphics", "VerticalTextAlignment"), ("Graphics", "Underline"), ("Graphics", "Strikethrough"),
        ("Graphics", "CharacterSpacing"), ("Graphics", "ShadowColour"), ("Graphics", "ShadowOffsetX"), ("Graphics", "ShadowOffsetY"), ("Graphics", "ShadowBlur"),
        ("PrinterSetup", "PrinterName"), ("PrinterSetup", "PaperName"), ("PrinterSetup", "PaperWidth"), ("PrinterSetup", "PaperHeight"),
        ("PrinterSetup", "Orientation"), ("PrinterSetup", "LeftMargin"), ("PrinterSetup", "TopMargin"), ("PrinterSetup", "RightMargin"),
        ("PrinterSetup", "BottomMargin"), ("PrinterSetup", "Copies"), ("PrinterSetup", "FirstPage"), ("PrinterSetup", "LastPage"), ("PrintJob", "PageCount"),
        ("MessageDialog", "Title"), ("MessageDialog", "Message"), ("MessageDialog", "Explanation"), ("MessageDialog", "Icon"), ("MessageDialog", "ActionButtonCaption"),
        ("MessageDialog", "CancelButtonCaption"), ("MessageDialog", "AlternateActionButtonCaption"), ("OpenFileDialog", "Title"), ("OpenFileDialog", "InitialFolder"),
        ("OpenFileDialog", "AllowMultiple"), ("SaveFileDialog", "Title"), ("SaveFileDialog", "InitialFolder"), ("SaveFileDialog", "SuggestedFileName"),
        ("SaveFileDialog", "DefaultExtension"), ("SelectFolderDialog", "Title"), ("SelectFolderDialog", "InitialFolder"),
        ("Chart", "Type"), ("Chart", "Title"), ("Chart", "Subtitle"),
        ("Chart", "TitleFontName"), ("Chart", "TitleFontSize"), ("Chart", "LegendFontName"), ("Chart", "LegendFontSize"),
        ("Chart", "BackgroundColour"), ("Chart", "Backdrop"), ("Chart", "BackdropStretch"), ("Chart", "LabelAngle"),
        ("Chart", "ShowLegend"), ("Chart", "ShowGrid"), ("Chart", "ShowValues"), ("Chart", "ShowTooltips"), ("ShapeControl", "Type"), ("ShapeControl", "FillColour"),
        ("ShapeControl", "BorderColour"), ("ShapeControl", "BorderThickness"), ("ShapeControl", "CornerRadius"),
        ("DragData", "AcceptDrop"), ("DragItem", "Text"), ("MenuItem", "Name"), ("MenuItem", "Text"),
        ("MenuItem", "Action"), ("MenuItem", "LocalisationKey"), ("MenuItem", "Enabled"), ("MenuItem", "Visible"),
        ("MenuItem", "Shortcut"), ("MenuItem", "Checked"), ("MenuItem", "Icon"), ("MenuItem", "Symbol"), ("MenuItem", "Role"), ("MenuItem", "Tag")
    };
}
