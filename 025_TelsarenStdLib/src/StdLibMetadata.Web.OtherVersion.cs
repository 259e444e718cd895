/*
 * Registers the Web target's standard-library metadata in a BuiltInTypeRegistry: base type names,
 * properties, methods and events, each with a documentation string. RegisterWebMetadata is the
 * entry point. It calls the registration helpers in a fixed sequence and ends with
 * MarkWritableProperties. Its legacyDrawing flag picks one of two canvas drawing registrations.
 * RegisterWebApplicationMembers, RegisterWebSessionMembers and RegisterWebPageMembers describe the
 * Web-only types, which refer to each other through properties such as Session and Application.
 * RegisterEnumMembers turns a list of names into static, read-only properties of an enum-like
 * type.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Gives an enum-like type one static, read-only property per name, and each property's type is
    /// the enum type itself. The doc text is built as type name, dot, member, dot. For example, a
    /// type named Mode with members ["A", "B"] gets properties Mode.A and Mode.B, documented
    /// "Mode.A." and "Mode.B.". An empty list only sets the base name.
    /// </summary>
    private static void RegisterEnumMembers(BuiltInTypeRegistry r, TypeSymbol type, IReadOnlyList<string> members)
    {
        // Sets the base type by name to Object before any member is added, so every enum-like type
        // registered here has Object as its base.
        r.SetTypeBaseName(type.Name, TypeSymbol.Object.Name);
        // Properties are registered in list order, one RegisterProperty call per entry.
        foreach (var member in members)
            r.RegisterProperty(type.Name, member, type, isStatic: true, isReadOnly: true, doc: type.Name + "." + member + ".");
    }
    /// <summary>
    /// Builds the whole Web surface in one pass over the registry. When legacyDrawing is true, the
    /// legacy canvas graphics members are registered; otherwise the server canvas drawing members
    /// are.
    /// </summary>
    private static void RegisterWebMetadata(BuiltInTypeRegistry r, bool legacyDrawing)
    {
        // These three lines register the language intrinsics and the core value, time, collection
        // and iterator types. The boolean literals passed to RegisterGlobalFunctions here and to
        // RegisterDurationMembers below are fixed for this target, and their meaning lies inside
        // those helpers.
        RegisterLanguageIntrinsicTypes(r); RegisterGlobalFunctions(r, false); RegisterObjectMembers(r); RegisterURLMembers(r); RegisterBooleanMembers(r); RegisterStringMembers(r);
        RegisterIntegerMembers(r); RegisterDoubleMembers(r); RegisterCurrencyMembers(r); RegisterDurationMembers(r, true); RegisterVector2Members(r); RegisterMatrixMembers(r); RegisterPathGridMembers(r); RegisterMemoryBlockMembers(r); RegisterCompressionMembers(r);
        RegisterLocaleMembers(r); RegisterTimeZoneMembers(r); RegisterDateTimeMembers(r); RegisterArrayMembers(r); RegisterDictionaryMembers(r); RegisterHashSetMembers(r); RegisterIteratorMembers(r);
        // Both flags are passed as false for the Web target, and the called helper decides what
        // they select.
        RegisterSystemMembers(r, false, false);
        // Application is registered before WebApplication, which names it as its base type.
        RegisterApplicationMembers(r);
        RegisterWebApplicationMembers(r);
        RegisterWebSessionMembers(r);
        RegisterWebPageMembers(r);
        RegisterBrowserNotificationMembers(r);
        RegisterInAppNotificationMembers(r);
        RegisterWebMessageDialogMembers(r);
        RegisterWebBarcodeScannerMembers(r);
        RegisterWebAudioPlayerMembers(r);
        RegisterWebRequestHandlerMembers(r);
        RegisterTextAlignmentMembers(r);
        RegisterButtonStyleMembers(r);
        RegisterSelectionModeMembers(r);
        RegisterOrientationMembers(r);
        RegisterImageStretchMembers(r);
        RegisterChartTypeMembers(r);
        RegisterPDFZoomModeMembers(r);
        RegisterPDFViewerErrorMembers(r);
        RegisterMouseCursorMembers(r);
        RegisterMouseButtonMembers(r);
        RegisterKeyMembers(r);
        RegisterKeyboardMembers(r);
        RegisterSystemSymbolMembers(r);
        RegisterSymbolPositionMembers(r);
        RegisterWebControlMembers(r);
        RegisterDragDataMembers(r);
        // NavigationBarCollapseMode gets its members from the name list
        // WebNavigationBarApi.CollapseModes, so adding a name to that list adds a matching static
        // property.
        RegisterWebTreeViewNodeMembers(r); RegisterEnumMembers(r, TypeSymbol.NavigationBarCollapseMode, WebNavigationBarApi.CollapseModes); RegisterFileUploadMembers(r);
        // List box value types are registered through WebListBoxApi, and its client-side API is
        // registered separately two lines below.
        WebListBoxApi.RegisterValueTypes(r);
        // Exactly one of the two canvas registrations runs on each call, chosen by legacyDrawing.
        if (legacyDrawing) RegisterLegacyWebCanvasGraphicsMembers(r); else RegisterServerWebCanvasDrawingMembers(r);
        WebListBoxClientApi.Register(r);
        RegisterBuiltInInterfaces(r);
        RegisterFileSystemItemMembers(r);
        RegisterSpecialFolderMembers(r);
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
        // The true argument is a fixed choice for this target, and its meaning lies in
        // RegisterURLConnectionMembers.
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
        RegisterCommandLineParserMembers(r);
        RegisterRegExMembers(r);
        RegisterRegExMatchMembers(r);
        RegisterRegExGroupMembers(r);
        RegisterRegExOptionsMembers(r);
        RegisterRegExExceptionMembers(r);
        RegisterBinaryStreamMembers(r);
        RegisterTextStreamMembers(r);
        RegisterCryptoMembers(r);
        RegisterHashAlgorithmMembers(r);
        RegisterColourMembers(r);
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
        RegisterTimerMembers(r);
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
        RegisterSocketErrorMembers(r);
        RegisterSocketExceptionMembers(r);
        RegisterTCPClientMembers(r);
        RegisterWebSocketMembers(r);
        RegisterIntrospectionMembers(r);
        // This is the final call, after every registration above. New registration calls belong
        // before it so their members are already registered when it runs.
        MarkWritableProperties(r);
    }
    /// <summary>
    /// Sets Application as the base type name of WebApplication. It then adds its session link, the
    /// ended-session message, topic-based messaging methods (Subscribe, Unsubscribe, Publish,
    /// ScheduleMessage) and three lifecycle or message events.
    /// </summary>
    private static void RegisterWebApplicationMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebApplication", "Application");
        r.RegisterProperty("WebApplication", "Session", TypeSymbol.WebSession, isReadOnly: true, doc: "The isolated logical session running this application instance.");
        // This is registered without isReadOnly, unlike Session on the line above, so it is the
        // one property in this method left settable.
        r.RegisterProperty("WebApplication", "SessionEndedMessage", TypeSymbol.String, doc: "The plain-text message shown in the browser when this session ends normally. Defaults to a built-in message; an empty or whitespace value falls back to it.");
        r.RegisterMethod("WebApplication", "Subscribe", [Param("topic", TypeSymbol.String)], TypeSymbol.Boolean, doc: "Subscribes this session to a serialisable application message topic.");
        r.RegisterMethod("WebApplication", "Unsubscribe", [Param("topic", TypeSymbol.String)], TypeSymbol.Void, doc: "Unsubscribes this session from an application message topic.");
        // Publish returns Integer, the count of admitted deliveries, while Subscribe and
        // ScheduleMessage return Boolean.
        r.RegisterMethod("WebApplication", "Publish", [Param("topic", TypeSymbol.String), Param("payload", TypeSymbol.String)], TypeSymbol.Integer, doc: "Publishes a serialisable message and returns the number of admitted deliveries.");
        r.RegisterMethod("WebApplication", "ScheduleMessage", [Param("topic", TypeSymbol.String), Param("payload", TypeSymbol.String), Param("delay", TypeSymbol.Duration)], TypeSymbol.Boolean, doc: "Schedules a serialisable application message independently of this browser session.");
        // The args parameter is built as a ParameterDescriptor with IsArray set, not through
        // Param, so it is recorded as an array of String.
        r.RegisterEvent("WebApplication", "Opening", [new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true }], doc: "Called when the Web application starts, before the initial page opens.");
        r.RegisterEvent("WebApplication", "Closing", [], doc: "Called when the Web application shuts down normally.");
        r.RegisterEvent("WebApplication", "MessageReceived", [Param("topic", TypeSymbol.String), Param("payload", TypeSymbol.String)], doc: "Called when a subscribed serialisable application message is delivered.");
    }
    /// <summary>
    /// WebSession derives from Object. All of its properties are read-only, so identity changes go
    /// through Authenticate, RestoreRememberedLogin and SignOut, and IdentityChanged reports them.
    /// </summary>
    private static void RegisterWebSessionMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebSession", "Object");
        r.RegisterProperty("WebSession", "Identifier", TypeSymbol.String, isReadOnly: true, doc: "The unguessable identifier of this logical browser session.");
        r.RegisterProperty("WebSession", "IsConnected", TypeSymbol.Boolean, isReadOnly: true, doc: "Whether a browser transport is currently attached.");
        r.RegisterProperty("WebSession", "IsAuthenticated", TypeSymbol.Boolean, isReadOnly: true, doc: "Whether application code has authenticated this session.");
        r.RegisterProperty("WebSession", "UserIdentifier", TypeSymbol.String, isReadOnly: true, doc: "The authenticated application user identifier, or an empty string.");
        r.RegisterProperty("WebSession", "DisplayName", TypeSymbol.String, isReadOnly: true, doc: "The authenticated user's display name, or an empty string.");
        r.RegisterProperty("WebSession", "Roles", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true, doc: "A snapshot of the authenticated user's roles.");
        // This line also registers RememberLogin. It is the only member in this method whose
        // result is TaskOf(Boolean) and not a plain value, which is why its doc text asks callers
        // to await it.
        r.RegisterProperty("WebSession", "RememberedUserIdentifier", TypeSymbol.String, isReadOnly: true, doc: "A verified remembered account reference, or an empty string. Validate the current account before restoring identity."); r.RegisterMethod("WebSession", "RememberLogin", [Param("lifetime", TypeSymbol.Duration), Param("accountVersion", TypeSymbol.String)], TypeSymbol.TaskOf(TypeSymbol.Boolean), doc: "After validating credentials and authenticating, saves a fixed-expiry browser login. Await the result before leaving the page.");
        // Takes the accountVersion, name and roles that are current on the server, so a restored
        // login carries fresh identity data instead of stored copies.
        r.RegisterMethod("WebSession", "RestoreRememberedLogin", [Param("accountVersion", TypeSymbol.String), Param("displayName", TypeSymbol.String), Param("roles", TypeSymbol.ArrayOf(TypeSymbol.String))], TypeSymbol.Boolean, doc: "Restores a still-valid remembered account only when its current server-side security version matches; supplies current name and roles.");
        r.RegisterMethod("WebSession", "RevokeRememberedLogins", [Param("userIdentifier", TypeSymbol.String)], TypeSymbol.Void, doc: "Revokes all remembered browser credentials for an account. Existing logical sessions require separate authorisation checks.");
        // This property and the two InitialQuery methods below expose the query of the URL that
        // opened the session. InitialQueryParameter returns a single String, the first value,
        // while InitialQueryParameters returns an array of every value.
        r.RegisterProperty("WebSession", "InitialQueryString", TypeSymbol.String, isReadOnly: true, doc: "The encoded query component of the browser URL that opened this session, without the leading question mark; empty when the URL carried no query. Immutable for the life of the logical session.");
        r.RegisterMethod("WebSession", "InitialQueryParameter", [Param("name", TypeSymbol.String)], TypeSymbol.String, doc: "Returns the first decoded value for the case-sensitive initial query parameter name, or an empty string when the name is absent.");
        r.RegisterMethod("WebSession", "InitialQueryParameters", [Param("name", TypeSymbol.String)], TypeSymbol.ArrayOf(TypeSymbol.String), doc: "Returns every decoded value for the case-sensitive initial query parameter name in browser order, or an empty array when the name is absent.");
        // Authenticate is registered twice under one name, with two and with three parameters. The
        // three-parameter form adds a roles array, and the two-parameter form is documented as
        // setting no roles.
        r.RegisterMethod("WebSession", "Authenticate", [Param("userIdentifier", TypeSymbol.String), Param("displayName", TypeSymbol.String)], TypeSymbol.Void, doc: "Sets the validated application identity with no roles.");
        r.RegisterMethod("WebSession", "Authenticate", [Param("userIdentifier", TypeSymbol.String), Param("displayName", TypeSymbol.String), Param("roles", TypeSymbol.ArrayOf(TypeSymbol.String))], TypeSymbol.Void, doc: "Sets the validated application identity and roles.");
        // SignOut takes no parameters, and its doc text covers the session identity, the
        // remembered login and the browser cookie.
        r.RegisterMethod("WebSession", "SignOut", [], TypeSymbol.Void, doc: "Clears this session identity, revokes its remembered login and requests removal of the browser cookie.");
        r.RegisterMethod("WebSession", "HasRole", [Param("role", TypeSymbol.String)], TypeSymbol.Boolean, doc: "Returns whether the current identity has the role.");
        r.RegisterMethod("WebSession", "End", [], TypeSymbol.Void, doc: "Ends only this logical session normally.");
        r.RegisterEvent("WebSession", "IdentityChanged", [], doc: "Called after this session authenticates, changes identity, or signs out.");
    }
    /// <summary>
    /// WebPage derives from Object and links back to its owning WebApplication and WebSession
    /// through read-only properties. Title is the only settable property. Show switches the active
    /// page, and the Opening and Closing events are documented as following that switch.
    /// </summary>
    private static void RegisterWebPageMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebPage", "Object");
        r.RegisterProperty("WebPage", "Application", TypeSymbol.WebApplication, isReadOnly: true, doc: "The per-session Web application instance that owns this page.");
        r.RegisterProperty("WebPage", "Session", TypeSymbol.WebSession, isReadOnly: true, doc: "The isolated logical session that owns this page.");
        r.RegisterProperty("WebPage", "Title", TypeSymbol.String, doc: "The page title shown in the browser tab.");
        r.RegisterMethod("WebPage", "Show", [], TypeSymbol.Void, doc: "Shows this page, closing the currently active page first.");
        // The registration records only the three parameter names and types, with content as a
        // MemoryBlock. The plain file name rule, the PNG, JPEG and DOCX formats and the 8 MiB
        // limit appear here only as doc text.
        r.RegisterMethod("WebPage", "DownloadBytes", [Param("content", TypeSymbol.MemoryBlock), Param("fileName", TypeSymbol.String), Param("contentType", TypeSymbol.String)], TypeSymbol.Void, doc: "Downloads owned bytes from the active Web page. The file name must be plain; PNG, JPEG and DOCX are supported up to 8 MiB.");
        r.RegisterEvent("WebPage", "Opening", [], doc: "Called after this page becomes the active page.");
        r.RegisterEvent("WebPage", "Closing", [], doc: "Called when this page stops being the active page.");
    }
}
