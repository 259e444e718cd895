/*
 * Models the types of the Telsaren language as immutable TypeSymbol objects and answers the type
 * questions that semantic analysis asks about them. Shared static instances form a
 * single-inheritance tree through Parent, rooted at Object. Factory methods build fresh
 * parameterized Array, Dictionary, HashSet, KeyValuePair and Task instances. IsAssignableTo
 * combines equality, the parent walk in IsSubtypeOf, widening delegated to IntegralTypes, Nothing
 * handling and element-wise covariance for those built-ins. SubstituteGenericMemberType maps
 * Object- or Array-typed members of constructed built-ins back to their type arguments.
 * FromBuiltInName and FromTokenType turn names and tokens into the shared instances.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Each instance is fixed once constructed: every property is get-only and is set only by one of
/// the two constructors. The same static instances are therefore returned by every lookup, and the
/// code can compare them by reference where it relies on that, as with ReferenceEquals against
/// Object, Unknown, Nothing and Void. Identity for comparisons and hashing is structural instead,
/// through Equals and GetHashCode, which look only at the name, the type-parameter flag and the
/// type arguments.
/// </summary>
public class TypeSymbol
{
    // Object is the universal base type
    public static readonly TypeSymbol Object = new("Object");
    /// <summary>
    /// Static field initializers run in textual order, so every parent must be declared above its
    /// children. A parent declared further down would still be null when the child's constructor
    /// runs, leaving the child with no Parent and cutting it off from IsSubtypeOf. Object sits
    /// first for that reason. Passing isValueType: true is what keeps Nothing from being assignable
    /// to Boolean in IsAssignableTo.
    /// </summary>
    public static readonly TypeSymbol Boolean = new("Boolean", Object, isValueType: true);
    /// <summary>
    /// Number is the shared parent of Integer, Integer32, UInteger32 and Double, so IsSubtypeOf
    /// lets any of those four pass where Number is the target. For example, Integer32 walks Parent
    /// to Number and matches on the first step. Conversions between the numeric types themselves
    /// are not expressed by this tree; they are left to IntegralTypes.CanWiden.
    /// </summary>
    public static readonly TypeSymbol Number = new("Number", Object, isValueType: true);
    /// <summary>
    /// Integer and Integer32 are separate symbols with different names, so Equals treats them as
    /// different types even though both have Number as parent. Whether one converts to the other
    /// depends only on IntegralTypes.CanWiden.
    /// </summary>
    public static readonly TypeSymbol Integer = new("Integer", Number, isValueType: true);
    public static readonly TypeSymbol Integer32 = new("Integer32", Number, isValueType: true);
    public static readonly TypeSymbol UInteger32 = new("UInteger32", Number, isValueType: true);
    public static readonly TypeSymbol Double = new("Double", Number, isValueType: true);
    /// <summary>
    /// Decimal hangs directly under Object rather than under Number, so Decimal.IsSubtypeOf(Number)
    /// is false and a Decimal does not reach a Number target through the parent chain. Any
    /// whole-number-to-Decimal assignment has to come from IntegralTypes.CanWiden.
    /// </summary>
    public static readonly TypeSymbol Decimal = new("Decimal", Object, isValueType: true);
    /// <summary>
    /// String is flagged as a value type, so the Nothing rule in IsAssignableTo does not let the
    /// Nothing literal be assigned to a String target. The same holds for DateTime below and for
    /// Colour, Currency and Duration further down.
    /// </summary>
    public static readonly TypeSymbol String = new("String", Object, isValueType: true);
    public static readonly TypeSymbol DateTime = new("DateTime", Object, isValueType: true);
    /// <summary>
    /// Exception is the root of the error hierarchy and is not a value type, so Nothing can be
    /// assigned to it. The runtime errors below all chain through RuntimeException.
    /// DivisionByZeroException, for example, reaches Exception in two IsSubtypeOf steps: first its
    /// parent RuntimeException, then RuntimeException's parent Exception.
    /// </summary>
    public static readonly TypeSymbol Exception = new("Exception", Object);
    public static readonly TypeSymbol RuntimeException = new("RuntimeException", Exception);
    public static readonly TypeSymbol DivisionByZeroException = new("DivisionByZeroException", RuntimeException);
    public static readonly TypeSymbol IndexOutOfRangeException = new("IndexOutOfRangeException", RuntimeException);
    public static readonly TypeSymbol TypeMismatchException = new("TypeMismatchException", RuntimeException);
    public static readonly TypeSymbol NothingReferenceException = new("NothingReferenceException", RuntimeException);
    public static readonly TypeSymbol InvalidArgumentException = new("InvalidArgumentException", RuntimeException);
    public static readonly TypeSymbol KeyNotFoundException = new("KeyNotFoundException", RuntimeException);
    public static readonly TypeSymbol IOException = new("IOException", RuntimeException);
    /// <summary>
    /// WorkerException adds a third level. WorkerCrashedError walks WorkerException,
    /// RuntimeException, Exception and then Object, so it is assignable to each of those four
    /// targets. It is not assignable to a sibling such as WorkerStartError, whose name differs and
    /// which never appears on that chain.
    /// </summary>
    public static readonly TypeSymbol WorkerException = new("WorkerException", RuntimeException);
    public static readonly TypeSymbol WorkerConfigurationError = new("WorkerConfigurationError", WorkerException);
    public static readonly TypeSymbol WorkerQueueFullError = new("WorkerQueueFullError", WorkerException);
    public static readonly TypeSymbol WorkerStartError = new("WorkerStartError", WorkerException);
    public static readonly TypeSymbol WorkerProtocolError = new("WorkerProtocolError", WorkerException);
    public static readonly TypeSymbol WorkerCrashedError = new("WorkerCrashedError", WorkerException);
    public static readonly TypeSymbol WorkerRemoteError = new("WorkerRemoteError", WorkerException);
    public static readonly TypeSymbol WorkerCancelledError = new("WorkerCancelledError", WorkerException);
    /// <summary>
    /// StackFrame and most entries from here on are parented directly on Object. Through the parent
    /// chain they are therefore assignable only to themselves and to Object.
    /// </summary>
    public static readonly TypeSymbol StackFrame = new("StackFrame", Object);
    /// <summary>
    /// Application is the shared parent of five kinds: CommandLineApplication, DesktopApplication,
    /// WorkerApplication, WebApplication and MobileApplication. A value of any of these is
    /// assignable to an Application target. WebSession, declared between them, is not, because its
    /// parent is Object.
    /// </summary>
    public static readonly TypeSymbol Application = new("Application", Object);
    public static readonly TypeSymbol CommandLineApplication = new("CommandLineApplication", Application);
    public static readonly TypeSymbol DesktopApplication = new("DesktopApplication", Application);
    public static readonly TypeSymbol WorkerApplication = new("WorkerApplication", Application);
    public static readonly TypeSymbol WebApplication = new("WebApplication", Application);
    public static readonly TypeSymbol WebSession = new("WebSession", Object);
    public static readonly TypeSymbol MobileApplication = new("MobileApplication", Application);
    public static readonly TypeSymbol MobileDocumentPicker = new("MobileDocumentPicker", Object);
    public static readonly TypeSymbol MobilePage = new("MobilePage", Object);
    public static readonly TypeSymbol MobilePageTitleStyle = new("MobilePageTitleStyle", Object);
    public static readonly TypeSymbol MobileNavigation = new("MobileNavigation", Object);
    public static readonly TypeSymbol MobileTabs = new("MobileTabs", Object);
    public static readonly TypeSymbol MobileNavigationEventArgs = new("MobileNavigationEventArgs", Object);
    public static readonly TypeSymbol MobileNavigationKind = new("MobileNavigationKind", Object);
    public static readonly TypeSymbol TextStyle = new("TextStyle", Object);
    public static readonly TypeSymbol KeyboardType = new("KeyboardType", Object);
    public static readonly TypeSymbol ReturnKeyType = new("ReturnKeyType", Object);
    public static readonly TypeSymbol WebPage = new("WebPage", Object);
    public static readonly TypeSymbol WebRequestHandler = new("WebRequestHandler", Object);
    public static readonly TypeSymbol WebRequest = new("WebRequest", Object);
    public static readonly TypeSymbol WebResponse = new("WebResponse", Object);
    public static readonly TypeSymbol WebCookieOptions = new("WebCookieOptions", Object);
    public static readonly TypeSymbol WebCookieSameSite = new("WebCookieSameSite", Object);
    public static readonly TypeSymbol BrowserNotificationService = new("BrowserNotificationService", Object);
    public static readonly TypeSymbol BrowserNotification = new("BrowserNotification", Object);
    public static readonly TypeSymbol BrowserNotificationPermission = new("BrowserNotificationPermission", Object);
    public static readonly TypeSymbol BrowserNotificationResult = new("BrowserNotificationResult", Object);
    public static readonly TypeSymbol InAppNotificationService = new("InAppNotificationService", Object);
    public static readonly TypeSymbol InAppNotification = new("InAppNotification", Object);
    public static readonly TypeSymbol InAppNotificationKind = new("InAppNotificationKind", Object);
    public static readonly TypeSymbol InAppNotificationPosition = new("InAppNotificationPosition", Object);
    public static readonly TypeSymbol DesktopNotificationService = new("DesktopNotificationService", Object);
    public static readonly TypeSymbol DesktopNotification = new("DesktopNotification", Object);
    public static readonly TypeSymbol DesktopNotificationPermission = new("DesktopNotificationPermission", Object);
    public static readonly TypeSymbol DesktopNotificationReceipt = new("DesktopNotificationReceipt", Object);
    public static readonly TypeSymbol DesktopNotificationResult = new("DesktopNotificationResult", Object);
    public static readonly TypeSymbol TrayIcon = new("TrayIcon", Object);
    public static readonly TypeSymbol TrayIconAvailability = new("TrayIconAvailability", Object);
    /// <summary>
    /// Control is the common parent of every type that passes Control as its parent. Each of those
    /// sits exactly one step below it, so IsSubtypeOf finds Control on the first iteration.
    /// ContainerControl, ScrollBox and GroupBox also sit directly under Control, so a GroupBox is
    /// not a subtype of ContainerControl.
    /// </summary>
    public static readonly TypeSymbol Control = new("Control", Object);
    public static readonly TypeSymbol ToggleSwitch = new("ToggleSwitch", Control);
    public static readonly TypeSymbol ContainerControl = new("ContainerControl", Control);
    public static readonly TypeSymbol ScrollBox = new("ScrollBox", Control);
    public static readonly TypeSymbol GroupBox = new("GroupBox", Control);
    /// <summary>
    /// Window is parented on Object, not on Control, so Control never appears on its parent chain
    /// and IsSubtypeOf(Control) is false for it.
    /// </summary>
    public static readonly TypeSymbol Window = new("Window", Object);
    public static readonly TypeSymbol DesignerComponent = new("DesignerComponent", Object);
    public static readonly TypeSymbol Button = new("Button", Control);
    public static readonly TypeSymbol ToggleButton = new("ToggleButton", Control);
    public static readonly TypeSymbol Label = new("Label", Control);
    public static readonly TypeSymbol Link = new("Link", Control);
    public static readonly TypeSymbol TextField = new("TextField", Control);
    public static readonly TypeSymbol NumericTextField = new("NumericTextField", Control);
    public static readonly TypeSymbol TextArea = new("TextArea", Control);
    public static readonly TypeSymbol RadioButton = new("RadioButton", Control);
    public static readonly TypeSymbol CheckBox = new("CheckBox", Control);
    public static readonly TypeSymbol Canvas = new("Canvas", Control);
    public static readonly TypeSymbol GameCanvas = new("GameCanvas", Control);
    /// <summary>
    /// Sprite, CollisionMask, TileLayer and TileProjection sit under Object even though they are
    /// declared among the controls. Only the parent argument decides where a type sits in the tree,
    /// never its position in this list.
    /// </summary>
    public static readonly TypeSymbol Sprite = new("Sprite", Object);
    public static readonly TypeSymbol CollisionMask = new("CollisionMask", Object);
    public static readonly TypeSymbol TileLayer = new("TileLayer", Object);
    public static readonly TypeSymbol TileProjection = new("TileProjection", Object);
    public static readonly TypeSymbol PopupMenu = new("PopupMenu", Control);
    public static readonly TypeSymbol SegmentedButton = new("SegmentedButton", Control);
    public static readonly TypeSymbol RadioButtonGroup = new("RadioButtonGroup", Control);
    public static readonly TypeSymbol MeterBar = new("MeterBar", Control);
    public static readonly TypeSymbol RadialGauge = new("RadialGauge", Control);
    public static readonly TypeSymbol ProgressBar = new("ProgressBar", Control);
    public static readonly TypeSymbol Separator = new("Separator", Control);
    public static readonly TypeSymbol Splitter = new("Splitter", Control);
    public static readonly TypeSymbol Spinner = new("Spinner", Control);
    /// <summary>
    /// Orientation and TickPlacement are declared between the controls but parented on Object, so
    /// they do not pass an IsSubtypeOf(Control) check.
    /// </summary>
    public static readonly TypeSymbol Orientation = new("Orientation", Object);
    public static readonly TypeSymbol TickPlacement = new("TickPlacement", Object);
    public static readonly TypeSymbol Slider = new("Slider", Control);
    public static readonly TypeSymbol DateTimePicker = new("DateTimePicker", Control);
    public static readonly TypeSymbol Calendar = new("Calendar", Control);
    public static readonly TypeSymbol CalendarItem = new("CalendarItem", Object);
    public static readonly TypeSymbol CalendarViewMode = new("CalendarViewMode", Object);
    public static readonly TypeSymbol TimePicker = new("TimePicker", Control);
    public static readonly TypeSymbol DatePicker = new("DatePicker", Control);
    public static readonly TypeSymbol Expander = new("Expander", Control);
    public static readonly TypeSymbol ComboBox = new("ComboBox", Control);
    public static readonly TypeSymbol ColourPicker = new("ColourPicker", Control);
    public static readonly TypeSymbol ColourPickerView = new("ColourPickerView", Object);
    public static readonly TypeSymbol ColourPickerPalette = new("ColourPickerPalette", Object);
    public static readonly TypeSymbol TabPanel = new("TabPanel", Control);
    public static readonly TypeSymbol TabOverflowMode = new("TabOverflowMode", Object);
    public static readonly TypeSymbol PagePanel = new("PagePanel", Control);
    public static readonly TypeSymbol ListBox = new("ListBox", Control);
    public static readonly TypeSymbol ListBoxCellHit = new("ListBoxCellHit", Object);
    public static readonly TypeSymbol ListBoxCopyData = new("ListBoxCopyData", Object);
    public static readonly TypeSymbol ListBoxSelectionChangingData = new("ListBoxSelectionChangingData", Object);
    public static readonly TypeSymbol ListBoxCellType = new("ListBoxCellType", Object);
    public static readonly TypeSymbol ListBoxSortDirection = new("ListBoxSortDirection", Object);
    public static readonly TypeSymbol SearchField = new("SearchField", Control);
    public static readonly TypeSymbol TagField = new("TagField", Control);
    public static readonly TypeSymbol AudioPlayer = new("AudioPlayer", Control);
    public static readonly TypeSymbol AudioOutput = new("AudioOutput", Object);
    public static readonly TypeSymbol AudioCaptureFrame = new("AudioCaptureFrame", Object);
    public static readonly TypeSymbol DuplexAudio = new("DuplexAudio", Object);
    public static readonly TypeSymbol AudioSampleFormat = new("AudioSampleFormat", Object);
    public static readonly TypeSymbol SpeechSynthesiser = new("SpeechSynthesiser", Object);
    public static readonly TypeSymbol ImageViewer = new("ImageViewer", Control);
    public static readonly TypeSymbol MarkdownViewer = new("MarkdownViewer", Control);
    public static readonly TypeSymbol MarkdownSection = new("MarkdownSection", Object);
    public static readonly TypeSymbol MarkdownCopyResult = new("MarkdownCopyResult", Object);
    public static readonly TypeSymbol HTMLViewer = new("HTMLViewer", Control);
    public static readonly TypeSymbol HTMLViewerDownload = new("HTMLViewerDownload", Object);
    public static readonly TypeSymbol HTMLViewerDownloadPolicy = new("HTMLViewerDownloadPolicy", Object);
    public static readonly TypeSymbol HTMLViewerDownloadState = new("HTMLViewerDownloadState", Object);
    public static readonly TypeSymbol HTMLViewerDownloadError = new("HTMLViewerDownloadError", Object);
    public static readonly TypeSymbol FileUploader = new("FileUploader", Control);
    public static readonly TypeSymbol FileUpload = new("FileUpload", Object);
    public static readonly TypeSymbol FileUploadState = new("FileUploadState", Object);
    public static readonly TypeSymbol FileUploadError = new("FileUploadError", Object);
    public static readonly TypeSymbol ImageStretch = new("ImageStretch", Object);
    public static readonly TypeSymbol ImageStretchDirection = new("ImageStretchDirection", Object);
    public static readonly TypeSymbol ImageAlignment = new("ImageAlignment", Object);
    public static readonly TypeSymbol Chart = new("Chart", Control);
    public static readonly TypeSymbol ChartType = new("ChartType", Object);
    public static readonly TypeSymbol PDFViewer = new("PDFViewer", Control);
    public static readonly TypeSymbol VideoPlayer = new("VideoPlayer", Control);
    public static readonly TypeSymbol VideoPlayerState = new("VideoPlayerState", Object);
    public static readonly TypeSymbol VideoPlayerError = new("VideoPlayerError", Object);
    public static readonly TypeSymbol VideoPlayerControlStyle = new("VideoPlayerControlStyle", Object);
    public static readonly TypeSymbol PDFZoomMode = new("PDFZoomMode", Object);
    public static readonly TypeSymbol PDFViewerError = new("PDFViewerError", Object);
    public static readonly TypeSymbol BarcodeScanner = new("BarcodeScanner", Object);
    public static readonly TypeSymbol BarcodeScanResult = new("BarcodeScanResult", Object);
    public static readonly TypeSymbol BarcodeScanFormat = new("BarcodeScanFormat", Object);
    public static readonly TypeSymbol BarcodeScanStatus = new("BarcodeScanStatus", Object);
    public static readonly TypeSymbol BarcodeFormat = new("BarcodeFormat", Object);
    public static readonly TypeSymbol ShapeControl = new("ShapeControl", Control);
    public static readonly TypeSymbol ShapeType = new("ShapeType", Object);
    public static readonly TypeSymbol NavigationBar = new("NavigationBar", Control);
    public static readonly TypeSymbol NavigationBarItem = new("NavigationBarItem", Object);
    /// <summary>
    /// NavigationBarAction and NavigationBarSeparator take NavigationBarItem as parent, which is
    /// initialised on the line above. Either one is assignable to a NavigationBarItem target, while
    /// NavigationBarItem itself is not a Control.
    /// </summary>
    public static readonly TypeSymbol NavigationBarAction = new("NavigationBarAction", NavigationBarItem);
    public static readonly TypeSymbol NavigationBarSeparator = new("NavigationBarSeparator", NavigationBarItem);
    public static readonly TypeSymbol NavigationBarCollapseMode = new("NavigationBarCollapseMode", Object);
    public static readonly TypeSymbol NavigationBarItemPlacement = new("NavigationBarItemPlacement", Object);
    public static readonly TypeSymbol TreeView = new("TreeView", Control);
    public static readonly TypeSymbol TreeViewNode = new("TreeViewNode", Object);
    public static readonly TypeSymbol Graphics = new("Graphics", Object);
    public static readonly TypeSymbol GraphicsPath = new("GraphicsPath", Object);
    public static readonly TypeSymbol Picture = new("Picture", Object);
    public static readonly TypeSymbol Printers = new("Printers", Object);
    public static readonly TypeSymbol PageOrientation = new("PageOrientation", Object);
    public static readonly TypeSymbol PrinterSetup = new("PrinterSetup", Object);
    public static readonly TypeSymbol PrintJob = new("PrintJob", Object);
    public static readonly TypeSymbol PrintPageContext = new("PrintPageContext", Object);
    public static readonly TypeSymbol PdfConformance = new("PdfConformance", Object);
    public static readonly TypeSymbol PdfFileRelationship = new("PdfFileRelationship", Object);
    public static readonly TypeSymbol PdfSaveOptions = new("PdfSaveOptions", Object);
    public static readonly TypeSymbol PdfEmbeddedFile = new("PdfEmbeddedFile", Object);
    /// <summary>
    /// Colour is a value type outside the numeric, text and date group, so Nothing cannot be
    /// assigned to it.
    /// </summary>
    public static readonly TypeSymbol Colour = new("Colour", Object, isValueType: true);
    public static readonly TypeSymbol MouseCursor = new("MouseCursor", Object);
    public static readonly TypeSymbol MouseButton = new("MouseButton", Object);
    public static readonly TypeSymbol Key = new("Key", Object);
    public static readonly TypeSymbol Keyboard = new("Keyboard", Object);
    public static readonly TypeSymbol CharacterCase = new("CharacterCase", Object);
    public static readonly TypeSymbol LineDash = new("LineDash", Object);
    public static readonly TypeSymbol TextAlignment = new("TextAlignment", Object);
    public static readonly TypeSymbol ButtonStyle = new("ButtonStyle", Object);
    public static readonly TypeSymbol SelectionMode = new("SelectionMode", Object);
    public static readonly TypeSymbol DragData = new("DragData", Object);
    public static readonly TypeSymbol DragItem = new("DragItem", Object);
    public static readonly TypeSymbol ContextMenu = new("ContextMenu", Object);
    public static readonly TypeSymbol MenuItem = new("MenuItem", Object);
    /// <summary>
    /// Menu and MenuSeparator derive from MenuItem, so either can stand where a MenuItem is
    /// expected. MenuBar does not, because its parent is Object.
    /// </summary>
    public static readonly TypeSymbol Menu = new("Menu", MenuItem);
    public static readonly TypeSymbol MenuBar = new("MenuBar", Object);
    public static readonly TypeSymbol MenuSeparator = new("MenuSeparator", MenuItem);
    public static readonly TypeSymbol MenuItemRole = new("MenuItemRole", Object);
    public static readonly TypeSymbol MenuItemAction = new("MenuItemAction", Object);
    public static readonly TypeSymbol Toolbar = new("Toolbar", Object);
    public static readonly TypeSymbol ToolbarItem = new("ToolbarItem", Object);
    /// <summary>
    /// ToolbarActionItem is a middle level. ToolbarButton, ToolbarToggleButton, ToolbarMenuButton
    /// and ToolbarSplitButton are assignable to both ToolbarActionItem and ToolbarItem.
    /// ToolbarLabel, ToolbarSeparator and the two space items reach only ToolbarItem.
    /// </summary>
    public static readonly TypeSymbol ToolbarActionItem = new("ToolbarActionItem", ToolbarItem);
    public static readonly TypeSymbol ToolbarSegmentedButton = new("ToolbarSegmentedButton", ToolbarItem);
    public static readonly TypeSymbol ToolbarLabel = new("ToolbarLabel", ToolbarItem);
    public static readonly TypeSymbol ToolbarSearchField = new("ToolbarSearchField", ToolbarItem);
    /// <summary>
    /// ToolbarButton needs ToolbarActionItem, which in turn needs ToolbarItem; both are declared
    /// above. Its full chain of ToolbarActionItem, ToolbarItem and Object is therefore in place
    /// when IsSubtypeOf walks it.
    /// </summary>
    public static readonly TypeSymbol ToolbarButton = new("ToolbarButton", ToolbarActionItem);
    public static readonly TypeSymbol ToolbarToggleButton = new("ToolbarToggleButton", ToolbarActionItem);
    public static readonly TypeSymbol ToolbarMenuButton = new("ToolbarMenuButton", ToolbarActionItem);
    public static readonly TypeSymbol ToolbarSplitButton = new("ToolbarSplitButton", ToolbarActionItem);
    public static readonly TypeSymbol ToolbarSeparator = new("ToolbarSeparator", ToolbarItem);
    public static readonly TypeSymbol ToolbarFixedSpace = new("ToolbarFixedSpace", ToolbarItem);
    public static readonly TypeSymbol ToolbarFlexibleSpace = new("ToolbarFlexibleSpace", ToolbarItem);
    public static readonly TypeSymbol ToolbarDensity = new("ToolbarDensity", Object);
    public static readonly TypeSymbol ToolbarLabelPosition = new("ToolbarLabelPosition", Object);
    public static readonly TypeSymbol ToolbarOverflowButtonVisibility = new("ToolbarOverflowButtonVisibility", Object);
    public static readonly TypeSymbol ToolbarItemOverflow = new("ToolbarItemOverflow", Object);
    public static readonly TypeSymbol SymbolPosition = new("SymbolPosition", Object);
    public static readonly TypeSymbol SystemSymbol = new("SystemSymbol", Object);
    public static readonly TypeSymbol MessageDialog = new("MessageDialog", Object);
    public static readonly TypeSymbol MessageDialogIcon = new("MessageDialogIcon", Object);
    public static readonly TypeSymbol MessageDialogButton = new("MessageDialogButton", Object);
    public static readonly TypeSymbol OpenFileDialog = new("OpenFileDialog", Object);
    public static readonly TypeSymbol SaveFileDialog = new("SaveFileDialog", Object);
    public static readonly TypeSymbol SelectFolderDialog = new("SelectFolderDialog", Object);
    public static readonly TypeSymbol Clipboard = new("Clipboard", Object);
    public static readonly TypeSymbol Display = new("Display", Object);
    public static readonly TypeSymbol Fonts = new("Fonts", Object);
    public static readonly TypeSymbol ThemeColours = new("ThemeColours", Object);
    public static readonly TypeSymbol System = new("System", Object);
    /// <summary>
    /// This name contains a dot, so Name is "System.Platforms". FromBuiltInName finds this symbol
    /// only when given that exact dotted text, apart from case; a lookup for "Platforms" alone
    /// returns null. System.Architectures below follows the same pattern.
    /// </summary>
    public static readonly TypeSymbol SystemPlatforms = new("System.Platforms", Object);
    public static readonly TypeSymbol SystemArchitectures = new("System.Architectures", Object);
    public static readonly TypeSymbol FileSystemItem = new("FileSystemItem", Object);
    public static readonly TypeSymbol SpecialFolder = new("SpecialFolder", Object);
    public static readonly TypeSymbol Volume = new("Volume", Object);
    public static readonly TypeSymbol Maths = new("Maths", Object);
    public static readonly TypeSymbol Zip = new("Zip", Object);
    public static readonly TypeSymbol ZipCreateOptions = new("ZipCreateOptions", Object);
    public static readonly TypeSymbol ZipWriter = new("ZipWriter", Object);
    public static readonly TypeSymbol ZipWriterOptions = new("ZipWriterOptions", Object);
    public static readonly TypeSymbol ZipEntryOptions = new("ZipEntryOptions", Object);
    public static readonly TypeSymbol ZipFolderOptions = new("ZipFolderOptions", Object);
    public static readonly TypeSymbol ZipExtractOptions = new("ZipExtractOptions", Object);
    public static readonly TypeSymbol ZipEntry = new("ZipEntry", Object);
    public static readonly TypeSymbol ZipCompression = new("ZipCompression", Object);
    public static readonly TypeSymbol SevenZip = new("SevenZip", Object);
    public static readonly TypeSymbol SevenZipCreateOptions = new("SevenZipCreateOptions", Object);
    public static readonly TypeSymbol SevenZipWriter = new("SevenZipWriter", Object);
    public static readonly TypeSymbol SevenZipWriterOptions = new("SevenZipWriterOptions", Object);
    public static readonly TypeSymbol SevenZipFolderOptions = new("SevenZipFolderOptions", Object);
    public static readonly TypeSymbol SevenZipExtractOptions = new("SevenZipExtractOptions", Object);
    public static readonly TypeSymbol SevenZipReadOptions = new("SevenZipReadOptions", Object);
    public static readonly TypeSymbol SevenZipEntry = new("SevenZipEntry", Object);
    public static readonly TypeSymbol SevenZipCompressionMethod = new("SevenZipCompressionMethod", Object);
    public static readonly TypeSymbol EndOfLine = new("EndOfLine", Object);
    public static readonly TypeSymbol TextEncoding = new("TextEncoding", Object);
    public static readonly TypeSymbol Crypto = new("Crypto", Object);
    public static readonly TypeSymbol HashAlgorithm = new("HashAlgorithm", Object);
    public static readonly TypeSymbol URL = new("URL", Object);
    public static readonly TypeSymbol URLConnection = new("URLConnection", Object);
    public static readonly TypeSymbol HTTPResponse = new("HTTPResponse", Object);
    public static readonly TypeSymbol HTTPResponseHeaders = new("HTTPResponseHeaders", Object);
    public static readonly TypeSymbol MultipartFormData = new("MultipartFormData", Object);
    /// <summary>
    /// NetworkException, SocketException, SerialException, LLMException, ShellException,
    /// RegExException and DatabaseException all take RuntimeException as parent, so each is
    /// assignable to RuntimeException and Exception. NetworkError, SocketError and SerialError are
    /// parented on Object and are outside that hierarchy.
    /// </summary>
    public static readonly TypeSymbol NetworkException = new("NetworkException", RuntimeException);
    public static readonly TypeSymbol NetworkError = new("NetworkError", Object);
    public static readonly TypeSymbol TCPClient = new("TCPClient", Object);
    public static readonly TypeSymbol TCPServer = new("TCPServer", Object);
    public static readonly TypeSymbol UDPSocket = new("UDPSocket", Object);
    public static readonly TypeSymbol WebSocket = new("WebSocket", Object);
    public static readonly TypeSymbol WebSocketConnection = new("WebSocketConnection", Object);
    public static readonly TypeSymbol Datagram = new("Datagram", Object);
    public static readonly TypeSymbol SocketError = new("SocketError", Object);
    public static readonly TypeSymbol SocketException = new("SocketException", RuntimeException);
    public static readonly TypeSymbol SerialDevice = new("SerialDevice", Object);
    public static readonly TypeSymbol SerialConnection = new("SerialConnection", Object);
    public static readonly TypeSymbol SerialException = new("SerialException", RuntimeException);
    public static readonly TypeSymbol SerialError = new("SerialError", Object);
    public static readonly TypeSymbol SerialParity = new("SerialParity", Object);
    public static readonly TypeSymbol SerialStopBits = new("SerialStopBits", Object);
    public static readonly TypeSymbol SerialFlowControl = new("SerialFlowControl", Object);
    public static readonly TypeSymbol SerialLineState = new("SerialLineState", Object);
    public static readonly TypeSymbol SerialTransport = new("SerialTransport", Object);
    public static readonly TypeSymbol JSONItem = new("JSONItem", Object);
    public static readonly TypeSymbol LLMClient = new("LLMClient", Object);
    public static readonly TypeSymbol LLMConversation = new("LLMConversation", Object);
    public static readonly TypeSymbol LLMMessage = new("LLMMessage", Object);
    public static readonly TypeSymbol LLMContentPart = new("LLMContentPart", Object);
    public static readonly TypeSymbol LLMRequestOptions = new("LLMRequestOptions", Object);
    public static readonly TypeSymbol LLMResponse = new("LLMResponse", Object);
    public static readonly TypeSymbol LLMStreamEvent = new("LLMStreamEvent", Object);
    public static readonly TypeSymbol LLMToolDefinition = new("LLMToolDefinition", Object);
    public static readonly TypeSymbol LLMToolCall = new("LLMToolCall", Object);
    public static readonly TypeSymbol LLMToolResult = new("LLMToolResult", Object);
    public static readonly TypeSymbol LLMTool = new("LLMTool", Object);
    public static readonly TypeSymbol LLMUsage = new("LLMUsage", Object);
    public static readonly TypeSymbol LLMCapabilities = new("LLMCapabilities", Object);
    public static readonly TypeSymbol LLMCapability = new("LLMCapability", Object);
    public static readonly TypeSymbol LLMException = new("LLMException", RuntimeException);
    public static readonly TypeSymbol LLMMessageRole = new("LLMMessageRole", Object);
    public static readonly TypeSymbol LLMContentKind = new("LLMContentKind", Object);
    public static readonly TypeSymbol LLMSupport = new("LLMSupport", Object);
    public static readonly TypeSymbol LLMFinishReason = new("LLMFinishReason", Object);
    public static readonly TypeSymbol LLMReasoningMode = new("LLMReasoningMode", Object);
    public static readonly TypeSymbol LLMReasoningEffort = new("LLMReasoningEffort", Object);
    public static readonly TypeSymbol LLMToolChoice = new("LLMToolChoice", Object);
    public static readonly TypeSymbol LLMErrorKind = new("LLMErrorKind", Object);
    public static readonly TypeSymbol LLMStreamEventKind = new("LLMStreamEventKind", Object);
    public static readonly TypeSymbol XMLNode = new("XMLNode", Object);
    public static readonly TypeSymbol HTMLDocument = new("HTMLDocument", Object);
    public static readonly TypeSymbol HTMLElement = new("HTMLElement", Object);
    /// <summary>
    /// Currency and Duration are value types, so Nothing is rejected for them. Neither sits under
    /// Number, so the parent chain does not link them to numeric targets.
    /// </summary>
    public static readonly TypeSymbol Currency = new("Currency", Object, isValueType: true);
    public static readonly TypeSymbol Duration = new("Duration", Object, isValueType: true);
    public static readonly TypeSymbol Locale = new("Locale", Object);
    public static readonly TypeSymbol TimeZone = new("TimeZone", Object);
    public static readonly TypeSymbol Vector2 = new("Vector2", Object);
    public static readonly TypeSymbol Matrix = new("Matrix", Object);
    public static readonly TypeSymbol PathGrid = new("PathGrid", Object);
    public static readonly TypeSymbol Random = new("Random", Object);
    public static readonly TypeSymbol CommandLineParser = new("CommandLineParser", Object);
    public static readonly TypeSymbol MemoryBlock = new("MemoryBlock", Object);
    public static readonly TypeSymbol Timer = new("Timer", Object);
    public static readonly TypeSymbol BinaryStream = new("BinaryStream", Object);
    public static readonly TypeSymbol BZip2Reader = new("BZip2Reader", Object);
    public static readonly TypeSymbol TextStream = new("TextStream", Object);
    public static readonly TypeSymbol Shell = new("Shell", Object);
    public static readonly TypeSymbol ShellException = new("ShellException", RuntimeException);
    public static readonly TypeSymbol RegEx = new("RegEx", Object);
    public static readonly TypeSymbol RegExMatch = new("RegExMatch", Object);
    public static readonly TypeSymbol RegExGroup = new("RegExGroup", Object);
    public static readonly TypeSymbol RegExOptions = new("RegExOptions", Object);
    public static readonly TypeSymbol RegExException = new("RegExException", RuntimeException);
    /// <summary>
    /// Task here has no type arguments; TaskOf builds the parameterized form. Both share the name
    /// "Task", so IsTask and UsesLegacyBuiltInCovariance treat them alike. Equals does not, because
    /// this instance has null TypeArguments while TaskOf's instance has one argument.
    /// </summary>
    public static readonly TypeSymbol Task = new("Task", Object);
    public static readonly TypeSymbol CancellationTokenSource = new("CancellationTokenSource", Object);
    public static readonly TypeSymbol CancellationToken = new("CancellationToken", Object);
    public static readonly TypeSymbol CriticalSection = new("CriticalSection", Object);
    public static readonly TypeSymbol Semaphore = new("Semaphore", Object);
    public static readonly TypeSymbol TaskStatus = new("TaskStatus", Object);
    public static readonly TypeSymbol WorkerPool = new("WorkerPool", Object);
    public static readonly TypeSymbol WorkerProject = new("WorkerProject", Object);
    public static readonly TypeSymbol Workers = new("Workers", Object);
    public static readonly TypeSymbol WorkerJob = new("WorkerJob", Object);
    public static readonly TypeSymbol WorkerJobContext = new("WorkerJobContext", Object);
    public static readonly TypeSymbol WorkerMessage = new("WorkerMessage", Object);
    public static readonly TypeSymbol WorkerPriority = new("WorkerPriority", Object);
    public static readonly TypeSymbol WorkerJobStatus = new("WorkerJobStatus", Object);
    public static readonly TypeSymbol RoundingMode = new("RoundingMode", Object);
    /// <summary>
    /// TaskCancelledException is a RuntimeException. AggregateException on the next line sits
    /// directly under Exception and is therefore not assignable to RuntimeException.
    /// </summary>
    public static readonly TypeSymbol TaskCancelledException = new("TaskCancelledException", RuntimeException);
    public static readonly TypeSymbol AggregateException = new("AggregateException", Exception);
    public static readonly TypeSymbol Database = new("Database", Object);
    public static readonly TypeSymbol SQLiteDatabase = new("SQLiteDatabase", Object);
    public static readonly TypeSymbol MySQLDatabase = new("MySQLDatabase", Object);
    public static readonly TypeSymbol PostgreSQLDatabase = new("PostgreSQLDatabase", Object);
    public static readonly TypeSymbol PostgreSQLNotificationListener = new("PostgreSQLNotificationListener", Object);
    public static readonly TypeSymbol SQLServerDatabase = new("SQLServerDatabase", Object);
    public static readonly TypeSymbol ODBCDatabase = new("ODBCDatabase", Object);
    public static readonly TypeSymbol RecordSet = new("RecordSet", Object);
    public static readonly TypeSymbol DatabaseColumn = new("DatabaseColumn", Object);
    public static readonly TypeSymbol DatabaseRow = new("DatabaseRow", Object);
    public static readonly TypeSymbol DatabaseColumnType = new("DatabaseColumnType", Object);
    public static readonly TypeSymbol PreparedStatement = new("PreparedStatement", Object);
    public static readonly TypeSymbol DatabaseException = new("DatabaseException", RuntimeException);
    /// <summary>
    /// These unparameterized Array, Dictionary, HashSet and KeyValuePair definitions are what
    /// FromBuiltInName returns for those names. The factory methods below create new parameterized
    /// instances with the same names rather than reusing these fields. A ReferenceEquals test
    /// against these fields therefore fails for constructed instances; compare them with Equals or
    /// the Is* name checks instead.
    /// </summary>
    public static readonly TypeSymbol Array = new("Array", Object);
    public static readonly TypeSymbol Dictionary = new("Dictionary", Object);
    public static readonly TypeSymbol HashSet = new("HashSet", Object);
    public static readonly TypeSymbol KeyValuePair = new("KeyValuePair", Object);
    public static readonly TypeSymbol Encoding = new("Encoding", Object);
    public static readonly TypeSymbol Comparable = new("Comparable", Object);
    public static readonly TypeSymbol Iterable = new("Iterable", Object);
    public static readonly TypeSymbol Iterator = new("Iterator", Object);
    public static readonly TypeSymbol TypeInfo = new("TypeInfo", Object);
    public static readonly TypeSymbol MethodInfo = new("MethodInfo", Object);
    public static readonly TypeSymbol PropertyInfo = new("PropertyInfo", Object);
    public static readonly TypeSymbol FieldInfo = new("FieldInfo", Object);
    public static readonly TypeSymbol ParameterInfo = new("ParameterInfo", Object);

    // Nothing is the type of the Nothing literal — assignable to any reference type
    public static readonly TypeSymbol Nothing = new("Nothing");

    // Unknown is used during semantic analysis before types are resolved
    public static readonly TypeSymbol Unknown = new("Unknown");

    // Void is used when no value is returned (Subroutine, Print, Read, Assert, Call)
    public static readonly TypeSymbol Void = new("Void");

    /// <summary>
    /// Name is the type's identity for every comparison in this class. Equals, GetHashCode, the Is*
    /// checks and FromBuiltInName all compare it ignoring case, so "integer" and "Integer" name the
    /// same type.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Parent is the single inheritance link that IsSubtypeOf follows upward. It is null for
    /// Object, Nothing, Unknown and Void, and for any type built through the public constructor
    /// without a parent. Parent is not part of equality: two symbols with the same name and type
    /// arguments but different parents compare equal.
    /// </summary>
    public TypeSymbol? Parent { get; }
    /// <summary>
    /// IsValueType matters only to the Nothing rule in IsAssignableTo, which refuses Nothing for
    /// value-type targets. Construct copies it from the definition, and the collection and Task
    /// factories always set it to false.
    /// </summary>
    public bool IsValueType { get; }
    /// <summary>
    /// IsTypeParameter is true only for symbols made by TypeParameter. Equals and GetHashCode
    /// include it, so a type parameter with the same name as a real type, such as "String", is
    /// never equal to the String symbol.
    /// </summary>
    public bool IsTypeParameter { get; }
    /// <summary>
    /// TypeArguments is null for plain types and holds the arguments in declaration order for
    /// constructed ones; Dictionary keeps the key at index 0 and the value at index 1. Null and an
    /// empty list both make IsParameterized false, but Equals still tells them apart.
    /// </summary>
    public IReadOnlyList<TypeSymbol>? TypeArguments { get; }

    /// <summary>
    /// The public constructor always leaves TypeArguments null and IsTypeParameter false, so
    /// anything built here is a plain, non-generic type. Generic instances and type parameters have
    /// to come through the static factories.
    /// </summary>
    public TypeSymbol(string name, TypeSymbol? parent = null, bool isValueType = false)
    {
        Name = name;
        Parent = parent;
        IsValueType = isValueType;
    }

    /// <summary>
    /// The private constructor is the only path that sets TypeArguments or IsTypeParameter, and
    /// every factory below goes through it.
    /// </summary>
    private TypeSymbol(string name, TypeSymbol? parent, IReadOnlyList<TypeSymbol>? typeArguments, bool isValueType = false, bool isTypeParameter = false)
    {
        Name = name;
        Parent = parent;
        TypeArguments = typeArguments;
        IsValueType = isValueType;
        IsTypeParameter = isTypeParameter;
    }

    /// <summary>
    /// IsArray and its sibling checks test the name only. They are true for the bare definition,
    /// for every constructed instance with that name, and for any type built through the public
    /// constructor with that name in any casing.
    /// </summary>
    public bool IsArray => Name.Equals("Array", StringComparison.OrdinalIgnoreCase);
    public bool IsDictionary => Name.Equals("Dictionary", StringComparison.OrdinalIgnoreCase);
    public bool IsHashSet => Name.Equals("HashSet", StringComparison.OrdinalIgnoreCase);
    public bool IsKeyValuePair => Name.Equals("KeyValuePair", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A type counts as parameterized only when it has at least one argument. ArrayOf(Integer) is
    /// parameterized; the Array field is not.
    /// </summary>
    public bool IsParameterized => TypeArguments is { Count: > 0 };
    /// <summary>
    /// ArrayElementType needs both the Array name and exactly one argument. ArrayOf(String) gives
    /// String. The bare Array field gives null, and so would an Array built through Construct with
    /// two arguments.
    /// </summary>
    public TypeSymbol? ArrayElementType => IsArray && TypeArguments is { Count: 1 } ? TypeArguments[0] : null;
    /// <summary>
    /// The Dictionary accessors require exactly two arguments, reading the key from index 0 and the
    /// value from index 1. DictionaryOf(String, Integer) gives String and Integer; with any other
    /// count both accessors return null.
    /// </summary>
    public TypeSymbol? DictionaryKeyType => IsDictionary && TypeArguments is { Count: 2 } ? TypeArguments[0] : null;
    public TypeSymbol? DictionaryValueType => IsDictionary && TypeArguments is { Count: 2 } ? TypeArguments[1] : null;
    /// <summary>
    /// HashSetElementType mirrors ArrayElementType: it needs the HashSet name plus exactly one
    /// argument, and otherwise returns null.
    /// </summary>
    public TypeSymbol? HashSetElementType => IsHashSet && TypeArguments is { Count: 1 } ? TypeArguments[0] : null;
    /// <summary>
    /// KeyValuePair uses the same two-slot layout as Dictionary, key first and value second, so
    /// KeyValuePairOf(String, Double) yields String and Double.
    /// </summary>
    public TypeSymbol? KeyValuePairKeyType => IsKeyValuePair && TypeArguments is { Count: 2 } ? TypeArguments[0] : null;
    public TypeSymbol? KeyValuePairValueType => IsKeyValuePair && TypeArguments is { Count: 2 } ? TypeArguments[1] : null;

    /// <summary>
    /// Construct copies the definition's name and IsValueType, takes the supplied parent if there
    /// is one and otherwise the definition's parent, and always clears IsTypeParameter. If
    /// typeArguments is null, the result is equal to a plain definition of that name, since the
    /// names match, both flags are false and both argument lists are null.
    /// </summary>
    public static TypeSymbol Construct(TypeSymbol definition, IReadOnlyList<TypeSymbol>? typeArguments, TypeSymbol? parent = null)
        => new(definition.Name, parent ?? definition.Parent, typeArguments, definition.IsValueType, false);

    /// <summary>
    /// TypeParameter marks the symbol so that it equals only other type parameters with the same
    /// name and arguments. Its parent defaults to Object, so IsSubtypeOf from a type parameter
    /// reaches Object. A supplied parent is walked first; for example, TypeParameter("T", Control)
    /// is a subtype of Control.
    /// </summary>
    public static TypeSymbol TypeParameter(string name, TypeSymbol? parent = null)
        => new(name, parent ?? Object, null, false, true);

    /// <summary>
    /// ArrayOf returns a new instance on each call, parented on Object and never a value type. Two
    /// calls with equal elements give distinct objects that Equals still matches, so
    /// ArrayOf(Integer).Equals(ArrayOf(Integer)) is true. Nested calls such as
    /// ArrayOf(ArrayOf(Integer)) build multi-level arrays.
    /// </summary>
    public static TypeSymbol ArrayOf(TypeSymbol elementType)
        => new("Array", Object, [elementType], false, false);

    /// <summary>
    /// DictionaryOf stores the key and then the value, which is the order DictionaryKeyType and
    /// DictionaryValueType read back.
    /// </summary>
    public static TypeSymbol DictionaryOf(TypeSymbol keyType, TypeSymbol valueType)
        => new("Dictionary", Object, [keyType, valueType], false, false);

    /// <summary>
    /// HashSetOf builds a one-argument HashSet, which HashSetElementType and
    /// SubstituteGenericMemberType read at index 0.
    /// </summary>
    public static TypeSymbol HashSetOf(TypeSymbol elementType)
        => new("HashSet", Object, [elementType], false, false);

    /// <summary>
    /// TaskOf stores the result type as the only argument, so TaskResultType and the Result rule in
    /// SubstituteGenericMemberType can recover it.
    /// </summary>
    public static TypeSymbol TaskOf(TypeSymbol resultType)
        => new("Task", Object, [resultType], false, false);

    /// <summary>
    /// KeyValuePairOf keeps the same key-then-value order as DictionaryOf.
    /// </summary>
    public static TypeSymbol KeyValuePairOf(TypeSymbol keyType, TypeSymbol valueType)
        => new("KeyValuePair", Object, [keyType, valueType], false, false);

    /// <summary>
    /// IsTask matches by name like the other Is* checks, so the bare Task field also reports true.
    /// TaskResultType is non-null only when exactly one result type is present, as with
    /// TaskOf(Integer).
    /// </summary>
    public bool IsTask => Name.Equals("Task", StringComparison.OrdinalIgnoreCase);
    public TypeSymbol? TaskResultType => IsTask && TypeArguments is { Count: 1 } ? TypeArguments[0] : null;

    /// <summary>
    /// Resolves the type of a member used on a constructed built-in collection or task when that
    /// member is declared with a placeholder type. Object stands for the element, key, value or
    /// result, and a bare Array stands for an array of them. Each block fires only for the receiver
    /// kind it checks, since kinds are recognised by name and need their exact argument counts.
    /// Null means no rule applied; any receiver that is not a constructed Array, HashSet,
    /// Dictionary, KeyValuePair or Task gets null.
    /// </summary>
    public static TypeSymbol? SubstituteGenericMemberType(TypeSymbol receiverType, TypeSymbol memberType, string? memberName = null)
    {
        // For Array(Of T), an Object member becomes T and a bare Array member becomes the receiver
        // itself. With receiver ArrayOf(String), an Object member gives String, and an Array
        // member gives that same ArrayOf(String) instance.
        if (receiverType.ArrayElementType is not null)
        {
            // ReferenceEquals means only members declared with the shared Object field qualify. A
            // member typed with a different symbol named Object, such as one made by
            // Construct(Object, null), is left alone.
            if (ReferenceEquals(memberType, Object))
                return receiverType.ArrayElementType;

            // Only the unparameterized Array placeholder is rewritten. A member already typed as,
            // say, ArrayOf(Integer) has IsParameterized true, so it skips every block and the
            // method returns null.
            if (memberType.IsArray && !memberType.IsParameterized)
                return receiverType;
        }

        // For HashSet(Of T), an Object member becomes T. A bare Array member becomes a freshly
        // built Array(Of T) rather than the receiver, because the set and the array are different
        // kinds. With HashSetOf(Integer), an Array member becomes ArrayOf(Integer).
        if (receiverType.HashSetElementType is not null)
        {
            if (ReferenceEquals(memberType, Object))
                return receiverType.HashSetElementType;

            if (memberType.IsArray && !memberType.IsParameterized)
                return ArrayOf(receiverType.HashSetElementType);
        }

        // Both the key type and the value type must be present, which holds only for a Dictionary
        // with exactly two arguments. Within this block the member name decides between key and
        // value; Object members with other names still receive the value type.
        if (receiverType.DictionaryKeyType is not null && receiverType.DictionaryValueType is not null)
        {
            // This check must come before the general Object rule below, which would otherwise
            // answer with the value type. With DictionaryOf(String, Integer), a member named Key
            // in any casing gives String.
            if (string.Equals(memberName, "Key", StringComparison.OrdinalIgnoreCase) && ReferenceEquals(memberType, Object))
            {
                return receiverType.DictionaryKeyType;
            }

            // Every other Object-typed member resolves to the value type, whatever its name and
            // also when memberName is null. For DictionaryOf(String, Integer) that is Integer.
            if (ReferenceEquals(memberType, Object))
                return receiverType.DictionaryValueType;

            // Bare Array members are rewritten only when they are named Keys or Values. Any other
            // Array-typed dictionary member fails both tests, misses the later blocks too and ends
            // with null.
            if (memberType.IsArray && !memberType.IsParameterized)
            {
                // Keys and Values each yield a new array of the matching argument. With
                // DictionaryOf(String, Integer), Keys gives ArrayOf(String) and Values gives
                // ArrayOf(Integer).
                if (string.Equals(memberName, "Keys", StringComparison.OrdinalIgnoreCase))
                    return ArrayOf(receiverType.DictionaryKeyType);

                if (string.Equals(memberName, "Values", StringComparison.OrdinalIgnoreCase))
                    return ArrayOf(receiverType.DictionaryValueType);
            }
        }

        // Unlike the Dictionary block, a KeyValuePair rewrites an Object member only when it is
        // named Key or Value. Any other name, or a null name, falls through to the Task check and
        // then to null.
        if (receiverType.KeyValuePairKeyType is not null &&
            receiverType.KeyValuePairValueType is not null &&
            ReferenceEquals(memberType, Object))
        {
            // Name matching ignores case, so "key" and "KEY" also select the key type.
            if (string.Equals(memberName, "Key", StringComparison.OrdinalIgnoreCase))
                return receiverType.KeyValuePairKeyType;
            if (string.Equals(memberName, "Value", StringComparison.OrdinalIgnoreCase))
                return receiverType.KeyValuePairValueType;
        }

        // A Task result is substituted only for an Object member named Result. For TaskOf(String),
        // member Result gives String, while any other Object member of a task gives null.
        if (receiverType.TaskResultType is not null &&
            ReferenceEquals(memberType, Object) &&
            string.Equals(memberName, "Result", StringComparison.OrdinalIgnoreCase))
        {
            return receiverType.TaskResultType;
        }

        // Reached when no rule matched. This covers non-generic receivers, member types that are
        // already specific, and member names that none of the blocks accept.
        return null;
    }
    // Check if this type is compatible with the target type
    public bool IsAssignableTo(TypeSymbol target)
    {
        // Unknown (unresolved during analysis) is compatible with everything
        if (ReferenceEquals(this, Unknown) || ReferenceEquals(target, Unknown))
            return true;

        // Same type
        if (Equals(target)) return true;

        // This type is a subtype of target (walk up inheritance)
        if (IsSubtypeOf(target)) return true;

        // Any whole number can be assigned to a decimal-point number
        if (IntegralTypes.CanWiden(Name, target.Name)) return true;

        // Nothing can be assigned to any reference type (not value types)
        if (ReferenceEquals(this, Nothing) && !target.IsValueType && !target.IsArray
            && !ReferenceEquals(target, Void))
            return true;

        // An unparameterized Array is compatible with a parameterized Array target.
        if (IsArray && !IsParameterized && target.IsArray && target.IsParameterized)
            return true;

        // When the target is an unparameterized instance of a parameterized generic class,
        // allow it — this supports the pattern: Dim Stack(2) As Integer ... Dim s = Stack()
        if (string.Equals(Name, target.Name, StringComparison.OrdinalIgnoreCase) &&
            IsParameterized && !target.IsParameterized)
            return true;

        // Legacy built-ins are covariant in their element/member types.
        if (string.Equals(Name, target.Name, StringComparison.OrdinalIgnoreCase) &&
            UsesLegacyBuiltInCovariance() &&
            IsParameterized &&
            target.IsParameterized &&
            TypeArguments!.Count == target.TypeArguments!.Count)
        {
            // This loop runs only when four conditions hold: the same name ignoring case, a
            // built-in covariant kind, both sides parameterized, and equal argument counts.
            // Arguments are compared position by position. For DictionaryOf(String, Button) to
            // DictionaryOf(String, Control), String is checked against String and then Button
            // against Control, which passes through IsSubtypeOf. Any failing position rejects the
            // whole assignment.
            for (int i = 0; i < TypeArguments!.Count; i++)
            {
                // Fixed-width element types must match exactly or by subtype.
                if (IntegralTypes.IsFixedWidth(TypeArguments![i].Name) ||
                    IntegralTypes.IsFixedWidth(target.TypeArguments![i].Name))
                {
                    // When either argument's name is fixed width according to
                    // IntegralTypes.IsFixedWidth, only exact equality or a subtype link is
                    // accepted here. Numeric widening, which the recursive call below could permit
                    // through CanWiden, is therefore shut out for those element types. An Unknown
                    // argument also fails this test, because Unknown has no parent and never
                    // equals a named type.
                    if (!TypeArguments![i].Equals(target.TypeArguments![i]) &&
                        !TypeArguments![i].IsSubtypeOf(target.TypeArguments![i]))
                        return false;
                }
                // The recursive call applies every rule of this method to the pair, including the
                // Unknown, widening and Nothing rules. Nested collections such as Array(Of
                // Array(Of Button)) are therefore checked level by level, with recursion as deep
                // as the argument nesting. Fixed-width pairs that passed the stricter test above
                // must also pass this one.
                if (!TypeArguments![i].IsAssignableTo(target.TypeArguments![i]))
                    return false;
            }
            // Every position passed, so the constructed built-ins behave covariantly. When neither
            // element name is fixed width, ArrayOf(Button) is assignable to ArrayOf(Control).
            return true;
        }

        // No rule matched: the types differ, no parent chain links them, IntegralTypes does not
        // widen between their names, and none of the Nothing or collection cases applies. Window
        // against a Control target is one such pair in the parent tree, since Window's chain is
        // just Object.
        return false;
    }

    // Runtime Object collections intentionally do not enforce reified element
    // types. Keep this covariance scoped to those built-ins so user class
    // variance remains strict.
    internal bool UsesLegacyBuiltInCovariance() =>
        IsArray || IsDictionary || IsHashSet || IsKeyValuePair || IsTask;

    // Check if this type is a subtype of the target by walking the inheritance chain
    public bool IsSubtypeOf(TypeSymbol target)
    {
        // The walk starts at Parent rather than at this symbol, so a type is never its own
        // subtype; IsAssignableTo covers identity separately through Equals. Button starts at
        // Control, matches a Control target on the first step, and would match Object on the
        // second.
        var current = Parent;
        // Parents are fixed in the constructor and can refer only to symbols that already exist.
        // The chain therefore cannot loop, and it always ends at a symbol whose Parent is null.
        while (current is not null)
        {
            // Equals compares the name without case, the type-parameter flag and the arguments,
            // but not parents. An ancestor therefore matches whenever it has the same name and
            // arguments as the target, even if it is a different instance.
            if (current.Equals(target))
                return true;
            // For raw generic types (no type args), match by name alone
            // so Vector(Of Rectangle) is recognized as Vector
            if (current.IsParameterized && !target.IsParameterized &&
                string.Equals(current.Name, target.Name, StringComparison.OrdinalIgnoreCase))
                return true;
            // Step to the next ancestor. The raw-generic name match above lets a parent such as
            // Vector(Of Rectangle) satisfy a bare Vector target, but not the other way round,
            // because a parameterized target never takes that branch.
            current = current.Parent;
        }
        // The root was passed without a match. Object, Nothing, Unknown and Void have no parent,
        // so they are subtypes of nothing.
        return false;
    }

    // Exact type equality
    public bool Equals(TypeSymbol? other)
    {
        // Null never equals anything, including when reached through the object overload with a
        // null argument.
        if (other is null) return false;
        // Reference identity settles the common case of comparing a shared static symbol with
        // itself, such as Integer with Integer.
        if (ReferenceEquals(this, other)) return true;
        // Names are compared ignoring case, so a symbol built as "integer" equals Integer. Parent
        // and IsValueType are never consulted.
        if (!string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)) return false;
        // A type parameter and an ordinary type never match, even when they share a name.
        if (IsTypeParameter != other.IsTypeParameter) return false;
        // Two plain types with equal names are equal here; for example, Construct(Array, null)
        // equals the Array field.
        if (TypeArguments is null && other.TypeArguments is null) return true;
        // Exactly one side has arguments, so the bare Array field is not equal to
        // ArrayOf(Integer). An empty list is not null, so it is not equal to null arguments
        // either.
        if (TypeArguments is null || other.TypeArguments is null) return false;
        // Different argument counts never match, which keeps an Array with one argument apart from
        // one built with two.
        if (TypeArguments.Count != other.TypeArguments.Count) return false;
        // Arguments are compared in order and recursively. DictionaryOf(String, Integer) therefore
        // differs from DictionaryOf(Integer, String), and nested arrays are compared to their full
        // depth.
        for (int i = 0; i < TypeArguments.Count; i++)
        {
            if (!TypeArguments[i].Equals(other.TypeArguments[i]))
                return false;
        }
        // All positions matched, which includes the case of two empty argument lists.
        return true;
    }

    /// <summary>
    /// Routes object-typed comparisons to the typed overload; an argument that is null or not a
    /// TypeSymbol gives false.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is TypeSymbol other && Equals(other);

    /// <summary>
    /// The hash is built from exactly the inputs Equals uses, so equal symbols hash alike: the name
    /// through the case-insensitive comparer, the type-parameter flag, and each argument's own hash
    /// in order. Parent and IsValueType are left out, matching Equals.
    /// </summary>
    public override int GetHashCode()
    {
        // The case-insensitive comparer is required. Ordinary string hashing would give "Integer"
        // and "integer" different codes, although Equals treats them as one type.
        var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        // Folding in IsTypeParameter keeps a type parameter and a plain type with the same name
        // apart, mirroring the check in Equals.
        hash = HashCode.Combine(hash, IsTypeParameter);
        // Null arguments and an empty argument list produce the same hash even though Equals
        // distinguishes them. That is only a collision, because unequal values may share a hash.
        if (TypeArguments is not null)
        {
            // Arguments are combined in order, so DictionaryOf(String, Integer) and
            // DictionaryOf(Integer, String) generally hash differently. Nested arguments are
            // hashed recursively.
            foreach (var arg in TypeArguments)
                hash = HashCode.Combine(hash, arg.GetHashCode());
        }
        return hash;
    }

    /// <summary>
    /// Formats the type in the language's Of syntax. Argument names come from their own ToString,
    /// so nesting recurses: DictionaryOf(String, ArrayOf(Integer)) prints as "Dictionary(Of String,
    /// Array(Of Integer))".
    /// </summary>
    public override string ToString()
    {
        // Only a non-empty argument list gets the Of suffix; null or empty arguments print just
        // the name. ArrayOf(Integer) shows as "Array(Of Integer)", while the Array field shows as
        // "Array".
        if (TypeArguments is { Count: > 0 })
            return $"{Name}(Of {string.Join(", ", TypeArguments)})";
        // Name is printed exactly as stored, so a type parameter named T prints as "T", with
        // nothing marking it as a parameter.
        return Name;
    }

    // Create a TypeSymbol from a builtin type name string (e.g. "Integer", "String", "Boolean", "Object")
    public static TypeSymbol? FromBuiltInName(string name)
    {
        // Each test compares the whole input ignoring case and returns the shared static instance.
        // Looking up "object" therefore yields the very Object field that the ReferenceEquals
        // checks elsewhere expect. Tests run top to bottom and the first match wins. No test
        // matches Nothing, Unknown or Void, so those names give null here.
        if (string.Equals(name, "Object", StringComparison.OrdinalIgnoreCase)) return Object;
        if (string.Equals(name, "Boolean", StringComparison.OrdinalIgnoreCase)) return Boolean;
        // Number is a real lookup result, usable where any of its four numeric children may
        // appear.
        if (string.Equals(name, "Number", StringComparison.OrdinalIgnoreCase)) return Number;
        if (string.Equals(name, "Integer", StringComparison.OrdinalIgnoreCase)) return Integer;
        if (string.Equals(name, "Integer32", StringComparison.OrdinalIgnoreCase)) return Integer32;
        if (string.Equals(name, "UInteger32", StringComparison.OrdinalIgnoreCase)) return UInteger32;
        if (string.Equals(name, "Double", StringComparison.OrdinalIgnoreCase)) return Double;
        if (string.Equals(name, "Decimal", StringComparison.OrdinalIgnoreCase)) return Decimal;
        if (string.Equals(name, "String", StringComparison.OrdinalIgnoreCase)) return String;
        if (string.Equals(name, "DateTime", StringComparison.OrdinalIgnoreCase)) return DateTime;
        if (string.Equals(name, "Currency", StringComparison.OrdinalIgnoreCase)) return Currency;
        if (string.Equals(name, "Duration", StringComparison.OrdinalIgnoreCase)) return Duration;
        // The exception names map to their shared symbols, so a looked-up exception type keeps its
        // Parent chain and IsSubtypeOf can relate it to RuntimeException and Exception.
        if (string.Equals(name, "Exception", StringComparison.OrdinalIgnoreCase)) return Exception;
        if (string.Equals(name, "RuntimeException", StringComparison.OrdinalIgnoreCase)) return RuntimeException;
        if (string.Equals(name, "DivisionByZeroException", StringComparison.OrdinalIgnoreCase)) return DivisionByZeroException;
        if (string.Equals(name, "IndexOutOfRangeException", StringComparison.OrdinalIgnoreCase)) return IndexOutOfRangeException;
        if (string.Equals(name, "TypeMismatchException", StringComparison.OrdinalIgnoreCase)) return TypeMismatchException;
        if (string.Equals(name, "NothingReferenceException", StringComparison.OrdinalIgnoreCase)) return NothingReferenceException;
        if (string.Equals(name, "InvalidArgumentException", StringComparison.OrdinalIgnoreCase)) return InvalidArgumentException;
        if (string.Equals(name, "KeyNotFoundException", StringComparison.OrdinalIgnoreCase)) return KeyNotFoundException;
        if (string.Equals(name, "IOException", StringComparison.OrdinalIgnoreCase)) return IOException;
        // The worker error names return symbols under WorkerException, three levels below
        // Exception.
        if (string.Equals(name, "WorkerException", StringComparison.OrdinalIgnoreCase)) return WorkerException;
        if (string.Equals(name, "WorkerConfigurationError", StringComparison.OrdinalIgnoreCase)) return WorkerConfigurationError;
        if (string.Equals(name, "WorkerQueueFullError", StringComparison.OrdinalIgnoreCase)) return WorkerQueueFullError;
        if (string.Equals(name, "WorkerStartError", StringComparison.OrdinalIgnoreCase)) return WorkerStartError;
        if (string.Equals(name, "WorkerProtocolError", StringComparison.OrdinalIgnoreCase)) return WorkerProtocolError;
        if (string.Equals(name, "WorkerCrashedError", StringComparison.OrdinalIgnoreCase)) return WorkerCrashedError;
        if (string.Equals(name, "WorkerRemoteError", StringComparison.OrdinalIgnoreCase)) return WorkerRemoteError;
        if (string.Equals(name, "WorkerCancelledError", StringComparison.OrdinalIgnoreCase)) return WorkerCancelledError;
        if (string.Equals(name, "StackFrame", StringComparison.OrdinalIgnoreCase)) return StackFrame;
        // Application names map to the shared symbols whose parents link them to Application.
        if (string.Equals(name, "Application", StringComparison.OrdinalIgnoreCase)) return Application;
        if (string.Equals(name, "CommandLineApplication", StringComparison.OrdinalIgnoreCase)) return CommandLineApplication;
        if (string.Equals(name, "DesktopApplication", StringComparison.OrdinalIgnoreCase)) return DesktopApplication;
        if (string.Equals(name, "WorkerApplication", StringComparison.OrdinalIgnoreCase)) return WorkerApplication;
        if (string.Equals(name, "WebApplication", StringComparison.OrdinalIgnoreCase)) return WebApplication;
        if (string.Equals(name, "WebSession", StringComparison.OrdinalIgnoreCase)) return WebSession;
        if (string.Equals(name, "MobileApplication", StringComparison.OrdinalIgnoreCase)) return MobileApplication;
        if (string.Equals(name, "MobileDocumentPicker", StringComparison.OrdinalIgnoreCase)) return MobileDocumentPicker;
        if (string.Equals(name, "MobilePage", StringComparison.OrdinalIgnoreCase)) return MobilePage;
        if (string.Equals(name, "MobilePageTitleStyle", StringComparison.OrdinalIgnoreCase)) return MobilePageTitleStyle;
        if (string.Equals(name, "MobileNavigation", StringComparison.OrdinalIgnoreCase)) return MobileNavigation;
        if (string.Equals(name, "MobileTabs", StringComparison.OrdinalIgnoreCase)) return MobileTabs;
        if (string.Equals(name, "MobileNavigationEventArgs", StringComparison.OrdinalIgnoreCase)) return MobileNavigationEventArgs;
        if (string.Equals(name, "MobileNavigationKind", StringComparison.OrdinalIgnoreCase)) return MobileNavigationKind;
        // These tests do not follow the order of the field declarations. Because each test
        // compares the full name, order matters only when two tests share a name, and then the
        // earlier test wins.
        if (string.Equals(name, "ToggleSwitch", StringComparison.OrdinalIgnoreCase)) return ToggleSwitch;
        if (string.Equals(name, "TextStyle", StringComparison.OrdinalIgnoreCase)) return TextStyle;
        if (string.Equals(name, "KeyboardType", StringComparison.OrdinalIgnoreCase)) return KeyboardType;
        if (string.Equals(name, "ReturnKeyType", StringComparison.OrdinalIgnoreCase)) return ReturnKeyType;
        if (string.Equals(name, "WebPage", StringComparison.OrdinalIgnoreCase)) return WebPage;
        if (string.Equals(name, "WebRequestHandler", StringComparison.OrdinalIgnoreCase)) return WebRequestHandler;
        if (string.Equals(name, "WebRequest", StringComparison.OrdinalIgnoreCase)) return WebRequest;
        if (string.Equals(name, "WebResponse", StringComparison.OrdinalIgnoreCase)) return WebResponse;
        if (string.Equals(name, "WebCookieOptions", StringComparison.OrdinalIgnoreCase)) return WebCookieOptions;
        if (string.Equals(name, "WebCookieSameSite", StringComparison.OrdinalIgnoreCase)) return WebCookieSameSite;
        if (string.Equals(name, "BrowserNotificationService", StringComparison.OrdinalIgnoreCase)) return BrowserNotificationService;
        if (string.Equals(name, "BrowserNotification", StringComparison.OrdinalIgnoreCase)) return BrowserNotification;
        if (string.Equals(name, "BrowserNotificationPermission", StringComparison.OrdinalIgnoreCase)) return BrowserNotificationPermission;
        if (string.Equals(name, "BrowserNotificationResult", StringComparison.OrdinalIgnoreCase)) return BrowserNotificationResult;
        if (string.Equals(name, "InAppNotificationService", StringComparison.OrdinalIgnoreCase)) return InAppNotificationService;
        if (string.Equals(name, "InAppNotification", StringComparison.OrdinalIgnoreCase)) return InAppNotification;
        if (string.Equals(name, "InAppNotificationKind", StringComparison.OrdinalIgnoreCase)) return InAppNotificationKind;
        if (string.Equals(name, "InAppNotificationPosition", StringComparison.OrdinalIgnoreCase)) return InAppNotificationPosition;
        if (string.Equals(name, "DesktopNotificationService", StringComparison.OrdinalIgnoreCase)) return DesktopNotificationService;
        if (string.Equals(name, "DesktopNotification", StringComparison.OrdinalIgnoreCase)) return DesktopNotification;
        if (string.Equals(name, "DesktopNotificationPermission", StringComparison.OrdinalIgnoreCase)) return DesktopNotificationPermission;
        if (string.Equals(name, "DesktopNotificationReceipt", StringComparison.OrdinalIgnoreCase)) return DesktopNotificationReceipt;
        if (string.Equals(name, "DesktopNotificationResult", StringComparison.OrdinalIgnoreCase)) return DesktopNotificationResult;
        if (string.Equals(name, "TrayIcon", StringComparison.OrdinalIgnoreCase)) return TrayIcon;
        if (string.Equals(name, "TrayIconAvailability", StringComparison.OrdinalIgnoreCase)) return TrayIconAvailability;
        // Control and the widget names below resolve to single shared symbols, so two lookups of
        // "Button" return the same instance.
        if (string.Equals(name, "Control", StringComparison.OrdinalIgnoreCase)) return Control;
        if (string.Equals(name, "ContainerControl", StringComparison.OrdinalIgnoreCase)) return ContainerControl;
        if (string.Equals(name, "ScrollBox", StringComparison.OrdinalIgnoreCase)) return ScrollBox;
        if (string.Equals(name, "GroupBox", StringComparison.OrdinalIgnoreCase)) return GroupBox;
        if (string.Equals(name, "Window", StringComparison.OrdinalIgnoreCase)) return Window;
        if (string.Equals(name, "DesignerComponent", StringComparison.OrdinalIgnoreCase)) return DesignerComponent;
        if (string.Equals(name, "Button", StringComparison.OrdinalIgnoreCase)) return Button;
        if (string.Equals(name, "ToggleButton", StringComparison.OrdinalIgnoreCase)) return ToggleButton;
        if (string.Equals(name, "Label", StringComparison.OrdinalIgnoreCase)) return Label;
        if (string.Equals(name, "Link", StringComparison.OrdinalIgnoreCase)) return Link;
        if (string.Equals(name, "TextField", StringComparison.OrdinalIgnoreCase)) return TextField;
        if (string.Equals(name, "NumericTextField", StringComparison.OrdinalIgnoreCase)) return NumericTextField;
        if (string.Equals(name, "TextArea", StringComparison.OrdinalIgnoreCase)) return TextArea;
        if (string.Equals(name, "RadioButton", StringComparison.OrdinalIgnoreCase)) return RadioButton;
        if (string.Equals(name, "CheckBox", StringComparison.OrdinalIgnoreCase)) return CheckBox;
        if (string.Equals(name, "Canvas", StringComparison.OrdinalIgnoreCase)) return Canvas;
        if (string.Equals(name, "GameCanvas", StringComparison.OrdinalIgnoreCase)) return GameCanvas;
        if (string.Equals(name, "Sprite", StringComparison.OrdinalIgnoreCase)) return Sprite;
        if (string.Equals(name, "CollisionMask", StringComparison.OrdinalIgnoreCase)) return CollisionMask;
        if (string.Equals(name, "TileLayer", StringComparison.OrdinalIgnoreCase)) return TileLayer;
        if (string.Equals(name, "TileProjection", StringComparison.OrdinalIgnoreCase)) return TileProjection;
        if (string.Equals(name, "PopupMenu", StringComparison.OrdinalIgnoreCase)) return PopupMenu;
        if (string.Equals(name, "SegmentedButton", StringComparison.OrdinalIgnoreCase)) return SegmentedButton;
        if (string.Equals(name, "RadioButtonGroup", StringComparison.OrdinalIgnoreCase)) return RadioButtonGroup;
        if (string.Equals(name, "MeterBar", StringComparison.OrdinalIgnoreCase)) return MeterBar;
        if (string.Equals(name, "RadialGauge", StringComparison.OrdinalIgnoreCase)) return RadialGauge;
        if (string.Equals(name, "ProgressBar", StringComparison.OrdinalIgnoreCase)) return ProgressBar;
        if (string.Equals(name, "Separator", StringComparison.OrdinalIgnoreCase)) return Separator;
        if (string.Equals(name, "Splitter", StringComparison.OrdinalIgnoreCase)) return Splitter;
        if (string.Equals(name, "Spinner", StringComparison.OrdinalIgnoreCase)) return Spinner;
        if (string.Equals(name, "Orientation", StringComparison.OrdinalIgnoreCase)) return Orientation;
        if (string.Equals(name, "TickPlacement", StringComparison.OrdinalIgnoreCase)) return TickPlacement;
        if (string.Equals(name, "Slider", StringComparison.OrdinalIgnoreCase)) return Slider;
        if (string.Equals(name, "DateTimePicker", StringComparison.OrdinalIgnoreCase)) return DateTimePicker;
        if (string.Equals(name, "Calendar", StringComparison.OrdinalIgnoreCase)) return Calendar;
        if (string.Equals(name, "CalendarItem", StringComparison.OrdinalIgnoreCase)) return CalendarItem;
        if (string.Equals(name, "CalendarViewMode", StringComparison.OrdinalIgnoreCase)) return CalendarViewMode;
        if (string.Equals(name, "TimePicker", StringComparison.OrdinalIgnoreCase)) return TimePicker;
        if (string.Equals(name, "DatePicker", StringComparison.OrdinalIgnoreCase)) return DatePicker;
        if (string.Equals(name, "Expander", StringComparison.OrdinalIgnoreCase)) return Expander;
        if (string.Equals(name, "ComboBox", StringComparison.OrdinalIgnoreCase)) return ComboBox;
        if (string.Equals(name, "ColourPicker", StringComparison.OrdinalIgnoreCase)) return ColourPicker;
        if (string.Equals(name, "ColourPickerView", StringComparison.OrdinalIgnoreCase)) return ColourPickerView;
        if (string.Equals(name, "ColourPickerPalette", StringComparison.OrdinalIgnoreCase)) return ColourPickerPalette;
        if (string.Equals(name, "TabPanel", StringComparison.OrdinalIgnoreCase)) return TabPanel;
        if (string.Equals(name, "TabOverflowMode", StringComparison.OrdinalIgnoreCase)) return TabOverflowMode;
        if (string.Equals(name, "PagePanel", StringComparison.OrdinalIgnoreCase)) return PagePanel;
        if (string.Equals(name, "ListBox", StringComparison.OrdinalIgnoreCase)) return ListBox;
        if (string.Equals(name, "ListBoxCellHit", StringComparison.OrdinalIgnoreCase)) return ListBoxCellHit;
        if (string.Equals(name, "ListBoxCopyData", StringComparison.OrdinalIgnoreCase)) return ListBoxCopyData;
        if (string.Equals(name, "ListBoxCellType", StringComparison.OrdinalIgnoreCase)) return ListBoxCellType;
        if (string.Equals(name, "SearchField", StringComparison.OrdinalIgnoreCase)) return SearchField;
        if (string.Equals(name, "TagField", StringComparison.OrdinalIgnoreCase)) return TagField;
        if (string.Equals(name, "AudioPlayer", StringComparison.OrdinalIgnoreCase)) return AudioPlayer;
        if (string.Equals(name, "AudioOutput", StringComparison.OrdinalIgnoreCase)) return AudioOutput;
        if (string.Equals(name, "AudioCaptureFrame", StringComparison.OrdinalIgnoreCase)) return AudioCaptureFrame;
        if (string.Equals(name, "DuplexAudio", StringComparison.OrdinalIgnoreCase)) return DuplexAudio;
        if (string.Equals(name, "AudioSampleFormat", StringComparison.OrdinalIgnoreCase)) return AudioSampleFormat;
        if (string.Equals(name, "SpeechSynthesiser", StringComparison.OrdinalIgnoreCase)) return SpeechSynthesiser;
        if (string.Equals(name, "ImageViewer", StringComparison.OrdinalIgnoreCase)) return ImageViewer;
        if (string.Equals(name, "MarkdownViewer", StringComparison.OrdinalIgnoreCase)) return MarkdownViewer;
        if (string.Equals(name, "MarkdownSection", StringComparison.OrdinalIgnoreCase)) return MarkdownSection;
        if (string.Equals(name, "MarkdownCopyResult", StringComparison.OrdinalIgnoreCase)) return MarkdownCopyResult;
        if (string.Equals(name, "HTMLViewer", StringComparison.OrdinalIgnoreCase)) return HTMLViewer;
        if (string.Equals(name, "HTMLViewerDownload", StringComparison.OrdinalIgnoreCase)) return HTMLViewerDownload;
        if (string.Equals(name, "HTMLViewerDownloadPolicy", StringComparison.OrdinalIgnoreCase)) return HTMLViewerDownloadPolicy;
        if (string.Equals(name, "HTMLViewerDownloadState", StringComparison.OrdinalIgnoreCase)) return HTMLViewerDownloadState;
        if (string.Equals(name, "HTMLViewerDownloadError", StringComparison.OrdinalIgnoreCase)) return HTMLViewerDownloadError;
        if (string.Equals(name, "FileUploader", StringComparison.OrdinalIgnoreCase)) return FileUploader;
        if (string.Equals(name, "FileUpload", StringComparison.OrdinalIgnoreCase)) return FileUpload;
        if (string.Equals(name, "FileUploadState", StringComparison.OrdinalIgnoreCase)) return FileUploadState;
        if (string.Equals(name, "FileUploadError", StringComparison.OrdinalIgnoreCase)) return FileUploadError;
        if (string.Equals(name, "ImageStretch", StringComparison.OrdinalIgnoreCase)) return ImageStretch;
        if (string.Equals(name, "ImageStretchDirection", StringComparison.OrdinalIgnoreCase)) return ImageStretchDirection;
        if (string.Equals(name, "ImageAlignment", StringComparison.OrdinalIgnoreCase)) return ImageAlignment;
        if (string.Equals(name, "Chart", StringComparison.OrdinalIgnoreCase)) return Chart;
        if (string.Equals(name, "ChartType", StringComparison.OrdinalIgnoreCase)) return ChartType;
        if (string.Equals(name, "VideoPlayer", StringComparison.OrdinalIgnoreCase)) return VideoPlayer;
        if (string.Equals(name, "VideoPlayerState", StringComparison.OrdinalIgnoreCase)) return VideoPlayerState;
        if (string.Equals(name, "VideoPlayerError", StringComparison.OrdinalIgnoreCase)) return VideoPlayerError;
        if (string.Equals(name, "VideoPlayerControlStyle", StringComparison.OrdinalIgnoreCase)) return VideoPlayerControlStyle;
        if (string.Equals(name, "PDFViewer", StringComparison.OrdinalIgnoreCase)) return PDFViewer;
        if (string.Equals(name, "PDFZoomMode", StringComparison.OrdinalIgnoreCase)) return PDFZoomMode;
        if (string.Equals(name, "PDFViewerError", StringComparison.OrdinalIgnoreCase)) return PDFViewerError;
        if (string.Equals(name, "BarcodeScanner", StringComparison.OrdinalIgnoreCase)) return BarcodeScanner;
        if (string.Equals(name, "BarcodeScanResult", StringComparison.OrdinalIgnoreCase)) return BarcodeScanResult;
        if (string.Equals(name, "BarcodeScanFormat", StringComparison.OrdinalIgnoreCase)) return BarcodeScanFormat;
        if (string.Equals(name, "BarcodeScanStatus", StringComparison.OrdinalIgnoreCase)) return BarcodeScanStatus;
        if (string.Equals(name, "BarcodeFormat", StringComparison.OrdinalIgnoreCase)) return BarcodeFormat;
        if (string.Equals(name, "ShapeControl", StringComparison.OrdinalIgnoreCase)) return ShapeControl;
        if (string.Equals(name, "ShapeType", StringComparison.OrdinalIgnoreCase)) return ShapeType;
        if (string.Equals(name, "NavigationBar", StringComparison.OrdinalIgnoreCase)) return NavigationBar;
        if (string.Equals(name, "NavigationBarItem", StringComparison.OrdinalIgnoreCase)) return NavigationBarItem;
        if (string.Equals(name, "NavigationBarAction", StringComparison.OrdinalIgnoreCase)) return NavigationBarAction;
        if (string.Equals(name, "NavigationBarSeparator", StringComparison.OrdinalIgnoreCase)) return NavigationBarSeparator;
        if (string.Equals(name, "NavigationBarCollapseMode", StringComparison.OrdinalIgnoreCase)) return NavigationBarCollapseMode;
        if (string.Equals(name, "NavigationBarItemPlacement", StringComparison.OrdinalIgnoreCase)) return NavigationBarItemPlacement;
        if (string.Equals(name, "TreeView", StringComparison.OrdinalIgnoreCase)) return TreeView;
        if (string.Equals(name, "TreeViewNode", StringComparison.OrdinalIgnoreCase)) return TreeViewNode;
        if (string.Equals(name, "Graphics", StringComparison.OrdinalIgnoreCase)) return Graphics;
        if (string.Equals(name, "GraphicsPath", StringComparison.OrdinalIgnoreCase)) return GraphicsPath;
        if (string.Equals(name, "Picture", StringComparison.OrdinalIgnoreCase)) return Picture;
        if (string.Equals(name, "Printers", StringComparison.OrdinalIgnoreCase)) return Printers;
        if (string.Equals(name, "PageOrientation", StringComparison.OrdinalIgnoreCase)) return PageOrientation;
        if (string.Equals(name, "PrinterSetup", StringComparison.OrdinalIgnoreCase)) return PrinterSetup;
        if (string.Equals(name, "PrintJob", StringComparison.OrdinalIgnoreCase)) return PrintJob;
        if (string.Equals(name, "PrintPageContext", StringComparison.OrdinalIgnoreCase)) return PrintPageContext;
        if (string.Equals(name, "PdfConformance", StringComparison.OrdinalIgnoreCase)) return PdfConformance;
        if (string.Equals(name, "PdfFileRelationship", StringComparison.OrdinalIgnoreCase)) return PdfFileRelationship;
        if (string.Equals(name, "PdfSaveOptions", StringComparison.OrdinalIgnoreCase)) return PdfSaveOptions;
        if (string.Equals(name, "PdfEmbeddedFile", StringComparison.OrdinalIgnoreCase)) return PdfEmbeddedFile;
        // Colour comes back as the shared value-type symbol, so Nothing is not assignable to a
        // looked-up Colour.
        if (string.Equals(name, "Colour", StringComparison.OrdinalIgnoreCase)) return Colour;
        if (string.Equals(name, "MouseCursor", StringComparison.OrdinalIgnoreCase)) return MouseCursor;
        if (string.Equals(name, "MouseButton", StringComparison.OrdinalIgnoreCase)) return MouseButton;
        if (string.Equals(name, "Key", StringComparison.OrdinalIgnoreCase)) return Key;
        if (string.Equals(name, "Keyboard", StringComparison.OrdinalIgnoreCase)) return Keyboard;
        if (string.Equals(name, "CharacterCase", StringComparison.OrdinalIgnoreCase)) return CharacterCase;
        if (string.Equals(name, "LineDash", StringComparison.OrdinalIgnoreCase)) return LineDash;
        if (string.Equals(name, "TextAlignment", StringComparison.OrdinalIgnoreCase)) return TextAlignment;
        if (string.Equals(name, "ButtonStyle", StringComparison.OrdinalIgnoreCase)) return ButtonStyle;
        if (string.Equals(name, "SelectionMode", StringComparison.OrdinalIgnoreCase)) return SelectionMode;
        if (string.Equals(name, "DragData", StringComparison.OrdinalIgnoreCase)) return DragData;
        if (string.Equals(name, "DragItem", StringComparison.OrdinalIgnoreCase)) return DragItem;
        if (string.Equals(name, "ContextMenu", StringComparison.OrdinalIgnoreCase)) return ContextMenu;
        if (string.Equals(name, "MenuItem", StringComparison.OrdinalIgnoreCase)) return MenuItem;
        // "Menu" and "MenuItem" are separate tests on the whole name. Neither input can return the
        // other's symbol, even though one name is a prefix of the other.
        if (string.Equals(name, "Menu", StringComparison.OrdinalIgnoreCase)) return Menu;
        if (string.Equals(name, "MenuBar", StringComparison.OrdinalIgnoreCase)) return MenuBar;
        if (string.Equals(name, "MenuSeparator", StringComparison.OrdinalIgnoreCase)) return MenuSeparator;
        if (string.Equals(name, "MenuItemRole", StringComparison.OrdinalIgnoreCase)) return MenuItemRole;
        if (string.Equals(name, "MenuItemAction", StringComparison.OrdinalIgnoreCase)) return MenuItemAction;
        if (string.Equals(name, "Toolbar", StringComparison.OrdinalIgnoreCase)) return Toolbar;
        if (string.Equals(name, "ToolbarItem", StringComparison.OrdinalIgnoreCase)) return ToolbarItem;
        if (string.Equals(name, "ToolbarActionItem", StringComparison.OrdinalIgnoreCase)) return ToolbarActionItem;
        if (string.Equals(name, "ToolbarSegmentedButton", StringComparison.OrdinalIgnoreCase)) return ToolbarSegmentedButton;
        if (string.Equals(name, "ToolbarLabel", StringComparison.OrdinalIgnoreCase)) return ToolbarLabel;
        if (string.Equals(name, "ToolbarSearchField", StringComparison.OrdinalIgnoreCase)) return ToolbarSearchField;
        if (string.Equals(name, "ToolbarButton", StringComparison.OrdinalIgnoreCase)) return ToolbarButton;
        if (string.Equals(name, "ToolbarToggleButton", StringComparison.OrdinalIgnoreCase)) return ToolbarToggleButton;
        if (string.Equals(name, "ToolbarMenuButton", StringComparison.OrdinalIgnoreCase)) return ToolbarMenuButton;
        if (string.Equals(name, "ToolbarSplitButton", StringComparison.OrdinalIgnoreCase)) return ToolbarSplitButton;
        if (string.Equals(name, "ToolbarSeparator", StringComparison.OrdinalIgnoreCase)) return ToolbarSeparator;
        if (string.Equals(name, "ToolbarFixedSpace", StringComparison.OrdinalIgnoreCase)) return ToolbarFixedSpace;
        if (string.Equals(name, "ToolbarFlexibleSpace", StringComparison.OrdinalIgnoreCase)) return ToolbarFlexibleSpace;
        if (string.Equals(name, "ToolbarDensity", StringComparison.OrdinalIgnoreCase)) return ToolbarDensity;
        if (string.Equals(name, "ToolbarLabelPosition", StringComparison.OrdinalIgnoreCase)) return ToolbarLabelPosition;
        if (string.Equals(name, "ToolbarOverflowButtonVisibility", StringComparison.OrdinalIgnoreCase)) return ToolbarOverflowButtonVisibility;
        if (string.Equals(name, "ToolbarItemOverflow", StringComparison.OrdinalIgnoreCase)) return ToolbarItemOverflow;
        if (string.Equals(name, "SymbolPosition", StringComparison.OrdinalIgnoreCase)) return SymbolPosition;
        if (string.Equals(name, "SystemSymbol", StringComparison.OrdinalIgnoreCase)) return SystemSymbol;
        if (string.Equals(name, "MessageDialog", StringComparison.OrdinalIgnoreCase)) return MessageDialog;
        if (string.Equals(name, "MessageDialogIcon", StringComparison.OrdinalIgnoreCase)) return MessageDialogIcon;
        if (string.Equals(name, "MessageDialogButton", StringComparison.OrdinalIgnoreCase)) return MessageDialogButton;
        if (string.Equals(name, "OpenFileDialog", StringComparison.OrdinalIgnoreCase)) return OpenFileDialog;
        if (string.Equals(name, "SaveFileDialog", StringComparison.OrdinalIgnoreCase)) return SaveFileDialog;
        if (string.Equals(name, "SelectFolderDialog", StringComparison.OrdinalIgnoreCase)) return SelectFolderDialog;
        if (string.Equals(name, "Clipboard", StringComparison.OrdinalIgnoreCase)) return Clipboard;
        if (string.Equals(name, "Display", StringComparison.OrdinalIgnoreCase)) return Display;
        if (string.Equals(name, "Fonts", StringComparison.OrdinalIgnoreCase)) return Fonts;
        if (string.Equals(name, "ThemeColours", StringComparison.OrdinalIgnoreCase)) return ThemeColours;
        // "System" returns only the System symbol; the dotted names that follow need their full
        // text.
        if (string.Equals(name, "System", StringComparison.OrdinalIgnoreCase)) return System;
        // The dotted forms must be given exactly, apart from case, to reach SystemPlatforms and
        // SystemArchitectures.
        if (string.Equals(name, "System.Platforms", StringComparison.OrdinalIgnoreCase)) return SystemPlatforms;
        if (string.Equals(name, "System.Architectures", StringComparison.OrdinalIgnoreCase)) return SystemArchitectures;
        if (string.Equals(name, "FileSystemItem", StringComparison.OrdinalIgnoreCase)) return FileSystemItem;
        if (string.Equals(name, "SpecialFolder", StringComparison.OrdinalIgnoreCase)) return SpecialFolder;
        if (string.Equals(name, "Volume", StringComparison.OrdinalIgnoreCase)) return Volume;
        if (string.Equals(name, "Maths", StringComparison.OrdinalIgnoreCase)) return Maths;
        if (string.Equals(name, "Zip", StringComparison.OrdinalIgnoreCase)) return Zip;
        if (string.Equals(name, "ZipCreateOptions", StringComparison.OrdinalIgnoreCase)) return ZipCreateOptions;
        if (string.Equals(name, "ZipWriter", StringComparison.OrdinalIgnoreCase)) return ZipWriter;
        if (string.Equals(name, "ZipWriterOptions", StringComparison.OrdinalIgnoreCase)) return ZipWriterOptions;
        if (string.Equals(name, "ZipEntryOptions", StringComparison.OrdinalIgnoreCase)) return ZipEntryOptions;
        if (string.Equals(name, "ZipFolderOptions", StringComparison.OrdinalIgnoreCase)) return ZipFolderOptions;
        if (string.Equals(name, "ZipExtractOptions", StringComparison.OrdinalIgnoreCase)) return ZipExtractOptions;
        if (string.Equals(name, "ZipEntry", StringComparison.OrdinalIgnoreCase)) return ZipEntry;
        if (string.Equals(name, "ZipCompression", StringComparison.OrdinalIgnoreCase)) return ZipCompression;
        if (string.Equals(name, "SevenZip", StringComparison.OrdinalIgnoreCase)) return SevenZip;
        if (string.Equals(name, "SevenZipCreateOptions", StringComparison.OrdinalIgnoreCase)) return SevenZipCreateOptions;
        if (string.Equals(name, "SevenZipWriter", StringComparison.OrdinalIgnoreCase)) return SevenZipWriter;
        if (string.Equals(name, "SevenZipWriterOptions", StringComparison.OrdinalIgnoreCase)) return SevenZipWriterOptions;
        if (string.Equals(name, "SevenZipFolderOptions", StringComparison.OrdinalIgnoreCase)) return SevenZipFolderOptions;
        if (string.Equals(name, "SevenZipExtractOptions", StringComparison.OrdinalIgnoreCase)) return SevenZipExtractOptions;
        if (string.Equals(name, "SevenZipReadOptions", StringComparison.OrdinalIgnoreCase)) return SevenZipReadOptions;
        if (string.Equals(name, "SevenZipEntry", StringComparison.OrdinalIgnoreCase)) return SevenZipEntry;
        if (string.Equals(name, "SevenZipCompressionMethod", StringComparison.OrdinalIgnoreCase)) return SevenZipCompressionMethod;
        if (string.Equals(name, "EndOfLine", StringComparison.OrdinalIgnoreCase)) return EndOfLine;
        if (string.Equals(name, "TextEncoding", StringComparison.OrdinalIgnoreCase)) return TextEncoding;
        if (string.Equals(name, "Crypto", StringComparison.OrdinalIgnoreCase)) return Crypto;
        if (string.Equals(name, "HashAlgorithm", StringComparison.OrdinalIgnoreCase)) return HashAlgorithm;
        if (string.Equals(name, "URL", StringComparison.OrdinalIgnoreCase)) return URL;
        if (string.Equals(name, "URLConnection", StringComparison.OrdinalIgnoreCase)) return URLConnection;
        if (string.Equals(name, "HTTPResponse", StringComparison.OrdinalIgnoreCase)) return HTTPResponse;
        if (string.Equals(name, "HTTPResponseHeaders", StringComparison.OrdinalIgnoreCase)) return HTTPResponseHeaders;
        if (string.Equals(name, "MultipartFormData", StringComparison.OrdinalIgnoreCase)) return MultipartFormData;
        // NetworkException resolves to its RuntimeException-derived symbol. NetworkError, tested
        // next, is a separate symbol parented on Object.
        if (string.Equals(name, "NetworkException", StringComparison.OrdinalIgnoreCase)) return NetworkException;
        if (string.Equals(name, "NetworkError", StringComparison.OrdinalIgnoreCase)) return NetworkError;
        if (string.Equals(name, "JSONItem", StringComparison.OrdinalIgnoreCase)) return JSONItem;
        if (string.Equals(name, "LLMClient", StringComparison.OrdinalIgnoreCase)) return LLMClient;
        if (string.Equals(name, "LLMConversation", StringComparison.OrdinalIgnoreCase)) return LLMConversation;
        if (string.Equals(name, "LLMMessage", StringComparison.OrdinalIgnoreCase)) return LLMMessage;
        if (string.Equals(name, "LLMContentPart", StringComparison.OrdinalIgnoreCase)) return LLMContentPart;
        if (string.Equals(name, "LLMRequestOptions", StringComparison.OrdinalIgnoreCase)) return LLMRequestOptions;
        if (string.Equals(name, "LLMResponse", StringComparison.OrdinalIgnoreCase)) return LLMResponse;
        if (string.Equals(name, "LLMStreamEvent", StringComparison.OrdinalIgnoreCase)) return LLMStreamEvent;
        if (string.Equals(name, "LLMToolDefinition", StringComparison.OrdinalIgnoreCase)) return LLMToolDefinition;
        if (string.Equals(name, "LLMToolCall", StringComparison.OrdinalIgnoreCase)) return LLMToolCall;
        if (string.Equals(name, "LLMToolResult", StringComparison.OrdinalIgnoreCase)) return LLMToolResult;
        if (string.Equals(name, "LLMTool", StringComparison.OrdinalIgnoreCase)) return LLMTool;
        if (string.Equals(name, "LLMUsage", StringComparison.OrdinalIgnoreCase)) return LLMUsage;
        if (string.Equals(name, "LLMCapabilities", StringComparison.OrdinalIgnoreCase)) return LLMCapabilities;
        if (string.Equals(name, "LLMCapability", StringComparison.OrdinalIgnoreCase)) return LLMCapability;
        if (string.Equals(name, "LLMException", StringComparison.OrdinalIgnoreCase)) return LLMException;
        if (string.Equals(name, "LLMMessageRole", StringComparison.OrdinalIgnoreCase)) return LLMMessageRole;
        if (string.Equals(name, "LLMContentKind", StringComparison.OrdinalIgnoreCase)) return LLMContentKind;
        if (string.Equals(name, "LLMSupport", StringComparison.OrdinalIgnoreCase)) return LLMSupport;
        if (string.Equals(name, "LLMFinishReason", StringComparison.OrdinalIgnoreCase)) return LLMFinishReason;
        if (string.Equals(name, "LLMReasoningMode", StringComparison.OrdinalIgnoreCase)) return LLMReasoningMode;
        if (string.Equals(name, "LLMReasoningEffort", StringComparison.OrdinalIgnoreCase)) return LLMReasoningEffort;
        if (string.Equals(name, "LLMToolChoice", StringComparison.OrdinalIgnoreCase)) return LLMToolChoice;
        if (string.Equals(name, "LLMErrorKind", StringComparison.OrdinalIgnoreCase)) return LLMErrorKind;
        if (string.Equals(name, "LLMStreamEventKind", StringComparison.OrdinalIgnoreCase)) return LLMStreamEventKind;
        if (string.Equals(name, "XMLNode", StringComparison.OrdinalIgnoreCase)) return XMLNode;
        if (string.Equals(name, "HTMLDocument", StringComparison.OrdinalIgnoreCase)) return HTMLDocument;
        if (string.Equals(name, "HTMLElement", StringComparison.OrdinalIgnoreCase)) return HTMLElement;
        if (string.Equals(name, "Currency", StringComparison.OrdinalIgnoreCase)) return Currency;
        if (string.Equals(name, "Duration", StringComparison.OrdinalIgnoreCase)) return Duration;
        if (string.Equals(name, "Locale", StringComparison.OrdinalIgnoreCase)) return Locale;
        if (string.Equals(name, "TimeZone", StringComparison.OrdinalIgnoreCase)) return TimeZone;
        if (string.Equals(name, "Vector2", StringComparison.OrdinalIgnoreCase)) return Vector2;
        if (string.Equals(name, "Matrix", StringComparison.OrdinalIgnoreCase)) return Matrix;
        if (string.Equals(name, "PathGrid", StringComparison.OrdinalIgnoreCase)) return PathGrid;
        if (string.Equals(name, "Random", StringComparison.OrdinalIgnoreCase)) return Random;
        if (string.Equals(name, "CommandLineParser", StringComparison.OrdinalIgnoreCase)) return CommandLineParser;
        if (string.Equals(name, "MemoryBlock", StringComparison.OrdinalIgnoreCase)) return MemoryBlock;
        if (string.Equals(name, "Timer", StringComparison.OrdinalIgnoreCase)) return Timer;
        if (string.Equals(name, "BinaryStream", StringComparison.OrdinalIgnoreCase)) return BinaryStream;
        if (string.Equals(name, "BZip2Reader", StringComparison.OrdinalIgnoreCase)) return BZip2Reader;
        if (string.Equals(name, "TextStream", StringComparison.OrdinalIgnoreCase)) return TextStream;
        if (string.Equals(name, "Shell", StringComparison.OrdinalIgnoreCase)) return Shell;
        if (string.Equals(name, "ShellException", StringComparison.OrdinalIgnoreCase)) return ShellException;
        if (string.Equals(name, "RegEx", StringComparison.OrdinalIgnoreCase)) return RegEx;
        if (string.Equals(name, "RegExMatch", StringComparison.OrdinalIgnoreCase)) return RegExMatch;
        if (string.Equals(name, "RegExGroup", StringComparison.OrdinalIgnoreCase)) return RegExGroup;
        if (string.Equals(name, "RegExOptions", StringComparison.OrdinalIgnoreCase)) return RegExOptions;
        if (string.Equals(name, "RegExException", StringComparison.OrdinalIgnoreCase)) return RegExException;
        // The collection names return the bare definitions with no type arguments.
        // ArrayElementType, DictionaryKeyType and the other accessors therefore give null on the
        // result; element types come only from factories such as ArrayOf.
        if (string.Equals(name, "Array", StringComparison.OrdinalIgnoreCase)) return Array;
        if (string.Equals(name, "Dictionary", StringComparison.OrdinalIgnoreCase)) return Dictionary;
        if (string.Equals(name, "HashSet", StringComparison.OrdinalIgnoreCase)) return HashSet;
        if (string.Equals(name, "KeyValuePair", StringComparison.OrdinalIgnoreCase)) return KeyValuePair;
        if (string.Equals(name, "Encoding", StringComparison.OrdinalIgnoreCase)) return Encoding;
        if (string.Equals(name, "Comparable", StringComparison.OrdinalIgnoreCase)) return Comparable;
        if (string.Equals(name, "Iterable", StringComparison.OrdinalIgnoreCase)) return Iterable;
        if (string.Equals(name, "Iterator", StringComparison.OrdinalIgnoreCase)) return Iterator;
        // "Task" likewise yields the argument-free Task. Its TaskResultType is null, so
        // SubstituteGenericMemberType leaves a Result member of it unchanged.
        if (string.Equals(name, "Task", StringComparison.OrdinalIgnoreCase)) return Task;
        if (string.Equals(name, "WorkerPool", StringComparison.OrdinalIgnoreCase)) return WorkerPool;
        if (string.Equals(name, "WorkerProject", StringComparison.OrdinalIgnoreCase)) return WorkerProject;
        if (string.Equals(name, "Workers", StringComparison.OrdinalIgnoreCase)) return Workers;
        if (string.Equals(name, "WorkerJob", StringComparison.OrdinalIgnoreCase)) return WorkerJob;
        if (string.Equals(name, "WorkerJobContext", StringComparison.OrdinalIgnoreCase)) return WorkerJobContext;
        if (string.Equals(name, "WorkerMessage", StringComparison.OrdinalIgnoreCase)) return WorkerMessage;
        if (string.Equals(name, "WorkerPriority", StringComparison.OrdinalIgnoreCase)) return WorkerPriority;
        if (string.Equals(name, "WorkerJobStatus", StringComparison.OrdinalIgnoreCase)) return WorkerJobStatus;
        if (string.Equals(name, "RoundingMode", StringComparison.OrdinalIgnoreCase)) return RoundingMode;
        if (string.Equals(name, "CancellationTokenSource", StringComparison.OrdinalIgnoreCase)) return CancellationTokenSource;
        if (string.Equals(name, "CancellationToken", StringComparison.OrdinalIgnoreCase)) return CancellationToken;
        if (string.Equals(name, "CriticalSection", StringComparison.OrdinalIgnoreCase)) return CriticalSection;
        if (string.Equals(name, "Semaphore", StringComparison.OrdinalIgnoreCase)) return Semaphore;
        if (string.Equals(name, "TaskStatus", StringComparison.OrdinalIgnoreCase)) return TaskStatus;
        if (string.Equals(name, "TaskCancelledException", StringComparison.OrdinalIgnoreCase)) return TaskCancelledException;
        // AggregateException comes back with Exception as its parent, not RuntimeException.
        if (string.Equals(name, "AggregateException", StringComparison.OrdinalIgnoreCase)) return AggregateException;
        if (string.Equals(name, "Database", StringComparison.OrdinalIgnoreCase)) return Database;
        if (string.Equals(name, "SQLiteDatabase", StringComparison.OrdinalIgnoreCase)) return SQLiteDatabase;
        if (string.Equals(name, "MySQLDatabase", StringComparison.OrdinalIgnoreCase)) return MySQLDatabase;
        if (string.Equals(name, "PostgreSQLDatabase", StringComparison.OrdinalIgnoreCase)) return PostgreSQLDatabase;
        if (string.Equals(name, "PostgreSQLNotificationListener", StringComparison.OrdinalIgnoreCase)) return PostgreSQLNotificationListener;
        if (string.Equals(name, "SQLServerDatabase", StringComparison.OrdinalIgnoreCase)) return SQLServerDatabase;
        if (string.Equals(name, "ODBCDatabase", StringComparison.OrdinalIgnoreCase)) return ODBCDatabase;
        if (string.Equals(name, "RecordSet", StringComparison.OrdinalIgnoreCase)) return RecordSet;
        if (string.Equals(name, "DatabaseColumn", StringComparison.OrdinalIgnoreCase)) return DatabaseColumn;
        if (string.Equals(name, "DatabaseRow", StringComparison.OrdinalIgnoreCase)) return DatabaseRow;
        if (string.Equals(name, "DatabaseColumnType", StringComparison.OrdinalIgnoreCase)) return DatabaseColumnType;
        if (string.Equals(name, "PreparedStatement", StringComparison.OrdinalIgnoreCase)) return PreparedStatement;
        if (string.Equals(name, "DatabaseException", StringComparison.OrdinalIgnoreCase)) return DatabaseException;
        if (string.Equals(name, "TCPClient", StringComparison.OrdinalIgnoreCase)) return TCPClient;
        if (string.Equals(name, "TCPServer", StringComparison.OrdinalIgnoreCase)) return TCPServer;
        if (string.Equals(name, "UDPSocket", StringComparison.OrdinalIgnoreCase)) return UDPSocket;
        if (string.Equals(name, "WebSocket", StringComparison.OrdinalIgnoreCase)) return WebSocket;
        if (string.Equals(name, "WebSocketConnection", StringComparison.OrdinalIgnoreCase)) return WebSocketConnection;
        if (string.Equals(name, "Datagram", StringComparison.OrdinalIgnoreCase)) return Datagram;
        if (string.Equals(name, "SocketError", StringComparison.OrdinalIgnoreCase)) return SocketError;
        if (string.Equals(name, "SocketException", StringComparison.OrdinalIgnoreCase)) return SocketException;
        if (string.Equals(name, "SerialDevice", StringComparison.OrdinalIgnoreCase)) return SerialDevice;
        if (string.Equals(name, "SerialConnection", StringComparison.OrdinalIgnoreCase)) return SerialConnection;
        if (string.Equals(name, "SerialException", StringComparison.OrdinalIgnoreCase)) return SerialException;
        if (string.Equals(name, "SerialError", StringComparison.OrdinalIgnoreCase)) return SerialError;
        if (string.Equals(name, "SerialParity", StringComparison.OrdinalIgnoreCase)) return SerialParity;
        if (string.Equals(name, "SerialStopBits", StringComparison.OrdinalIgnoreCase)) return SerialStopBits;
        if (string.Equals(name, "SerialFlowControl", StringComparison.OrdinalIgnoreCase)) return SerialFlowControl;
        if (string.Equals(name, "SerialLineState", StringComparison.OrdinalIgnoreCase)) return SerialLineState;
        if (string.Equals(name, "SerialTransport", StringComparison.OrdinalIgnoreCase)) return SerialTransport;
        // TypeInfo and the other Info names map to plain symbols parented on Object.
        if (string.Equals(name, "TypeInfo", StringComparison.OrdinalIgnoreCase)) return TypeInfo;
        if (string.Equals(name, "MethodInfo", StringComparison.OrdinalIgnoreCase)) return MethodInfo;
        if (string.Equals(name, "PropertyInfo", StringComparison.OrdinalIgnoreCase)) return PropertyInfo;
        if (string.Equals(name, "FieldInfo", StringComparison.OrdinalIgnoreCase)) return FieldInfo;
        if (string.Equals(name, "ParameterInfo", StringComparison.OrdinalIgnoreCase)) return ParameterInfo;
        // Any other name yields null. That includes user-defined class names and constructed
        // spellings such as "Array(Of Integer)", which no test matches.
        return null;
    }

    // Create from a token type
    public static TypeSymbol? FromTokenType(TokenType type) => type switch
    {
        TokenType.Boolean => Boolean,
        TokenType.Integer => Integer,
        TokenType.Double => Double,
        TokenType.Decimal => Decimal,
        TokenType.String => String,
        TokenType.DateTime => DateTime,
        _ => null
    };

}
