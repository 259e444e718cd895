/*
 * Holds the designer settings of one control as observable properties that the inspector binds to.
 * Static tables say which settings each built-in type supports, which names an enumerated setting
 * accepts, and what colours or alignments a new control starts with. Type tests compare
 * BaseControlType without regard to case through IsAnyOf, so any spelling the layout holds works.
 * A set of explicit property names records the settings the user chose; loading and
 * default-applying code runs inside RunWithoutDesignerPropertyTracking so its writes are not
 * recorded. The range helpers keep Minimum, Maximum and Value ordered and let undo save and
 * restore them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The designer properties of a control on a window, container or application canvas: identity,
/// placement and the per-type settings the inspector edits and the layout file stores. The other
/// pieces of this class hold the type-specific groups and the change hooks.
/// </summary>
public partial class DesignerControlViewModel
{
    /// <summary>
    /// For each field _x, [ObservableProperty] makes the toolkit generate a public property X that
    /// raises a change notification when its value changes. The initialisers here are the values a
    /// new control starts with.
    /// </summary>
    [ObservableProperty] private DesignerItemKind _itemKind;
    [ObservableProperty] private bool _showsPreview;
    [ObservableProperty] private string _segments = "";
    /// <summary>
    /// Fields with no initialiser start at false, 0 or null. An initialiser such as = true gives a
    /// new control that starting value instead.
    /// </summary>
    [ObservableProperty] private bool _allowColumnReorder = true;
    [ObservableProperty] private bool _allowColumnResize = true;
    [ObservableProperty] private bool _allowDragReorder;
    [ObservableProperty] private bool _allowEmptySelection;
    [ObservableProperty] private bool _allowFocus;
    [ObservableProperty] private bool _allowFocusRing = true;
    [ObservableProperty] private bool _allowRawHTML;
    [ObservableProperty] private bool _allowTabReordering;
    [ObservableProperty] private bool _autoComplete = true;
    /// <summary>
    /// Colours are ARGB packed into a signed int. A hex literal above int.MaxValue needs the
    /// unchecked cast, and any colour with alpha above 0x7F is negative, as the defaults in
    /// DefaultTextColourForType are.
    /// </summary>
    [ObservableProperty] private int _backColour = unchecked((int)0xFF101010);
    [ObservableProperty] private string _backdropImageAsset = "";
    [ObservableProperty] private string _backdropStretch = "";
    [ObservableProperty] private int _backgroundColour;
    [ObservableProperty] private string _baseControlType = "";
    [ObservableProperty] private string _basePath = "";
    [ObservableProperty] private int _borderColour;
    [ObservableProperty] private int _borderThickness;
    [ObservableProperty] private bool _borderVisible;
    /// <summary>
    /// Nullable, unlike most int colour fields here, so null can be told apart from every colour
    /// value, including 0.
    /// </summary>
    [ObservableProperty] private int? _buttonCornerRadius;
    [ObservableProperty] private string _calendarDisplayDate = "";
    [ObservableProperty] private string _calendarDisplayDateEnd = "";
    [ObservableProperty] private string _calendarDisplayDateStart = "";
    [ObservableProperty] private int _calendarFirstDayOfWeek;
    [ObservableProperty] private bool _calendarIsTodayHighlighted;
    [ObservableProperty] private bool _calendarShowTimeIndicator;
    [ObservableProperty] private bool _calendarShowWeekends;
    [ObservableProperty] private int _calendarTimeSlotMinutes;
    [ObservableProperty] private string _calendarViewMode = "";
    [ObservableProperty] private int _calendarWorkDayEndHour;
    [ObservableProperty] private int _calendarWorkDayStartHour;
    [ObservableProperty] private int _captionColour;
    [ObservableProperty] private string _characterCase = "";
    [ObservableProperty] private double _chartLabelAngle;
    [ObservableProperty] private string _chartLegendFontName = "";
    [ObservableProperty] private double _chartLegendFontSize = 11;
    [ObservableProperty] private string _chartSubtitle = "";
    [ObservableProperty] private string _chartTitle = "";
    [ObservableProperty] private string _chartTitleFontName = "";
    [ObservableProperty] private double _chartTitleFontSize = 15;
    [ObservableProperty] private string _chartType = "Bar";
    [ObservableProperty] private bool _clipContents;
    [ObservableProperty] private string _codeFontName = "Menlo, Consolas, monospace";
    [ObservableProperty] private string _colour = "";
    [ObservableProperty] private string _colourPickerPalette = "";
    [ObservableProperty] private string _colourPickerSelectedView = "";
    [ObservableProperty] private int _columnCount;
    [ObservableProperty] private bool _columnSortable;
    [ObservableProperty] private bool _columnSortCycleToNone;
    [ObservableProperty] private string _columnTextAlignments = "";
    [ObservableProperty] private string _columnWidths = "";
    [ObservableProperty] private double _contentHeight;
    [ObservableProperty] private double _contentWidth;
    [ObservableProperty] private string _controlType = "";
    [ObservableProperty] private string _dateTimePickerLocaleIdentifier = "";
    [ObservableProperty] private int _decimalPlaces;
    [ObservableProperty] private string _displayDateEnd = "";
    [ObservableProperty] private string _displayDateStart = "";
    [ObservableProperty] private double _dragIncrement;
    [ObservableProperty] private bool _editOnDoubleClick = true;
    [ObservableProperty] private bool _ellipsis;
    [ObservableProperty] private bool _equalSegmentWidths;
    [ObservableProperty] private int _fillColour;
    [ObservableProperty] private double _frameRate = 60;
    [ObservableProperty] private int _frozenColumnCount;
    [ObservableProperty] private string _gaugeCaption = "";
    [ObservableProperty] private int? _gaugeFillColour;
    [ObservableProperty] private bool _gaugeRoundedEnds = true;
    [ObservableProperty] private bool _gaugeShowValue = true;
    [ObservableProperty] private double _gaugeStartAngle;
    [ObservableProperty] private double _gaugeSweepAngle = 360;
    [ObservableProperty] private int? _gaugeTextColour;
    [ObservableProperty] private double _gaugeThickness = 12;
    [ObservableProperty] private string _gaugeThresholds = "";
    [ObservableProperty] private int? _gaugeTrackColour;
    [ObservableProperty] private string _gaugeValueText = "";
    [ObservableProperty] private int _gridColumn;
    [ObservableProperty] private int _gridColumnSpan;
    [ObservableProperty] private bool _gridLinesVisible;
    [ObservableProperty] private int _gridRow;
    [ObservableProperty] private int _gridRowSpan;
    [ObservableProperty] private bool _hasBackgroundColour;
    [ObservableProperty] private bool _hasBorder;
    [ObservableProperty] private bool _hasClearButton = true;
    [ObservableProperty] private bool _hasExplicitCaptionColour;
    [ObservableProperty] private bool _hasExplicitShapeBorderColour;
    [ObservableProperty] private bool _hasExplicitSpinnerColour;
    [ObservableProperty] private bool _hasExplicitTextColour;
    [ObservableProperty] private bool _hasHeaders = true;
    [ObservableProperty] private bool _hasHorizontalScrollbar;
    [ObservableProperty] private bool _hasPasswordRevealButton;
    [ObservableProperty] private bool _hasTextColour;
    [ObservableProperty] private bool _hasUpDownButtons = true;
    [ObservableProperty] private bool _hasVerticalScrollbar;
    [ObservableProperty] private bool _hasVerticalTextAlignmentOverride;
    [ObservableProperty] private double _headerHeight;
    /// <summary>
    /// GetMinimumDesignerSize gives the least a canvas resize may set here: 1 by 1 for a Separator
    /// and 8 by 8 for every other type.
    /// </summary>
    [ObservableProperty] private double _height;
    [ObservableProperty] private string _hidePasswordLabel = "";
    [ObservableProperty] private bool _hideUnneededScrollbars;
    [ObservableProperty] private bool _highlightCurrentCell;
    [ObservableProperty] private int _hour;
    [ObservableProperty] private bool _hoverHighlight = true;
    [ObservableProperty] private string _imageAlignment = "Centre";
    [ObservableProperty] private string _imageAsset = "";
    [ObservableProperty] private double _increment = 1;
    [ObservableProperty] private bool _indeterminate;
    [ObservableProperty] private string _initialColumns = "";
    [ObservableProperty] private int _initialPanelCount;
    [ObservableProperty] private string _initialRows = "";
    [ObservableProperty] private string _initialTabs = "";
    [ObservableProperty] private string _inputMask = "";
    [ObservableProperty] private bool _isCancel;
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _markdownText = "";
    /// <summary>
    /// Minimum, Maximum and Value start at 0, 100 and 0, which already satisfies the order
    /// CoerceRangeAfterPropertyChange keeps.
    /// </summary>
    [ObservableProperty] private double _maximum = 100;
    [ObservableProperty] private int _maximumCharactersAllowed;
    [ObservableProperty] private int _maximumImageDownloadSize = 20_971_520;
    [ObservableProperty] private string _meterLabelPosition = "";
    [ObservableProperty] private bool _meterSegmented;
    [ObservableProperty] private string _meterSegments = "";
    [ObservableProperty] private string _meterThresholds = "";
    [ObservableProperty] private double _minimum;
    [ObservableProperty] private double _minimumAfterArea;
    [ObservableProperty] private double _minimumBeforeArea;
    [ObservableProperty] private int _minute;
    [ObservableProperty] private int _minuteIncrement = 1;
    [ObservableProperty] private bool _multiline;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _orientation = "";
    [ObservableProperty] private int _panelGridColumnCount;
    [ObservableProperty] private int _panelGridRowCount;
    [ObservableProperty] private string _panelTabSelectorText = "";
    /// <summary>
    /// Empty for a control placed directly on the canvas. Any other value makes IsHostedChild true
    /// and prefixes DesignerSourcePath, so a control OK under Tabs gives "Tabs/OK".
    /// </summary>
    [ObservableProperty] private string _parentControlName = "";
    [ObservableProperty] private int _parentTabIndex;
    [ObservableProperty] private bool _password;
    [ObservableProperty] private string _pdfResourceName = "";
    [ObservableProperty] private bool _pdfShowDownloadButton = true;
    [ObservableProperty] private bool _pdfShowToolbar = true;
    [ObservableProperty] private double _pdfZoom = 1;
    [ObservableProperty] private string _pdfZoomMode = "";
    [ObservableProperty] private bool _preserveScrollPosition = true;
    [ObservableProperty] private bool _preserveSelectionOnEmptyClick;
    [ObservableProperty] private bool _pressed;
    [ObservableProperty] private double _rowHeight;
    [ObservableProperty] private double _rowSpacing;
    [ObservableProperty] private int _second;
    /// <summary>
    /// Uses the same unchecked cast as _backColour.
    /// </summary>
    [ObservableProperty] private int _selectedColour = unchecked((int)0xFFFFFFFF);
    [ObservableProperty] private string _selectedDate = "";
    [ObservableProperty] private int _selectedPanelIndex;
    [ObservableProperty] private int _selectedPanelTabIndex;
    [ObservableProperty] private int _selectedRowIndex;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _selectionEnabled = true;
    [ObservableProperty] private string _selectionMode = "Single";
    [ObservableProperty] private int _shapeBorderColour;
    [ObservableProperty] private double _shapeBorderThickness;
    [ObservableProperty] private double _shapeCornerRadius;
    [ObservableProperty] private int _shapeFillColour;
    [ObservableProperty] private string _shapeType = "";
    [ObservableProperty] private bool _showAlpha = true;
    [ObservableProperty] private bool _showCloseButtons;
    [ObservableProperty] private bool _showGrid = true;
    [ObservableProperty] private bool _showLegend = true;
    [ObservableProperty] private string _showPasswordLabel = "";
    [ObservableProperty] private bool _showTooltips = true;
    [ObservableProperty] private bool _showValues;
    [ObservableProperty] private bool _sliderVerticalGrip;
    [ObservableProperty] private bool _snapToTicks;
    [ObservableProperty] private bool _sorted;
    [ObservableProperty] private int _spacing;
    [ObservableProperty] private int _span;
    [ObservableProperty] private bool _spinnerActive;
    [ObservableProperty] private int _spinnerColour;
    [ObservableProperty] private bool _startsAutomatically;
    [ObservableProperty] private string _stretch = "Uniform";
    [ObservableProperty] private string _stretchDirection = "Both";
    [ObservableProperty] private double _strokeThickness;
    [ObservableProperty] private double _tabFontSize = 13;
    [ObservableProperty] private string _tabOverflowMode = "";
    [ObservableProperty] private string _text = "";
    /// <summary>
    /// Holds TextAlignLeft, TextAlignCentre or TextAlignRight. _verticalTextAlignment uses 0 for
    /// top, 1 for centre and 2 for bottom.
    /// </summary>
    [ObservableProperty] private int _textAlignment;
    [ObservableProperty] private int _textColour;
    [ObservableProperty] private double _thickness;
    [ObservableProperty] private double _tickFrequency;
    [ObservableProperty] private string _tickPlacement = "";
    [ObservableProperty] private bool _timePickerInitialTimeSet;
    [ObservableProperty] private double _timerInterval;
    [ObservableProperty] private bool _underline;
    [ObservableProperty] private string _url = "";
    [ObservableProperty] private bool _use24HourClock = true;
    [ObservableProperty] private bool _useGroupingSeparators;
    [ObservableProperty] private bool _useSeconds;
    [ObservableProperty] private double _value;
    [ObservableProperty] private int _verticalTextAlignment;
    [ObservableProperty] private bool _videoAutoPlay;
    [ObservableProperty] private string _videoControlStyle = "";
    [ObservableProperty] private bool _videoLoop;
    [ObservableProperty] private bool _videoMuted;
    [ObservableProperty] private string _videoResourceName = "";
    [ObservableProperty] private bool _videoShowControls = true;
    [ObservableProperty] private string _videoStretch = "Uniform";
    [ObservableProperty] private double _videoVolume = 1;
    [ObservableProperty] private string _watermark = "";
    [ObservableProperty] private double _width;
    [ObservableProperty] private bool _wrapText = true;
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;

    /// <summary>The built-in base type; project controls name theirs in ControlType.</summary>
    public string Type => BaseControlType;

    /// <summary>
    /// Computed on each read from ItemKind and BaseControlType. A component is always non-visual
    /// and can never be added to a window; of the control types, only Timer and AudioPlayer are
    /// non-visual.
    /// </summary>
    public bool IsComponent => ItemKind == DesignerItemKind.Component;
    public bool IsNonVisual => IsComponent || IsNonVisualControlType(BaseControlType);
    public bool IsVisual => !IsNonVisual;
    public bool CanBeAddedToWindow => !IsComponent;
    /// <summary>
    /// Uses string.IsNullOrEmpty, so a parent name made only of spaces still counts as hosted.
    /// HasParentControl is the same test under another name.
    /// </summary>
    public bool IsHostedChild => !string.IsNullOrEmpty(ParentControlName);
    public bool HasParentControl => IsHostedChild;

    /// <summary>
    /// Get-only, so the list objects stay the same for the life of the control and callers change
    /// their contents in place.
    /// </summary>
    public List<string> PanelTabTitles { get; } = [];
    public List<string> PanelTabSelectorChoices { get; } = [];
    public List<string> TabSelectorChoices { get; } = [];
    /// <summary>
    /// Keys match without regard to case, so "Speed" and "speed" name one entry.
    /// </summary>
    public Dictionary<string, string> CustomPropertyValues { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Horizontal text alignment values, as the layout file stores them.</summary>
    public const int TextAlignLeft = 0;
    public const int TextAlignCentre = 1;
    public const int TextAlignRight = 2;

    /// <summary>Grid spacing, in pixels, of the graphic layout shown on every designer canvas.</summary>
    public static double GraphicLayoutGridSpacing { get; set; } = 8;

    /// <summary>The Desktop control types the Studio builds in, matched without regard to case.</summary>
    public static HashSet<string> BuiltInControlTypes { get; } = new(
    [
        "AudioPlayer", "Button", "Calendar", "Canvas", "Chart", "CheckBox", "ColourPicker",
        "ComboBox", "DateTimePicker", "GameCanvas", "GroupBox", "HTMLViewer",
        "ImageViewer", "Label", "Link", "ListBox", "MarkdownViewer", "MeterBar",
        "NumericTextField", "PagePanel", "PDFViewer", "PopupMenu", "ProgressBar",
        "RadialGauge", "RadioButton", "RadioButtonGroup", "ScrollBox", "SearchField",
        "SegmentedButton", "Separator", "ShapeControl", "Slider", "Spinner", "Splitter",
        "TabPanel", "TagField", "TextArea", "TextField", "TimePicker", "Timer",
        "ToggleButton", "TreeView", "VideoPlayer"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The Normalise helpers accept only these names. Their fallback need not be the first entry:
    /// ShapeType falls back to Rectangle.
    /// </summary>
    public static string[] ShapeTypeNames { get; } = ["Ellipse", "Line", "Rectangle"];
    public static string[] ColourPickerViewNames { get; } = ["Spectrum", "Palette", "Components"];
    public static string[] ColourPickerPaletteNames { get; } = ["Standard", "Material", "Flat"];
    /// <summary>
    /// These private lists are read only by their Normalise wrappers below.
    /// </summary>
    private static readonly string[] CalendarViewModeNames = ["Month", "Week", "Day"];
    private static readonly string[] DownloadPolicyNames = ["Ask", "DownloadsFolder", "Block"];
    private static readonly string[] MouseCursorNames =
        ["Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None"];
    private static readonly string[] TickPlacementNames = ["None", "TopLeft", "BottomRight", "Outside"];
    private static readonly string[] PdfZoomModeNames = ["FitWidth", "FitPage", "Percent"];
    private static readonly string[] VideoStretchNames = ["Uniform", "Fill", "UniformToFill", "None"];
    private static readonly string[] VideoControlStyleNames = ["Text", "Icons"];

    /// <summary>The built-in type's own spelling, or null when the name is no built-in type.</summary>
    public static string? CanonicaliseBuiltInControlType(string? name) =>
        name is null ? null : BuiltInControlTypes.FirstOrDefault(type => string.Equals(type, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null or any other name gives false, since string.Equals is false when exactly one side is
    /// null.
    /// </summary>
    public static bool IsNonVisualControlType(string? type) =>
        string.Equals(type, "Timer", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "AudioPlayer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both panel types also count as child hosts in IsChildHostType.
    /// </summary>
    public static bool IsPanelContainerType(string? type) =>
        string.Equals(type, "TabPanel", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "PagePanel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies exactly the IsPanelContainerType test.
    /// </summary>
    public static bool IsPanelChildHostType(string? type) => IsPanelContainerType(type);

    /// <summary>Types whose controls hold other controls on the canvas.</summary>
    public static bool IsChildHostType(string? type) =>
        IsPanelContainerType(type)
        || string.Equals(type, "GroupBox", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "ScrollBox", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "Splitter", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "RadioButtonGroup", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "ContainerControl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each wrapper trims the input, matches it without regard to case against its list and returns
    /// the listed spelling. " vertical " gives "Vertical", while "Diagonal", empty text or null
    /// gives the fallback.
    /// </summary>
    public static string NormaliseOrientation(string? value, string fallback) =>
        Normalise(value, ["Horizontal", "Vertical"], fallback);
    public static string NormaliseShapeType(string? value) => Normalise(value, ShapeTypeNames, "Rectangle");
    public static string NormaliseColourPickerView(string? value) => Normalise(value, ColourPickerViewNames, "Spectrum");
    public static string NormaliseColourPickerPalette(string? value) => Normalise(value, ColourPickerPaletteNames, "Standard");
    public static string NormaliseCalendarViewMode(string? value) => Normalise(value, CalendarViewModeNames, "Month");
    public static string NormaliseHTMLViewerDownloadPolicy(string? value) => Normalise(value, DownloadPolicyNames, "Ask");
    public static string NormaliseMouseCursor(string? value) => Normalise(value, MouseCursorNames, "Arrow");
    public static string NormaliseTickPlacement(string? value) => Normalise(value, TickPlacementNames, "None");
    public static string NormalisePdfZoomMode(string? value) => Normalise(value, PdfZoomModeNames, "FitWidth");
    public static string NormaliseVideoStretch(string? value) => Normalise(value, VideoStretchNames, "Uniform");
    public static string NormaliseVideoControlStyle(string? value) => Normalise(value, VideoControlStyleNames, "Text");
    /// <summary>
    /// NaN becomes 1. Other values clamp into 0 to 1, so 1.5 gives 1, -0.2 gives 0, and infinities
    /// clamp to the nearer end.
    /// </summary>
    public static double NormaliseVideoVolume(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 0, 1);
    /// <summary>
    /// NaN, zero and negative sizes become 16; ValidateButtonIconSize reports the same inputs as
    /// errors.
    /// </summary>
    public static double NormaliseButtonIconSize(double value) => double.IsNaN(value) || value <= 0 ? 16 : value;

    /// <summary>The listed name that matches without regard to case, else the fallback.</summary>
    private static string Normalise(string? value, IReadOnlyList<string> names, string fallback) =>
        names.FirstOrDefault(name => string.Equals(name, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    // Properties the user set in the designer, as opposed to type defaults: only these are written
    // to the layout and follow a theme change no further.
    private readonly HashSet<string> _explicitDesignerProperties = new(StringComparer.Ordinal);
    /// <summary>
    /// A depth counter rather than a flag, so nested RunWithoutDesignerPropertyTracking calls keep
    /// tracking off until the outermost one ends.
    /// </summary>
    private int _designerPropertyTrackingSuspended;

    public bool HasExplicitDesignerProperty(string propertyName) => _explicitDesignerProperties.Contains(propertyName);
    /// <summary>
    /// Same lookup as HasExplicitDesignerProperty. Names match ordinally, so the case must be
    /// exact.
    /// </summary>
    public bool IsPropertySet(string propertyName) => HasExplicitDesignerProperty(propertyName);

    public void MarkExplicitDesignerProperty(string propertyName)
    {
        // Ignored while tracking is suspended, so loads and default passes leave the set
        // untouched. Adding a name twice has no effect.
        if (_designerPropertyTrackingSuspended == 0) _explicitDesignerProperties.Add(propertyName);
    }

    /// <summary>
    /// Clearing is not affected by suspension, so it also works inside
    /// RunWithoutDesignerPropertyTracking.
    /// </summary>
    public void ClearExplicitDesignerProperty(string propertyName) => _explicitDesignerProperties.Remove(propertyName);

    /// <summary>Runs an update (loading, applying type defaults) that marks no property explicit.</summary>
    public void RunWithoutDesignerPropertyTracking(Action action)
    {
        // The decrement sits in finally, so an exception from the action cannot leave tracking
        // switched off.
        _designerPropertyTrackingSuspended++;
        try { action(); }
        finally { _designerPropertyTrackingSuspended--; }
    }

    /// <summary>The value range of a slider, gauge or numeric field, kept together for undo.</summary>
    public readonly record struct RangeState(double Minimum, double Maximum, double Value);

    /// <summary>
    /// Takes a snapshot of the three values; passing it to SetRangeState restores the range in one
    /// call.
    /// </summary>
    public RangeState GetRangeState() => new(Minimum, Maximum, Value);

    public void SetRangeState(RangeState state)
    {
        // Assigned one at a time, Minimum first, then Maximum, then Value. Each generated setter
        // raises its own notification when the value differs.
        Minimum = state.Minimum;
        Maximum = state.Maximum;
        Value = state.Value;
    }

    /// <summary>Sets the value within the current range.</summary>
    public void CommitValue(double value) => Value = Math.Clamp(value, Math.Min(Minimum, Maximum), Math.Max(Minimum, Maximum));

    /// <summary>The control's place in the designer's document: its parent's path, then its name.</summary>
    public string DesignerSourcePath => IsHostedChild ? ParentControlName + "/" + Name : Name;

    /// <summary>Theme defaults for the type's text: no family and no weight default (NaN).</summary>
    public double DefaultFontSize => 13;
    /// <summary>
    /// Any comparison with NaN is false, so callers must test this with float.IsNaN rather than ==.
    /// </summary>
    public float DefaultFontWeight => float.NaN;
    public string DefaultFontName => "";

    /// <summary>
    /// These capability flags test BaseControlType on each read: typography needs text or markdown,
    /// while underline needs plain text only.
    /// </summary>
    public bool SupportsTypographyProperties => SupportsTextProperty(BaseControlType) || SupportsMarkdownTextProperty(BaseControlType);
    public bool SupportsUnderline => SupportsTextProperty(BaseControlType);
    public bool SupportsTextColour => SupportsTextColourOverrideForType(BaseControlType);
    public bool SupportsButtonDialogRoles => string.Equals(BaseControlType, "Button", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only text-entry and list-like types qualify, matched without regard to case through IsAnyOf.
    /// </summary>
    public bool SupportsSelectionColours => IsAnyOf(BaseControlType, "TextField", "TextArea", "SearchField", "NumericTextField", "ComboBox", "TagField", "ListBox", "TreeView");

    /// <summary>Raised after a theme or typography reset so bindings to the font properties refresh.</summary>
    public void NotifyTypographyPropertiesChanged()
    {
        // Raises the names only and changes no value, so every binding to these five reads its
        // value again.
        OnPropertyChanged(nameof(FontSize));
        OnPropertyChanged(nameof(FontName));
        OnPropertyChanged(nameof(Bold));
        OnPropertyChanged(nameof(Italic));
        OnPropertyChanged(nameof(TabFontSize));
    }

    /// <summary>The smallest size a resize on the canvas may give the control.</summary>
    public (double Width, double Height) GetMinimumDesignerSize() =>
        IsAnyOf(BaseControlType, "Separator") ? (1, 1) : (8, 8);

    /// <summary>
    /// Returns the message to show, or null when the size is valid.
    /// </summary>
    public static string? ValidateButtonIconSize(double value) =>
        double.IsNaN(value) || value <= 0 ? "Enter a size greater than 0." : null;

    /// <summary>
    /// A null or unlisted type gives false, and the same list decides SupportsUnderline and, with
    /// MarkdownViewer added, typography and text colour support.
    /// </summary>
    public static bool SupportsTextProperty(string? type) =>
        IsAnyOf(type, "Button", "ToggleButton", "CheckBox", "RadioButton", "Label", "Link", "TextField", "TextArea",
            "SearchField", "NumericTextField", "ComboBox", "GroupBox", "TagField", "SegmentedButton", "ListBox", "TreeView",
            "RadioButtonGroup", "DateTimePicker", "TimePicker", "Calendar", "TabPanel", "PopupMenu");

    public static bool SupportsMarkdownTextProperty(string? type) => IsAnyOf(type, "MarkdownViewer");

    /// <summary>
    /// Text alignment applies to a subset of the text types; vertical alignment below applies to a
    /// smaller subset still.
    /// </summary>
    public static bool SupportsTextAlignmentForType(string? type) =>
        IsAnyOf(type, "Button", "ToggleButton", "Label", "Link", "TextField", "TextArea", "SearchField", "NumericTextField");

    /// <summary>
    /// Only buttons, toggle buttons, labels and links qualify. DefaultVerticalTextAlignmentForType
    /// centres the first two and puts the rest at the top.
    /// </summary>
    public static bool SupportsVerticalTextAlignmentForType(string? type) =>
        IsAnyOf(type, "Button", "ToggleButton", "Label", "Link");

    /// <summary>Vertical text alignment: 0 top, 1 centre, 2 bottom; buttons centre their text.</summary>
    public static int DefaultVerticalTextAlignmentForType(string? type) =>
        IsAnyOf(type, "Button", "ToggleButton") ? 1 : 0;

    /// <summary>
    /// Any type with Text or MarkdownText can take its own text colour; SupportsTextColour asks
    /// this of BaseControlType.
    /// </summary>
    public static bool SupportsTextColourOverrideForType(string? type) => SupportsTextProperty(type) || SupportsMarkdownTextProperty(type);

    /// <summary>
    /// True for every visible type except Separator, including a null or unknown type name.
    /// </summary>
    public static bool SupportsBackgroundColourOverrideForType(string? type) => !IsNonVisualControlType(type) && !IsAnyOf(type, "Separator");

    /// <summary>Colours (ARGB) a new control of the type starts with; 0 leaves the theme's colour.</summary>
    public static int DefaultTextColourForType(string? type) =>
        IsAnyOf(type, "Link") ? -16746284 : IsAnyOf(type, "MarkdownViewer") ? -15656921 : 0;
    /// <summary>
    /// Always 0, so new controls of every type keep the theme background.
    /// </summary>
    public static int DefaultBackgroundColourForType(string? type) => 0;
    /// <summary>
    /// Only MarkdownViewer starts with its own border colour; every other type gets 0.
    /// </summary>
    public static int DefaultBorderColourForType(string? type) => IsAnyOf(type, "MarkdownViewer") ? -3025445 : 0;

    /// <summary>Controls the user can reach with Tab: visual controls that take focus.</summary>
    public static bool IsTabOrderEligibleControl(DesignerControlViewModel control) =>
        control.IsVisual && !IsAnyOf(control.BaseControlType, "Label", "Separator", "ShapeControl", "ProgressBar", "Spinner", "ImageViewer", "MeterBar", "RadialGauge");

    /// <summary>A scroll box's content that still has the viewport's size follows the viewport when it is resized.</summary>
    private static bool IsScrollBoxViewportContentSize(string? type, double contentSize, double viewportSize) =>
        IsAnyOf(type, "ScrollBox") && contentSize == Math.Max(0, viewportSize);

    /// <summary>
    /// Names what was just changed, so CoerceRangeAfterPropertyChange knows which bound to move.
    /// </summary>
    private enum RangePropertyChange { Value, Minimum, Maximum }

    /// <summary>Keeps Minimum ≤ Value ≤ Maximum: the bound that moved pushes the other, and Value is clamped.</summary>
    private void CoerceRangeAfterPropertyChange(RangePropertyChange change)
    {
        // When Maximum moved below Minimum, Minimum follows it down; any other change moves
        // Maximum up. With a range of 0 to 100 and Value 0, setting Maximum to -5 gives -5 to -5
        // with Value -5, and setting Minimum to 150 gives 150 to 150 with Value 150.
        if (Minimum > Maximum)
        {
            if (change == RangePropertyChange.Maximum) Minimum = Maximum;
            else Maximum = Minimum;
        }
        // Value is clamped only after the bounds agree, so it is checked against the bounds this
        // method settled on.
        if (Value < Minimum) Value = Minimum;
        else if (Value > Maximum) Value = Maximum;
    }

    /// <summary>
    /// Matches against any listed name without regard to case; a null type never matches a listed
    /// name.
    /// </summary>
    private static bool IsAnyOf(string? type, params string[] types) =>
        types.Any(candidate => string.Equals(candidate, type, StringComparison.OrdinalIgnoreCase));
}
