/*
 * Builds the Web target's table of built-in types, members and events by passing one
 * BuiltInTypeRegistry through a long, fixed sequence of registration helpers. RegisterWebMetadata
 * is the entry point. It calls the helpers of the partial StdLibMetadata class, a few registrars
 * on the Web API classes, and the two local helpers for enum-like types and for WebApplication. A
 * flag picks one of two canvas drawing registrations. The sequence ends with
 * MarkWritableProperties. All lookups in the registry are keyed by type-name strings, so base
 * types and members are tied together by name rather than by object reference.
 */
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>Stdlib metadata for the specifications corresponding to the Telsaren.StdLib.Web module.</summary>
public static partial class StdLibMetadata
{

    /// <summary>
    /// Registers an enum-like type by making each name in members a property of that type whose
    /// value type is the type itself, so a value such as Placement.Start is typed as Placement.
    /// Every member gets the same two true flags and a generated description of the form type name,
    /// dot, member, dot; for a type named Mode and member "Auto" that is "Mode.Auto.". An empty
    /// members list still records the base name but adds no properties.
    /// </summary>
    private static void RegisterEnumMembers(
        BuiltInTypeRegistry r,
        TypeSymbol type,
        IReadOnlyList<string> members)
    {
        // The base is set to Object by name before any member is added, so each enum type sits
        // under Object in the registry's name-keyed hierarchy.
        r.SetTypeBaseName(type.Name, TypeSymbol.Object.Name);
        foreach (string member in members)
            r.RegisterProperty(
                type.Name,
                member,
                type,
                true,
                true,
                type.Name + "." + member + ".");
    }

    /// <summary>
    /// Fills r with everything the Web target exposes. Shared language and core types come first,
    /// then the Web application, session, page and control types, then files, archives, networking,
    /// data formats, databases, tasks and sockets. The legacyDrawing flag only decides which canvas
    /// drawing surface is registered; every other call runs unconditionally.
    /// </summary>
    private static void RegisterWebMetadata(BuiltInTypeRegistry r, bool legacyDrawing)
    {
        RegisterLanguageIntrinsicTypes(r);
        RegisterGlobalFunctions(r, false);
        RegisterObjectMembers(r);
        RegisterURLMembers(r);
        RegisterBooleanMembers(r);
        RegisterStringMembers(r);
        RegisterIntegerMembers(r);
        RegisterDoubleMembers(r);
        RegisterCurrencyMembers(r);
        RegisterDurationMembers(r, true);
        RegisterVector2Members(r);
        RegisterMatrixMembers(r);
        RegisterPathGridMembers(r);
        RegisterMemoryBlockMembers(r);
        RegisterCompressionMembers(r);
        RegisterLocaleMembers(r);
        RegisterTimeZoneMembers(r);
        RegisterDateTimeMembers(r);
        RegisterArrayMembers(r);
        RegisterDictionaryMembers(r);
        RegisterHashSetMembers(r);
        RegisterIteratorMembers(r);
        RegisterSystemMembers(r, false, false);
        // Application is registered before WebApplication, whose base name points at it further
        // down.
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
        RegisterMarkdownSectionMembers(r);
        RegisterDragDataMembers(r);
        RegisterWebTreeViewNodeMembers(r);
        // The navigation bar enums use the generic helper above, with member names supplied by the
        // lists on WebNavigationBarApi.
        RegisterEnumMembers(r, TypeSymbol.NavigationBarItemPlacement, WebNavigationBarApi.ItemPlacements);
        RegisterEnumMembers(r, TypeSymbol.NavigationBarCollapseMode, WebNavigationBarApi.CollapseModes);
        RegisterFileUploadMembers(r);
        WebListBoxApi.RegisterValueTypes(r);
        // Exactly one of these two canvas registrations runs, so the Web target never gets both
        // drawing surfaces in one registry.
        if (legacyDrawing)
            RegisterLegacyWebCanvasGraphicsMembers(r);
        else
            RegisterServerWebCanvasDrawingMembers(r);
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
        // Runs last, after every other registration, so it sees every property added above.
        MarkWritableProperties(r);
    }

    /// <summary>
    /// Registers the Web-specific application type. Members reached through its base name come from
    /// the Application registration made earlier.
    /// </summary>
    private static void RegisterWebApplicationMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebApplication", "Application");
        // Session is registered with flags true,false. SessionEndedMessage below uses false,false,
        // so the first flag is the one that differs between these two properties.
        r.RegisterProperty(
            "WebApplication",
            "Session",
            TypeSymbol.WebSession,
            true,
            false,
            "The isolated logical session running this application instance.");
        r.RegisterProperty(
            "WebApplication",
            "SessionEndedMessage",
            TypeSymbol.String,
            false,
            false,
            "The plain-text message shown in the browser when this session ends normally. Defaults to a built-in message; an empty or whitespace value falls back to it.");
        // Subscribe returns Boolean and Unsubscribe returns Void, so only subscribing reports an
        // outcome to the caller. All four messaging methods take topic as a String, and payloads
        // are plain Strings.
        r.RegisterMethod(
            "WebApplication",
            "Subscribe",
            [Param("topic", TypeSymbol.String)],
            TypeSymbol.Boolean,
            false,
            "Subscribes this session to a serialisable application message topic.");
        r.RegisterMethod(
            "WebApplication",
            "Unsubscribe",
            [Param("topic", TypeSymbol.String)],
            TypeSymbol.Void,
            false,
            "Unsubscribes this session from an application message topic.");
        // Publish returns an Integer count of admitted deliveries rather than a Boolean. A caller
        // can therefore tell zero deliveries apart from several.
        r.RegisterMethod(
            "WebApplication",
            "Publish",
            [
                Param("topic", TypeSymbol.String),
                Param("payload", TypeSymbol.String)
            ],
            TypeSymbol.Integer,
            false,
            "Publishes a serialisable message and returns the number of admitted deliveries.");
        // ScheduleMessage takes its delay as a Duration. That type's members are registered
        // earlier in RegisterWebMetadata.
        r.RegisterMethod(
            "WebApplication",
            "ScheduleMessage",
            [
                Param("topic", TypeSymbol.String),
                Param("payload", TypeSymbol.String),
                Param("delay", TypeSymbol.Duration)
            ],
            TypeSymbol.Boolean,
            false,
            "Schedules a serialisable application message independently of this browser session.");
        // This parameter is built with a full ParameterDescriptor instead of Param so that IsArray
        // can be set. That makes args a String array, while every Param-built parameter in this
        // file is a scalar.
        r.RegisterEvent(
            "WebApplication",
            "Opening",
            [
                new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true }
            ],
            description: "Called when the Web application starts, before the initial page opens.");
        // Closing is registered with an empty parameter list, so handlers receive no arguments.
        r.RegisterEvent(
            "WebApplication",
            "Closing",
            [],
            description: "Called when the Web application shuts down normally.");
        // The topic and payload parameters match those of Publish and ScheduleMessage, so a
        // handler receives the same two strings that were sent.
        r.RegisterEvent(
            "WebApplication",
            "MessageReceived",
            [
                Param("topic", TypeSymbol.String),
                Param("payload", TypeSymbol.String)
            ],
            description: "Called when a subscribed serialisable application message is delivered.");
    }
}
