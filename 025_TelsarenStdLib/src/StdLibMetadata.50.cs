using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using System.Collections.Immutable;

namespace Telsaren.StdLib;

/// <summary>Complete handwritten compiler-visible API surface for the standard library.</summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers four overloads: messages alone, with options, with token, and with both, always in
    /// that parameter order. Each overload returns Task.
    /// </summary>
    static void RegisterGenerateOverloads(BuiltInTypeRegistry r, string typeName, string methodName, TypeSymbol messagesType)
    {
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("options", TypeSymbol.LLMRequestOptions)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("options", TypeSymbol.LLMRequestOptions), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
    }

    /// <summary>
    /// Registers the same four-overload pattern as RegisterGenerateOverloads, always on
    /// LLMConversation, with a first parameter chosen by the caller.
    /// </summary>
    static void RegisterConversationAsyncOverloads(BuiltInTypeRegistry r, string methodName, TypeSymbol firstType, string firstName)
    {
        // Any method name other than "SendAsync" gets the tool-results summary.
        string summary = methodName == "SendAsync" ? "Adds a user prompt, streams provider events, and returns the canonical response." : "Returns all pending manual tool results and continues the conversation.";
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType)], TypeSymbol.Task, summary:summary);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("options", TypeSymbol.LLMRequestOptions)], TypeSymbol.Task, summary:summary);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:summary);
        r.RegisterMethod("LLMConversation", methodName, [Param(firstName, firstType), Param("options", TypeSymbol.LLMRequestOptions), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:summary);
    }

    /// <summary>
    /// Each member becomes a shared, read-only property whose type is the enum itself, so
    /// LLMRole.User, for example, has type LLMRole.
    /// </summary>
    static void RegisterLlmEnum(BuiltInTypeRegistry r, TypeSymbol type, IReadOnlyList<string> members)
    {
        foreach (string member in members)
            r.RegisterProperty(type.Name, member, type, getter:true, shared:true, "The " + member + " value of " + type.Name + ".");
    }

    static ParameterDescriptor Param(string n, TypeSymbol t, bool isOptional = false, bool isAssigns = false) => new() { Name = n, Type = t, IsOptional = isOptional, IsAssigns = isAssigns };
    static ParameterDescriptor ByRefParam(string n, TypeSymbol t) => new() { Name = n, Type = t, IsByRef = true };
    static ParameterDescriptor ArrayParam(string n, TypeSymbol elementType) => new() { Name = n, Type = elementType, IsArray = true };
    /// <summary>
    /// A ParamArray parameter is always typed as Object.
    /// </summary>
    static ParameterDescriptor ParamArrayParam(string n) => new() { Name = n, Type = TypeSymbol.Object, IsParamArray = true };
    /// <summary>
    /// The parameter is typed as Object for checking; DeclaredTypeName keeps the generic name, such
    /// as "T", for later resolution.
    /// </summary>
    static ParameterDescriptor GenericParam(string n, string typeName) => new() { Name = n, Type = TypeSymbol.Object, DeclaredTypeName = typeName };
    static GenericTypeParameter TypeParam(string n) => new(new Token(TokenType.Identifier, n, null, SourceLocation.None));

    /// <summary>Compiler surface for Mobile: core descriptors plus mobile-feature descriptors below.</summary>
    public static BuiltInApiCatalog CreateMobileCatalog()
    {
        var r = new BuiltInTypeRegistry();
        RegisterLanguageIntrinsicTypes(r);
        // includeOSDependent is false, so only global functions that do not depend on the
        // operating system are registered for Mobile.
        RegisterGlobalFunctions(r, includeOSDependent:false);
        // MessageBox is registered separately, with one String parameter named message and a Void
        // result.
        r.RegisterGlobalFunction("MessageBox", [new() { Name = "message", Type = TypeSymbol.String }],
            TypeSymbol.Void, summary:"Displays a modal alert with the message and an OK button; the call returns after the user dismisses it.");
        RegisterObjectMembers(r); RegisterBooleanMembers(r); RegisterStringMembers(r); RegisterIntegerMembers(r);
        RegisterDoubleMembers(r); RegisterDecimalMembers(r); RegisterCurrencyMembers(r); RegisterDurationMembers(r, true); RegisterVector2Members(r); RegisterMatrixMembers(r); RegisterPathGridMembers(r); RegisterMemoryBlockMembers(r); RegisterLocaleMembers(r); RegisterTimeZoneMembers(r); RegisterDateTimeMembers(r);
        RegisterArrayMembers(r); RegisterDictionaryMembers(r); RegisterHashSetMembers(r); RegisterIteratorMembers(r); RegisterBuiltInInterfaces(r);
        RegisterMathsMembers(r); RegisterRandomMembers(r);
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
        // Passes false, unlike callers that may pass true, to limit the URLConnection surface on
        // Mobile.
        RegisterURLConnectionMembers(r, false);
        RegisterHTTPResponseMembers(r);
        RegisterMultipartFormDataMembers(r);
        RegisterNetworkExceptionMembers(r);
        RegisterNetworkErrorMembers(r);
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
        RegisterLineDashMembers(r);
        RegisterSystemOutputMembers(r);
        // Ticks is a shared, read-only Double on System, measured in seconds rather than integer
        // ticks.
        r.RegisterProperty("System", "Ticks", TypeSymbol.Double, getter:true, shared:true, "High-resolution monotonic timestamp in seconds; use differences to measure elapsed time.");
        RegisterApplicationMembers(r);
        // Application is still given members above, but its capabilities are set to false, false.
        r.SetTypeCapabilities("Application", false, false);
        // These four sandbox folders are shared, read-only properties that each return a
        // FileSystemItem.
        foreach (string folder in new[] { "Documents", "ApplicationData", "Temporary", "Resources" })
            r.RegisterProperty("SpecialFolder", folder, TypeSymbol.FileSystemItem, getter:true, shared:true, "The Mobile app's sandbox " + folder + " location.");

        // Registered before the enum loops below, which set capabilities on types such as
        // TextStyle and KeyboardType.
        MobileApiDescriptors.Register(r);
        foreach (TypeSymbol type in new[] { TypeSymbol.TextStyle, TypeSymbol.KeyboardType, TypeSymbol.ReturnKeyType, TypeSymbol.MobileNavigationKind, TypeSymbol.ImageStretch, TypeSymbol.ImageAlignment })
        {
            // Each of these enums must already exist in BuiltInEnumRegistry; a missing one stops
            // catalogue creation instead of leaving the type with no members, so the compiler
            // never type-checks against an empty enum.
            if (!BuiltInEnumRegistry.TryGetMembers(type.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> members))
                throw new InvalidOperationException("Missing Mobile enum '" + type.Name + "'.");
            // Member names are copied from BuiltInEnumRegistry, so the compiler-visible members
            // follow whatever that registry defines for the type.
            RegisterEnumMembers(r, type, members.Select(member => member.Name).ToArray());
            r.SetTypeCapabilities(type.Name, false, false);
        }
        // TextAlignment is listed by hand with three members, so it does not follow
        // BuiltInEnumRegistry the way the enums above do.
        RegisterEnumMembers(r, TypeSymbol.TextAlignment, new[] { "Left", "Centre", "Right" });
        r.SetTypeCapabilities("TextAlignment", false, false);
        foreach (TypeSymbol type in new[] { TypeSymbol.ColourPickerView, TypeSymbol.ColourPickerPalette })
        {
            if (!BuiltInEnumRegistry.TryGetMembers(type.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> members))
                throw new InvalidOperationException("Missing Mobile enum '" + type.Name + "'.");
            RegisterEnumMembers(r, type, members.Select(member => member.Name).ToArray());
            r.SetTypeCapabilities(type.Name, false, false);
        }
        if (!BuiltInEnumRegistry.TryGetMembers(TypeSymbol.SymbolPosition.Name, out IReadOnlyList<BuiltInEnumRegistry.Member> positionMembers))
            throw new InvalidOperationException("Missing SymbolPosition enum.");
        RegisterEnumMembers(r, TypeSymbol.SymbolPosition, positionMembers.Select(member => member.Name).ToArray());
        r.SetTypeCapabilities("SymbolPosition", false, false);
        RegisterSystemSymbolMembers(r);
        r.SetTypeCapabilities("SystemSymbol", false, false);

        // Runs after every type and property is registered, so that properties added by
        // MobileApiDescriptors and the enum loops are included when writability is marked.
        MarkWritableProperties(r);
        // The registry is turned into an immutable catalogue here; nothing can be registered after
        // this point.
        return r.ToImmutableCatalog();
    }

    /// <summary>Descriptors only; every method is Task-returning per the no-GUI-blocking policy.</summary>
    static void RegisterMobileDocumentPickerMembers(BuiltInTypeRegistry r)
    {
        string type = TypeSymbol.MobileDocumentPicker.Name;
        // These descriptors are shared by several overloads below, so ImportFile and ImportFiles
        // take extensions before token.
        var token = Param("token", TypeSymbol.CancellationToken);
        var extensions = Param("extensions", TypeSymbol.ArrayOf(TypeSymbol.String));
        var one = TypeSymbol.TaskOf(TypeSymbol.FileSystemItem);
        var many = TypeSymbol.TaskOf(TypeSymbol.ArrayOf(TypeSymbol.FileSystemItem));
        // Set before any member is registered, matching how other non-creatable types in this file
        // are handled.
        r.SetTypeCapabilities(type, false, false);
        r.RegisterMethod(type, "ImportFile", [], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFile", [extensions], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFile", [extensions, token], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [extensions], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [extensions, token], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        // ImportFolder takes no extensions filter, so it has only two overloads.
        r.RegisterMethod(type, "ImportFolder", [], one, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFolder", [token], one, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
        // This counter is a shared value on the type, so all imports use one counter and it
        // reflects only the most recent import.
        r.RegisterProperty(type, "ImportBytesCopied", TypeSymbol.Integer, getter:true, shared:true, "Bytes copied into staging by the current or last import. Resets when a new import starts.");
    }
}
