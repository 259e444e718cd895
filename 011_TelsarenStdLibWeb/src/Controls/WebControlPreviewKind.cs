/*
 * Enumerates the thirty-five web control kinds, from Button to NavigationBar. No values are given
 * explicitly, so each member's integer is its declaration position counting from zero.
 */
namespace Telsaren.StdLib.Web.Controls;

public enum WebControlPreviewKind
{
    Button,
    Label,
    Link,
    TextField,
    TextArea,
    NumericTextField,
    SearchField,
    RadioButton,
    RadioButtonGroup,
    SegmentedButton,
    PopupMenu,
    ComboBox,
    ListBox,
    Slider,
    DateTimePicker,
    TimePicker,
    ColourPicker,
    MeterBar,
    RadialGauge,
    ProgressBar,
    Separator,
    Spinner,
    CheckBox,
    ImageViewer,
    GroupBox,
    PagePanel,
    TabPanel,
    Canvas,
    Chart,
    FileUploader,
    TagField,
    TreeView,
    PDFViewer,
    MarkdownViewer,
    NavigationBar
}
