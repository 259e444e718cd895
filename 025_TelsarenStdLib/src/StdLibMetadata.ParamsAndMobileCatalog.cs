/*
 * Builds the built-in API metadata that the compiler checks programs against. Small factories
 * create parameter descriptors, and several helpers register methods, properties, events and enum
 * values on a BuiltInTypeRegistry. CreateMobileCatalog creates one fresh registry and fills it in
 * a fixed sequence: intrinsic types, global functions, the many member groups, the mobile
 * descriptors and then the enum types. It ends with MarkWritableProperties and converts the
 * registry into an immutable catalog. Most of the mobile enum member lists are read from
 * BuiltInEnumRegistry, and a missing entry throws InvalidOperationException, which stops the
 * catalog from being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;
public static partial class StdLibMetadata
{

    /// <summary>
    /// Registers four overloads of one LLMConversation method: the first parameter alone, then with
    /// options, then with a token, then with options followed by a token. All four return Task and
    /// share one doc string.
    /// </summary>
    static void RegisterConversationAsyncOverloads(BuiltInTypeRegistry r, string methodName, TypeSymbol firstType, string firstName)
    {
        // Only the exact name "SendAsync" gets the prompt description. Any other methodName gets
        // the tool-results text.
        string doc = methodName == "SendAsync"
            ? "Adds a user prompt, streams provider events, and returns the canonical response."
            : "Returns all pending manual tool results and continues the conversation.";
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType)], TypeSymbol.Task, doc: doc);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("options", TypeSymbol.LLMRequestOptions)], TypeSymbol.Task, doc: doc);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, doc: doc);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("options", TypeSymbol.LLMRequestOptions), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, doc: doc);
    }

    /// <summary>
    /// Each name becomes a static read-only property on the type, typed as that type itself. For
    /// example, the member "X" on type E gets the doc "The X value of E.". An empty list registers
    /// nothing.
    /// </summary>
    private static void RegisterLlmEnum(BuiltInTypeRegistry r, TypeSymbol type, IReadOnlyList<string> members)
    {
        foreach (string member in members)
        {
            r.RegisterProperty(type.Name, member, type, isReadOnly: true, isStatic: true, doc: $"The {member} value of {type.Name}.");
        }
    }
    /// <summary>
    /// Pieces name the flags differently: isByRef and isOut both mean a ByRef parameter, hasDefault
    /// an optional one; isReadOnly is the plain (not ByRef) parameter.
    /// </summary>
    static ParameterDescriptor Param(string name, TypeSymbol type, bool isOptional = false, bool isAssigns = false,
        bool isReadOnly = false, bool isByRef = false, bool isOut = false, bool hasDefault = false) =>
        new()
        {
            Name = name,
            Type = type,
            IsOptional = isOptional || hasDefault,
            IsAssigns = isAssigns,
            IsByRef = isByRef || isOut,
        };

    /// <summary>
    /// Equivalent to Param(name, type, isByRef: true), with every other flag left at its default.
    /// </summary>
    static ParameterDescriptor ByRefParam(string name, TypeSymbol type) =>
        new()
        {
            Name = name,
            Type = type,
            IsByRef = true,
        };

    /// <summary>
    /// Type holds the element type, not an array type. IsArray is the only thing that marks the
    /// parameter as an array.
    /// </summary>
    static ParameterDescriptor ArrayParam(string name, TypeSymbol elementType) =>
        new()
        {
            Name = name,
            Type = elementType,
            IsArray = true,
        };

    /// <summary>
    /// The type is always Object. Only the name varies, and IsParamArray marks it as the variadic
    /// parameter.
    /// </summary>
    static ParameterDescriptor ParamArrayParam(string name) =>
        new()
        {
            Name = name,
            Type = TypeSymbol.Object,
            IsParamArray = true,
        };

    /// <summary>
    /// Type is a fixed Object placeholder. The declared generic name, such as "T", is carried in
    /// DeclaredTypeName instead.
    /// </summary>
    static ParameterDescriptor GenericParam(string name, string typeName) =>
        new()
        {
            Name = name,
            Type = TypeSymbol.Object,
            DeclaredTypeName = typeName,
        };

    /// <summary>
    /// Wraps the name in a synthetic identifier token with no source location. The second
    /// constructor argument is passed as null.
    /// </summary>
    static GenericTypeParameter TypeParam(string name) =>
        new(new Token(TokenType.Identifier, name, null, SourceLocation.None), null);

    /// <summary>
    /// Attaches the notification service to DesktopApplication and registers its permission and
    /// result enum values. It also sets Object as the base type of the service, receipt and
    /// notification types and registers their members.
    /// </summary>
    private static void RegisterDesktopNotificationMembers(BuiltInTypeRegistry r)
    {
        TypeSymbol service = TypeSymbol.DesktopNotificationService;
        TypeSymbol notification = TypeSymbol.DesktopNotification;
        TypeSymbol receipt = TypeSymbol.DesktopNotificationReceipt;
        TypeSymbol permission = TypeSymbol.DesktopNotificationPermission;
        TypeSymbol result = TypeSymbol.DesktopNotificationResult;

        r.RegisterProperty("DesktopApplication", "Notifications", service, isReadOnly: true, doc: "The application's native system notification service.");
        RegisterEnumValues(r, permission.Name, permission, ["Unknown", "Unsupported", "Prompt", "Granted", "Denied"]);
        RegisterEnumValues(r, result.Name, result, ["Accepted", "PermissionRequired", "PermissionDenied", "Unsupported", "InvalidNotification", "RateLimited", "Failed"]);
        // Each of the three types gets its base name and its capabilities set next to each other.
        r.SetTypeBaseName(service.Name, TypeSymbol.Object.Name);
        r.SetTypeCapabilities(service.Name, additiveMembers: false, additiveProperties: false);
        r.SetTypeBaseName(receipt.Name, TypeSymbol.Object.Name);
        r.SetTypeCapabilities(receipt.Name, additiveMembers: false, additiveProperties: false);
        r.SetTypeBaseName(notification.Name, TypeSymbol.Object.Name);
        // The notification type is the only one of the three registered with additiveMembers true.
        // Properties stay non-additive on all three.
        r.SetTypeCapabilities(notification.Name, additiveMembers: true, additiveProperties: false);
        r.RegisterProperty(service.Name, "Permission", permission, isReadOnly: true, doc: "The most recent native notification permission state.");
        // The asynchronous operations return TaskOf a concrete type, so Show yields a Task of the
        // receipt and RequestPermission yields a Task of the permission state.
        r.RegisterMethod(service.Name, "RequestPermission", [], TypeSymbol.TaskOf(permission), doc: "Checks notification permission and requests it when the platform can prompt.");
        r.RegisterMethod(service.Name, "Show", [Param("notification", notification)], TypeSymbol.TaskOf(receipt), doc: "Submits a native notification to the operating system.");
        r.RegisterMethod(service.Name, "Dismiss", [Param("identifier", TypeSymbol.String)], TypeSymbol.TaskOf(TypeSymbol.Boolean), doc: "Requests withdrawal of a live notification from this run.");
        // The event takes the string identifier of the notification and returns Void.
        r.RegisterEvent(service.Name, "NotificationClicked", [Param("identifier", TypeSymbol.String)], TypeSymbol.Void, doc: "Raised when the shell reports activation of a live notification.");
        // The constructor is registered as a method named "Constructor" that returns the
        // notification type. Title is read-only, so the title argument is the shown way to supply
        // it.
        r.RegisterMethod(notification.Name, "Constructor", [Param("title", TypeSymbol.String)], notification, doc: "Creates a notification with a plain-text title.");
        r.RegisterProperty(notification.Name, "Title", TypeSymbol.String, isReadOnly: true, doc: "The plain-text title.");
        // Message and Tag are registered without isReadOnly, unlike Title.
        r.RegisterProperty(notification.Name, "Message", TypeSymbol.String, doc: "Optional plain-text notification body.");
        r.RegisterProperty(notification.Name, "Tag", TypeSymbol.String, doc: "Optional replacement tag scoped to this run.");
        r.RegisterProperty(receipt.Name, "Result", result, isReadOnly: true, doc: "The result of submitting the notification.");
        r.RegisterProperty(receipt.Name, "Identifier", TypeSymbol.String, isReadOnly: true, doc: "An opaque identifier for an accepted notification, or an empty string.");
    }
    /// <summary>
    /// Each call creates a new registry, so catalogs share no registry state.
    /// </summary>
    public static BuiltInApiCatalog CreateMobileCatalog()
    {
        BuiltInTypeRegistry r = new();
        RegisterLanguageIntrinsicTypes(r);
        // Host interactions are turned off here, and MessageBox is then added directly as a global
        // function with a single string parameter built inline.
        RegisterGlobalFunctions(r, includeHostInteractions: false);
        r.RegisterGlobalFunction("MessageBox", [new ParameterDescriptor { Name = "message", Type = TypeSymbol.String }], TypeSymbol.Void, doc: "Displays a modal alert with the message and an OK button; the call returns after the user dismisses it.");
        RegisterObjectMembers(r);
        RegisterBooleanMembers(r);
        RegisterStringMembers(r);
        RegisterIntegerMembers(r);
        RegisterDoubleMembers(r);
        RegisterDecimalMembers(r);
        RegisterCurrencyMembers(r);
        RegisterDurationMembers(r, true);
        RegisterVector2Members(r);
        RegisterMatrixMembers(r);
        RegisterPathGridMembers(r);
        RegisterMemoryBlockMembers(r);
        RegisterLocaleMembers(r);
        RegisterTimeZoneMembers(r);
        RegisterDateTimeMembers(r);
        RegisterArrayMembers(r);
        RegisterDictionaryMembers(r);
        RegisterHashSetMembers(r);
        RegisterIteratorMembers(r);
        RegisterBuiltInInterfaces(r);
        RegisterMathsMembers(r);
        RegisterRandomMembers(r);
        RegisterEndOfLineMembers(r);
        RegisterEncodingMembers(r);
        RegisterTextEncodingMembers(r);
        RegisterColourMembers(r);
        RegisterExceptionMembers(r);
        RegisterRuntimeExceptionMembers(r);
        RegisterStackFrameMembers(r);
        RegisterIntrospectionMembers(r);
        RegisterTaskMembers(r);
        RegisterCancellationTokenSourceMembers(r);
        RegisterCancellationTokenMembers(r);
        RegisterCriticalSectionMembers(r);
        RegisterSemaphoreMembers(r);
        RegisterTaskStatusMembers(r);
        RegisterTaskCancelledExceptionMembers(r);
        RegisterAggregateExceptionMembers(r);
        RegisterTimerMembers(r);
        // The URL connection members are registered with includeResponseMessage false, next to the
        // separate HTTP response members.
        RegisterURLConnectionMembers(r, includeResponseMessage: false);
        RegisterHTTPResponseMembers(r);
        RegisterMultipartFormDataMembers(r);
        RegisterNetworkExceptionMembers(r);
        RegisterNetworkErrorMembers(r);
        RegisterSocketErrorMembers(r);
        RegisterSocketExceptionMembers(r);
        RegisterWebSocketMembers(r);
        RegisterDuplexAudioMembers(r);
        RegisterJSONItemMembers(r);
        RegisterCryptoMembers(r);
        RegisterHashAlgorithmMembers(r);
        RegisterFileSystemItemMembers(r);
        RegisterMobileDocumentPickerMembers(r);
        RegisterTextStreamMembers(r);
        RegisterBinaryStreamMembers(r);
        RegisterSQLiteDatabaseMembers(r);
        RegisterDatabaseMembers(r);
        RegisterDatabaseColumnTypeMembers(r);
        RegisterRecordSetMembers(r);
        RegisterDatabaseRowMembers(r);
        RegisterDatabaseColumnMembers(r);
        RegisterPreparedStatementMembers(r);
        RegisterDatabaseExceptionMembers(r);
        RegisterPictureMembers(r);
        RegisterPictureGraphicsMembers(r);
        RegisterClipboardMembers(r);
        // Clipboard capabilities are set right after its members are registered, and Application
        // is handled the same way further down.
        r.SetTypeCapabilities(TypeSymbol.Clipboard.Name, additiveMembers: false, additiveProperties: false);
        RegisterLineDashMembers(r);
        RegisterSystemOutputMembers(r);
        // System.Ticks is added here as a static Double property rather than through a Register
        // helper.
        r.RegisterProperty("System", "Ticks", TypeSymbol.Double, isReadOnly: true, isStatic: true, doc: "High-resolution monotonic timestamp in seconds; use differences to measure elapsed time.");
        RegisterApplicationMembers(r);
        r.SetTypeCapabilities("Application", additiveMembers: false, additiveProperties: false);
        // Each of the four names becomes a static FileSystemItem property on SpecialFolder. For
        // example, "Temporary" gets the doc "The Mobile app's sandbox Temporary location."
        foreach (string property in (string[])["Documents", "ApplicationData", "Temporary", "Resources"])
        {
            r.RegisterProperty("SpecialFolder", property, TypeSymbol.FileSystemItem, isReadOnly: true, isStatic: true, doc: $"The Mobile app's sandbox {property} location.");
        }

        // The mobile descriptors are registered before any of the enum types below.
        MobileApiDescriptors.Register(r);
        // For each of these seven enums, member names are read from BuiltInEnumRegistry and
        // projected into a new collection. If an enum has no entry, the exception stops the whole
        // catalog build.
        foreach (TypeSymbol type in (TypeSymbol[])[
            TypeSymbol.TextStyle,
            TypeSymbol.KeyboardType,
            TypeSymbol.ReturnKeyType,
            TypeSymbol.MobileNavigationKind,
            TypeSymbol.MobilePageTitleStyle,
            TypeSymbol.ImageStretch,
            TypeSymbol.ImageAlignment])
        {
            if (!BuiltInEnumRegistry.TryGetMembers(type.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> members))
            {
                throw new InvalidOperationException($"Missing Mobile enum '{type.Name}'.");
            }

            RegisterEnumMembers(r, type, [.. members.Select(member => member.Name)]);
            r.SetTypeCapabilities(type.Name, additiveMembers: false, additiveProperties: false);
        }
        // TextAlignment's three members are listed here directly instead of being looked up.
        RegisterEnumMembers(r, TypeSymbol.TextAlignment, ["Left", "Centre", "Right"]);
        r.SetTypeCapabilities("TextAlignment", additiveMembers: false, additiveProperties: false);
        // The colour picker enums use the same lookup-or-throw pattern as the loop above.
        foreach (TypeSymbol type in (TypeSymbol[])[TypeSymbol.ColourPickerView, TypeSymbol.ColourPickerPalette])
        {
            if (!BuiltInEnumRegistry.TryGetMembers(type.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> members))
            {
                throw new InvalidOperationException($"Missing Mobile enum '{type.Name}'.");
            }

            RegisterEnumMembers(r, type, [.. members.Select(member => member.Name)]);
            r.SetTypeCapabilities(type.Name, additiveMembers: false, additiveProperties: false);
        }
        // SymbolPosition uses the same lookup but throws its own message.
        if (!BuiltInEnumRegistry.TryGetMembers(TypeSymbol.SymbolPosition.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> symbolPositionMembers))
        {
            throw new InvalidOperationException("Missing SymbolPosition enum.");
        }
        RegisterEnumMembers(r, TypeSymbol.SymbolPosition, [.. symbolPositionMembers.Select(member => member.Name)]);
        r.SetTypeCapabilities("SymbolPosition", additiveMembers: false, additiveProperties: false);
        RegisterSystemSymbolMembers(r);
        r.SetTypeCapabilities("SystemSymbol", additiveMembers: false, additiveProperties: false);
        // MarkWritableProperties is called after every registration in this method. The immutable
        // catalog is returned, and the local registry is not.
        MarkWritableProperties(r);
        return r.ToImmutableCatalog();
    }
}
