using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>
/// The Web adapter's presentation projection of the canonical control-type names.
/// The full descriptors, Shared defaults and runtime validators live in StdLib.Web.Controls.
/// </summary>
public static class WebControlContracts
{
    /// <summary>Button control.</summary>
    public const string Button = "Button";

    /// <summary>Label control.</summary>
    public const string Label = "Label";

    /// <summary>Link control.</summary>
    public const string Link = "Link";

    /// <summary>NavigationBar control.</summary>
    public const string NavigationBar = "NavigationBar";

    /// <summary>MarkdownViewer control.</summary>
    public const string MarkdownViewer = "MarkdownViewer";

    /// <summary>TextField control.</summary>
    public const string TextField = "TextField";

    /// <summary>TextArea control.</summary>
    public const string TextArea = "TextArea";

    /// <summary>NumericTextField control.</summary>
    public const string NumericTextField = "NumericTextField";

    /// <summary>SearchField control.</summary>
    public const string SearchField = "SearchField";

    /// <summary>SegmentedButton control.</summary>
    public const string SegmentedButton = "SegmentedButton";

    /// <summary>RadioButton control.</summary>
    public const string RadioButton = "RadioButton";

    /// <summary>RadioButtonGroup control.</summary>
    public const string RadioButtonGroup = "RadioButtonGroup";

    /// <summary>PopupMenu control.</summary>
    public const string PopupMenu = "PopupMenu";

    /// <summary>ComboBox control.</summary>
    public const string ComboBox = "ComboBox";

    /// <summary>ListBox control.</summary>
    public const string ListBox = "ListBox";

    /// <summary>TreeView control.</summary>
    public const string TreeView = "TreeView";

    /// <summary>Slider control.</summary>
    public const string Slider = "Slider";

    /// <summary>DateTimePicker control.</summary>
    public const string DateTimePicker = "DateTimePicker";

    /// <summary>FileUploader control.</summary>
    public const string FileUploader = "FileUploader";

    /// <summary>TimePicker control.</summary>
    public const string TimePicker = "TimePicker";

    /// <summary>ColourPicker control.</summary>
    public const string ColourPicker = "ColourPicker";

    /// <summary>MeterBar control.</summary>
    public const string MeterBar = "MeterBar";

    /// <summary>RadialGauge control.</summary>
    public const string RadialGauge = "RadialGauge";

    /// <summary>ProgressBar control.</summary>
    public const string ProgressBar = "ProgressBar";

    /// <summary>Separator control.</summary>
    public const string Separator = "Separator";

    /// <summary>Spinner control.</summary>
    public const string Spinner = "Spinner";

    /// <summary>CheckBox control.</summary>
    public const string CheckBox = "CheckBox";

    /// <summary>ImageViewer control.</summary>
    public const string ImageViewer = "ImageViewer";

    /// <summary>GroupBox control.</summary>
    public const string GroupBox = "GroupBox";

    /// <summary>PagePanel control.</summary>
    public const string PagePanel = "PagePanel";

    /// <summary>TabPanel control.</summary>
    public const string TabPanel = "TabPanel";

    /// <summary>Chart control.</summary>
    public const string Chart = "Chart";

    /// <summary>Canvas control.</summary>
    public const string Canvas = "Canvas";

    /// <summary>TagField control.</summary>
    public const string TagField = "TagField";

    /// <summary>PDFViewer control.</summary>
    public const string PDFViewer = "PDFViewer";

    /// <summary>Button pressed event.</summary>
    public const string ButtonPressed = "Pressed";

    /// <summary>TextField text-changed event.</summary>
    public const string TextFieldTextChanged = "TextChanged";

    /// <summary>TextField text-committed event.</summary>
    public const string TextFieldTextCommitted = "TextCommitted";

    /// <summary>CheckBox checked-changed event.</summary>
    public const string CheckBoxCheckedChanged = "CheckedChanged";

    /// <summary>Canvas paint event.</summary>
    public const string CanvasPaint = "Paint";

    /// <summary>The visual types that a compiling page accepts, in palette order.</summary>
    public static IReadOnlyList<string> SupportedTypes { get; } = [.. WebControlDescriptors.PaletteControls.Select(descriptor => descriptor.TypeName)];

    /// <summary>
    /// An unknown type gives null, which fails the pattern. Abstract descriptors are also rejected.
    /// </summary>
    public static bool IsSupportedType(string? type) => WebControlDescriptors.Find(type) is { IsAbstract: false };

    public static string CanonicalType(string? type) => WebControlDescriptors.CanonicalType(type);

    public static WebControlDescriptor? Descriptor(string? type) => WebControlDescriptors.Find(type);

    public static IReadOnlyList<WebControlPropertyDescriptor> Properties(string? type, bool layoutOnly = false)
        => WebControlDescriptors.Properties(type, layoutOnly);

    /// <summary>
    /// A null type gives an empty list rather than being passed on to the descriptor lookup.
    /// </summary>
    public static IReadOnlyList<string> Events(string? type)
        => type is null ? Array.Empty<string>() : [.. WebControlDescriptors.Events(type).Select(descriptor => descriptor.Name)];

    /// <summary>
    /// An unknown type, or a type with no Text property, yields an empty string instead of
    /// throwing.
    /// </summary>
    public static string DefaultText(string? type, string? controlName)
        => type is not null && WebControlDescriptors.Property(type, "Text") is { } property ? property.DefaultValue(controlName).StringValue : "";

    public static WebLayoutPropertyValue DefaultValue(string type, string propertyName, string? controlName)
    {
        // An unknown property is reported against propertyName even when the type itself is
        // unknown.
        var runtime = WebControlDescriptors.Property(type, propertyName)?.DefaultValue(controlName)
            ?? throw new ArgumentException($"Web control '{type}' has no property '{propertyName}'.", nameof(propertyName));
        return WebLayoutPropertyValue.FromRuntime(runtime);
    }
}
