// The mobile layout model's value sets (namespace Telsaren.Mobile.Layout), written from the Studio's
// callers. A name one caller spells another way stands as an alias of the same value.
namespace Telsaren.Mobile.Layout;

/// <summary>The two content groups of a mobile page.</summary>
public enum MobileLayoutGroupSlot
{
    Primary,
    Secondary
}

/// <summary>The widget and container kinds a mobile page layout holds.</summary>
public enum MobileLayoutControlType
{
    Label,
    Text,
    Button,
    TextField,
    SecureTextField,
    TextArea,
    Slider,
    Steps,
    TimePicker,
    Image,
    ImageView,
    AsyncImage,
    Backdrop,
    Canvas,
    MarkdownView,
    List,
    ListView,
    OptionsList,
    Tree,
    TreeView,
    TabBar,
    Spacer,
    Expander,
    Row,
    Column,
    Section,
    Timer
}

public enum MobileLayoutDirection
{
    LeftToRight,
    RightToLeft
}

public enum MobileControlScope
{
    Public,
    Protected,
    Private
}

public enum MobileWidthMode
{
    Fill,
    Fixed,
    Preferred,
    Content,
    ContentFit = Content
}

public enum MobileHorizontalAlignment
{
    Start,
    Center,
    End,
    Fill,
    Leading = Start,
    Left = Start,
    Centre = Center,
    Right = End,
    Stretch = Fill
}

public enum MobileToolbarPlacement
{
    AboveContent,
    BelowContent,
    Automatic = AboveContent
}

public enum MobilePageTitleStyle
{
    Automatic,
    Compact,
    Large,
    Header = Large
}

public enum MobileKeyboardClassification
{
    NotPresented,
    Docked,
    Floating,
    InlineReflow,
    Unavailable
}

/// <summary>How a page's groups are arranged for the current viewport.</summary>
public enum MobileLayoutArrangement
{
    Compact,
    SideBySide,
    Form,
    Column,
    TwoColumn = SideBySide,
    Split = SideBySide
}

public enum MobileNavigationBarPlacement
{
    None,
    Top,
    Docked,
    Horizontal,
    Vertical,
    Right
}

/// <summary>How an initial property's text is read, checked and edited.</summary>
public enum MobileInitialPropertyKind
{
    Unknown,
    String,
    MultilineText,
    Number,
    Integer,
    Boolean,
    Colour,
    Time,
    Date,
    DateTime,
    Calendar,
    Image,
    ImageAsset,
    AssetName,
    SystemSymbol,
    StringList,
    TextList,
    Tree,
    Outline,
    CoreEnum,
    WidgetEnum
}

/// <summary>
/// The node kinds of an app's navigation tree: a content page (View), a navigation frame holding
/// one page (Frame) and a tabs root of frames (Tabs). The other names callers use stand for the same kinds.
/// </summary>
public enum MobileNavigationNodeKind
{
    View,
    Frame,
    Tabs,
    Page = View,
    SinglePage = View,
    Stack = Frame,
    PageStack = Frame,
    TabGroup = Tabs,
    TabView = Tabs,
    TabBar = Tabs,
    Pivot = Tabs
}
