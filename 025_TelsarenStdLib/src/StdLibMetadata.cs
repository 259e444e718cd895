/*
 * Builds the standard-library API metadata the compiler works with by filling a
 * BuiltInTypeRegistry with types, properties, methods, events, base types and interfaces. Register
 * fills the shared BuiltInTypeRegistry.Instance once with the application set. Each Create*Catalog
 * method instead fills a fresh registry, lets an optional callback add host APIs on top, and
 * freezes the result with ToImmutableCatalog. RegisterApplicationMetadata serves both the
 * application and worker sets, and its workerProfile flag drops the host-interaction, desktop,
 * shell, picture, printing and dialog groups. The web canvas client set is assembled separately
 * from a smaller list of groups plus Canvas page members.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Set to true only inside the lock, after registration has finished. It is volatile so that
    /// the unlocked first check in Register sees a write made by another thread.
    /// </summary>
    private static volatile bool _registered;
    /// <summary>
    /// Adds the static Clipboard API: HasText and HasPicture Boolean properties, a String Text
    /// property, a Picture property, and a parameterless Clear method returning Void.
    /// </summary>
    private static void RegisterClipboardMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("Clipboard", "HasText", TypeSymbol.Boolean, hasGetter: true, isStatic: true, description: "True when the clipboard currently contains text.");
        r.RegisterProperty("Clipboard", "Text", TypeSymbol.String, hasGetter: false, isStatic: true, description: "The clipboard text. Returns an empty string when no text is available.");
        r.RegisterProperty("Clipboard", "HasPicture", TypeSymbol.Boolean, hasGetter: true, isStatic: true, description: "True when the clipboard currently contains a picture.");
        r.RegisterProperty("Clipboard", "Picture", TypeSymbol.Picture, hasGetter: false, isStatic: true, description: "The clipboard picture. Returns Nothing when no picture is available.");
        r.RegisterMethod("Clipboard", "Clear", new List<ParameterDescriptor>(), TypeSymbol.Void, isStatic: true, description: "Clears the clipboard.");
    }

    /// <summary>
    /// Each catalog property simply returns the Value of its matching backing field.
    /// </summary>
    public static BuiltInApiCatalog MobileCatalog => MobileCatalogValue.Value;
    public static BuiltInApiCatalog ApplicationCatalog => ApplicationCatalogValue.Value;
    public static BuiltInApiCatalog AutomationCatalog => AutomationCatalogValue.Value;
    public static BuiltInApiCatalog WorkerCatalog => WorkerCatalogValue.Value;
    public static BuiltInApiCatalog WebCatalog => WebCatalogValue.Value;
    /// <summary>
    /// GetCatalog has no StdLibProfile case for LegacyWebDrawingCatalog, so callers must read this
    /// property directly.
    /// </summary>
    public static BuiltInApiCatalog LegacyWebDrawingCatalog => LegacyWebDrawingCatalogValue.Value;
    public static BuiltInApiCatalog WebCanvasClientCatalog => WebCanvasClientCatalogValue.Value;
    public static BuiltInApiCatalog StudioScriptStdLibCatalog => StudioScriptStdLibCatalogValue.Value;

    /// <summary>
    /// Maps a profile to its catalog property; for example, StdLibProfile.Worker yields
    /// WorkerCatalog. Any value without a case, such as an integer cast to an undefined profile,
    /// throws ArgumentOutOfRangeException with the offending profile attached.
    /// </summary>
    public static BuiltInApiCatalog GetCatalog(StdLibProfile profile)
    {
        return profile switch
        {
            StdLibProfile.Mobile => MobileCatalog,
            StdLibProfile.Application => ApplicationCatalog,
            StdLibProfile.Worker => WorkerCatalog,
            StdLibProfile.Web => WebCatalog,
            StdLibProfile.WebCanvasClient => WebCanvasClientCatalog,
            StdLibProfile.Automation => AutomationCatalog,
            StdLibProfile.StudioScript => StudioScriptStdLibCatalog,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };
    }

    /// <summary>
    /// Fills the shared registry with the application (non-worker) set at most once, using
    /// double-checked locking. The first test skips the lock once setup is done. The second test
    /// stops a thread that was waiting on the lock from registering a second time. Because
    /// _registered is set only after RegisterApplicationMetadata returns, an exception leaves the
    /// flag false, so a later call tries again.
    /// </summary>
    public static void Register()
    {
        if (_registered) return;
        lock (_lock)
        {
            if (_registered) return;
            RegisterApplicationMetadata(BuiltInTypeRegistry.Instance);
            _registered = true;
        }
    }

    /// <summary>
    /// When workerProfile is false, this registers the full application set. When it is true, host
    /// interactions are left out of the global functions and System members, and the CommandLine,
    /// Desktop, Shell, desktop-enum, picture, printing and dialog groups are skipped;
    /// WorkerApplication members are added instead. MarkWritableProperties runs after every group,
    /// so it sees all the properties registered above it.
    /// </summary>
    private static void RegisterApplicationMetadata(
        BuiltInTypeRegistry r,
        bool workerProfile = false)
    {
        RegisterLanguageIntrinsicTypes(r);

        // Top-level global functions
        RegisterGlobalFunctions(r, includeHostInteractions: !workerProfile);
        RegisterObjectMembers(r);

        RegisterURLMembers(r);

        // Primitive types
        RegisterBooleanMembers(r);
        RegisterStringMembers(r);
        RegisterIntegerMembers(r);
        RegisterDoubleMembers(r);
        RegisterDecimalMembers(r);
        RegisterCurrencyMembers(r);
        // includeLocaleOverloads is true here, but the web canvas client set passes false.
        RegisterDurationMembers(r, includeLocaleOverloads: true);
        RegisterVector2Members(r);
        RegisterMatrixMembers(r);
        RegisterPathGridMembers(r);
        RegisterMemoryBlockMembers(r);
        RegisterCompressionMembers(r);
        RegisterLocaleMembers(r);
        RegisterTimeZoneMembers(r);
        RegisterDateTimeMembers(r);

        // Collection types
        RegisterArrayMembers(r);
        RegisterDictionaryMembers(r);
        RegisterHashSetMembers(r);
        RegisterIteratorMembers(r);

        // System types
        RegisterSystemMembers(r, !workerProfile, true);
        RegisterApplicationMembers(r);
        // These twelve web and notification type names go through EnsureType, with no members
        // registered for them in this method, in both the application and worker sets.
        r.EnsureType(TypeSymbol.WorkerApplication.Name);
        r.EnsureType(TypeSymbol.WebApplication.Name);
        r.EnsureType(TypeSymbol.WebSession.Name);
        r.EnsureType(TypeSymbol.WebPage.Name);
        r.EnsureType(TypeSymbol.BrowserNotificationService.Name);
        r.EnsureType(TypeSymbol.BrowserNotification.Name);
        r.EnsureType(TypeSymbol.BrowserNotificationPermission.Name);
        r.EnsureType(TypeSymbol.BrowserNotificationResult.Name);
        r.EnsureType(TypeSymbol.InAppNotificationService.Name);
        r.EnsureType(TypeSymbol.InAppNotification.Name);
        r.EnsureType(TypeSymbol.InAppNotificationKind.Name);
        r.EnsureType(TypeSymbol.InAppNotificationPosition.Name);
        // Exactly one branch runs: the worker set gets WorkerApplication members, and the
        // application set gets CommandLine and Desktop members.
        if (workerProfile) RegisterWorkerApplicationMembers(r); else {
        RegisterCommandLineMembers(r);
        RegisterDesktopMembers(r);
        }
        RegisterBuiltInInterfaces(r);
        RegisterFileSystemItemMembers(r);
        RegisterSpecialFolderMembers(r);
        RegisterVolumeMembers(r);
        RegisterMathsMembers(r);
        RegisterZipMembers(r);
        RegisterZipCreateOptionsMembers(r);
        RegisterZipWriterMembers(r);
        RegisterZipWriterOptionsMembers(r);
        RegisterZipEntryOptionsMembers(r);
        RegisterZipFolderOptionsMembers(r);
        RegisterZipExtractOptionsMembers(r);
        RegisterZipEntryMembers(r);
        RegisterZipCompressionMembers(r);
        RegisterSevenZipMembers(r);
        RegisterSevenZipCreateOptionsMembers(r);
        RegisterSevenZipWriterMembers(r);
        RegisterSevenZipWriterOptionsMembers(r);
        RegisterSevenZipFolderOptionsMembers(r);
        RegisterSevenZipExtractOptionsMembers(r);
        RegisterSevenZipReadOptionsMembers(r);
        RegisterSevenZipEntryMembers(r);
        RegisterSevenZipCompressionMethodMembers(r);
        RegisterEndOfLineMembers(r);
        RegisterEncodingMembers(r);
        RegisterTextEncodingMembers(r);
        // RegisterURLConnectionMembers receives a constant true, so both sets register URL
        // connections in the same way.
        RegisterURLConnectionMembers(r, true);
        RegisterHTTPResponseMembers(r);
        RegisterMultipartFormDataMembers(r);
        RegisterNetworkExceptionMembers(r);
        RegisterNetworkErrorMembers(r);
        RegisterJSONItemMembers(r);
        RegisterLLMMembers(r);
        RegisterQRCodeMembers(r);
        RegisterBarcodeMembers(r);
        RegisterBarcodeFormatMembers(r);
        RegisterXMLNodeMembers(r);
        RegisterHTMLDocumentMembers(r);
        RegisterHTMLElementMembers(r);
        RegisterRandomMembers(r);
        RegisterTimerMembers(r);
        RegisterCommandLineParserMembers(r);
        RegisterRegExMembers(r);
        RegisterRegExMatchMembers(r);
        RegisterRegExGroupMembers(r);
        RegisterRegExOptionsMembers(r);
        RegisterRegExExceptionMembers(r);
        // Shell and its exception type are registered only for the application set.
        if (!workerProfile) { RegisterShellMembers(r); RegisterShellExceptionMembers(r); }
        RegisterBinaryStreamMembers(r);
        RegisterBZip2ReaderMembers(r);
        RegisterTextStreamMembers(r);
        RegisterCryptoMembers(r);
        RegisterHashAlgorithmMembers(r);
        RegisterColourMembers(r);

        // Desktop enums
        if (!workerProfile) {
        RegisterKeyMembers(r);
        RegisterKeyboardMembers(r);
        RegisterMouseCursorMembers(r);
        RegisterMouseButtonMembers(r);
        RegisterTileProjectionMembers(r);
        RegisterCharacterCaseMembers(r);
        RegisterLineDashMembers(r);
        RegisterTextAlignmentMembers(r);
        RegisterOrientationMembers(r);
        RegisterTickPlacementMembers(r);
        RegisterCalendarViewModeMembers(r);
        RegisterColourPickerViewMembers(r);
        RegisterColourPickerPaletteMembers(r);
        RegisterListBoxCellTypeMembers(r);
        RegisterListBoxSortDirectionMembers(r);
        RegisterChartMembers(r);
        RegisterChartTypeMembers(r);
        RegisterShapeControlMembers(r);
        RegisterShapeTypeMembers(r);
        RegisterDragDataMembers(r);
        RegisterDesktopDragDataMembers(r);
        RegisterDragItemMembers(r);
        RegisterContextMenuMembers(r);
        RegisterMenuItemRoleMembers(r);
        RegisterMenuItemActionMembers(r);
        RegisterMenuItemMembers(r);
        RegisterMenuMembers(r);
        RegisterMenuBarMembers(r);
        RegisterMenuSeparatorMembers(r);
        RegisterTrayIconMembers(r);
        RegisterToolbarDensityMembers(r);
        RegisterToolbarLabelPositionMembers(r);
        RegisterToolbarOverflowButtonVisibilityMembers(r);
        RegisterToolbarItemOverflowMembers(r);
        RegisterSystemSymbolMembers(r);
        RegisterSymbolPositionMembers(r);
        RegisterToolbarItemMembers(r);
        RegisterToolbarActionItemMembers(r);
        RegisterToolbarButtonMembers(r);
        RegisterToolbarToggleButtonMembers(r);
        RegisterToolbarMenuButtonMembers(r);
        RegisterToolbarSplitButtonMembers(r);
        RegisterToolbarSeparatorMembers(r);
        RegisterToolbarFixedSpaceMembers(r);
        RegisterToolbarFlexibleSpaceMembers(r);
        RegisterToolbarContentMembers(r);
        RegisterToolbarMembers(r);
        }
        // Database types
        RegisterSQLiteDatabaseMembers(r);
        RegisterMySQLDatabaseMembers(r);
        RegisterPostgreSQLDatabaseMembers(r);
        RegisterPostgreSQLNotificationListenerMembers(r);
        RegisterSQLServerDatabaseMembers(r);
        RegisterODBCDatabaseMembers(r);
        RegisterDatabaseMembers(r);
        RegisterDatabaseColumnTypeMembers(r);
        RegisterRecordSetMembers(r);
        RegisterDatabaseRowMembers(r);
        RegisterDatabaseColumnMembers(r);
        RegisterPreparedStatementMembers(r);
        RegisterDatabaseExceptionMembers(r);

        // Exception types
        RegisterExceptionMembers(r);
        RegisterRuntimeExceptionMembers(r);
        RegisterStackFrameMembers(r);
        RegisterTaskMembers(r);
        RegisterCancellationTokenSourceMembers(r);
        RegisterCancellationTokenMembers(r);
        RegisterCriticalSectionMembers(r);
        RegisterSemaphoreMembers(r);
        RegisterTaskStatusMembers(r);
        RegisterTaskCancelledExceptionMembers(r);
        RegisterAggregateExceptionMembers(r);
        // RegisterWorkerMembers receives !workerProfile, so it gets true when building the
        // application set and false when building the worker set.
        RegisterWorkerMembers(r, !workerProfile);
        RegisterSocketErrorMembers(r);
        RegisterSocketExceptionMembers(r);
        RegisterTCPClientMembers(r);
        RegisterTCPServerMembers(r);
        RegisterUDPSocketMembers(r);
        RegisterWebSocketMembers(r);
        RegisterDatagramMembers(r);
        RegisterSerialErrorMembers(r);
        RegisterSerialParityMembers(r);
        RegisterSerialStopBitsMembers(r);
        RegisterSerialFlowControlMembers(r);
        RegisterSerialLineStateMembers(r);
        RegisterSerialTransportMembers(r);
        RegisterSerialExceptionMembers(r);
        RegisterSerialDeviceMembers(r);
        RegisterSerialConnectionMembers(r);
        // Picture, QR-code picture, printing and dialog types are registered only for the
        // application set.
        if (!workerProfile) {
        RegisterPictureMembers(r);
        RegisterQRCodePictureMembers(r);
        RegisterPrintingMembers(r);
        RegisterMessageDialogMembers(r);
        RegisterMessageDialogIconMembers(r);
        RegisterMessageDialogButtonMembers(r);
        RegisterOpenFileDialogMembers(r);
        RegisterSaveFileDialogMembers(r);
        RegisterSelectFolderDialogMembers(r);
        }

        // Runtime introspection
        RegisterIntrospectionMembers(r);

        // Mark writable-property flags
        MarkWritableProperties(r);
    }

    /// <summary>
    /// Works on a new registry rather than the shared Instance, so each call yields an independent
    /// catalog, and Register's flag has no effect here. Host APIs run after the standard set, so
    /// they can add to or extend what is already registered. A null callback is skipped, and the
    /// registry is then frozen with ToImmutableCatalog.
    /// </summary>
    public static BuiltInApiCatalog CreateApplicationCatalog(
        Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        var r = new BuiltInTypeRegistry();
        RegisterApplicationMetadata(r);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }

    /// <summary>
    /// Follows the same sequence as CreateApplicationCatalog, but with workerProfile set to true.
    /// </summary>
    public static BuiltInApiCatalog CreateWorkerCatalog(
        Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        var r = new BuiltInTypeRegistry();
        RegisterApplicationMetadata(r, workerProfile: true);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }
/// <summary>
/// legacyDrawing is passed straight to RegisterWebMetadata; host registration still runs
/// afterwards, and the catalog is frozen last.
/// </summary>
public static BuiltInApiCatalog CreateWebCatalog(
        Action<BuiltInTypeRegistry>? registerHostApis = null,
        bool legacyDrawing = false)
    {
        var r = new BuiltInTypeRegistry();
        RegisterWebMetadata(r, legacyDrawing);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }

    /// <summary>
    /// Uses the browser-side canvas client set instead of the application metadata, following the
    /// same fresh-registry, host-callback, freeze order.
    /// </summary>
    public static BuiltInApiCatalog CreateWebCanvasClientCatalog(
        Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        var r = new BuiltInTypeRegistry();
        RegisterWebCanvasClientMetadata(r);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }

    /// <summary>
    /// This set is smaller than the application set. It has no Decimal, Currency, DateTime, file,
    /// network, database or task groups, and Duration omits the locale overloads. Exception support
    /// covers Exception and the automation runtime exception members, and output comes from
    /// RegisterSystemOutputMembers rather than the full System group.
    /// </summary>
    private static void RegisterWebCanvasClientMetadata(BuiltInTypeRegistry r)
    {
        RegisterLanguageIntrinsicTypes(r);
        RegisterWebCanvasClientGlobalFunctions(r);
        RegisterObjectMembers(r);
        RegisterURLMembers(r);
        RegisterBooleanMembers(r);
        RegisterStringMembers(r);
        RegisterIntegerMembers(r);
        RegisterDoubleMembers(r);
        RegisterDurationMembers(r, includeLocaleOverloads: false);
        RegisterVector2Members(r);
        RegisterMatrixMembers(r);
        RegisterArrayMembers(r);
        RegisterDictionaryMembers(r);
        RegisterHashSetMembers(r);
        RegisterIteratorMembers(r);
        RegisterMathsMembers(r);
        RegisterRandomMembers(r);
        RegisterColourMembers(r);
        RegisterMouseCursorMembers(r);
        RegisterMouseButtonMembers(r);
        RegisterTextAlignmentMembers(r);
        RegisterEndOfLineMembers(r);
        RegisterEncodingMembers(r);
        RegisterSystemOutputMembers(r);
        RegisterExceptionMembers(r);
        RegisterAutomationRuntimeExceptionMembers(r);
        RegisterWebCanvasPageMembers(r);
        RegisterLegacyWebCanvasGraphicsMembers(r);
        WebListBoxClientApi.Register(r);
        // Declares Iterable with a GetIterator method returning Iterator, then records Array,
        // Dictionary, HashSet and String as implementing Iterable in this set.
        r.RegisterMethod("Iterable", "GetIterator", new List<ParameterDescriptor>(), TypeSymbol.Iterator, description: "Returns an iterator for this collection.");
        r.RegisterInterface("Array", "Iterable");
        r.RegisterInterface("Dictionary", "Iterable");
        r.RegisterInterface("HashSet", "Iterable");
        r.RegisterInterface("String", "Iterable");
    }

    /// <summary>
    /// Sets up the base chain Canvas, then Control, then Object, and sets WebPage directly on
    /// Object, before adding the Canvas constructor, size properties, Refresh overloads and events.
    /// </summary>
    private static void RegisterWebCanvasPageMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebPage", TypeSymbol.Object.Name);
        r.SetTypeBaseName("Control", TypeSymbol.Object.Name);
        r.RegisterProperty("Control", "Name", TypeSymbol.String, hasGetter: false, isStatic: false, description: "The control name assigned by the WebPage designer.");
        r.RegisterProperty("Control", "FocusVisible", TypeSymbol.Boolean, hasGetter: true, isStatic: false, description: "Whether browser keyboard navigation focus is visibly indicated.");
        r.SetTypeBaseName("Canvas", "Control");
        // A parameterless constructor is registered under the method name Constructor, returning
        // Void.
        r.RegisterMethod("Canvas", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Creates a browser-local Canvas proxy.");
        r.RegisterProperty("Canvas", "Width", TypeSymbol.Double, hasGetter: true, isStatic: false, description: "The logical Canvas width.");
        r.RegisterProperty("Canvas", "Height", TypeSymbol.Double, hasGetter: true, isStatic: false, description: "The logical Canvas height.");
        r.RegisterProperty("Canvas", "ScaleFactor", TypeSymbol.Double, hasGetter: true, isStatic: false, description: "The current browser backing-store scale factor.");
        r.RegisterMethod("Canvas", "Refresh", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Coalesces a Paint request onto the next browser animation opportunity.");
        // The region overload shares the name Refresh with the parameterless one and differs only
        // by its four Double parameters: x, y, width and height in logical units.
        r.RegisterMethod("Canvas", "Refresh", new List<ParameterDescriptor> { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) }, TypeSymbol.Void, description: "Coalesces a Paint request for a bounded logical region.");
        // Copies every member of the Canvas descriptor whose Kind is Event. Each event's
        // parameters are copied into a new list with ToList, and a Void type is passed as null,
        // while any other type is passed as it is.
        foreach (var member in WebControlApiDescriptors.Find("Canvas").Members.Where(member => member.Kind == WebApiMemberKind.Event))
            r.RegisterEvent("Canvas", member.Name, member.Parameters.ToList(), member.Type == TypeSymbol.Void ? null : member.Type, member.Description);
    }

}
