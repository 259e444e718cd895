/*
 * Builds the built-in API catalogs the compiler uses. It fills a BuiltInTypeRegistry with types,
 * properties, methods, events, global functions and interface links, then freezes the registry
 * with ToImmutableCatalog. CreateAutomationCatalog runs the core registration sequence.
 * CreateStudioScriptCatalog runs that same sequence and then adds the studio-only APIs on top, so
 * the studio catalog includes everything in the automation one. Every catalog call works on its
 * own new registry. Host callbacks run on that registry after the built-ins and before it is
 * frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Core standard library declarations. The aggregate compiler metadata catalog for the current API surface.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds one property per SameSite value, each typed as WebCookieSameSite itself. For "Lax" the
    /// description becomes "The Lax SameSite cookie attribute." The fifth argument is true here,
    /// while the web control properties below pass false in that position.
    /// </summary>
    private static void RegisterWebCookieSameSiteMembers(BuiltInTypeRegistry r)
    {
        foreach (var c in new[] { "Strict", "Lax", "None" })
        {
            r.RegisterProperty("WebCookieSameSite", c, TypeSymbol.WebCookieSameSite, true, true, "The " + c + " SameSite cookie attribute.");
        }
    }

    private static void RegisterWebControlMembers(BuiltInTypeRegistry r)
    {
        // Web control descriptors and navigation bar item types are handled in one pass. Concat
        // keeps their order, with every entry of WebControlApiDescriptors.All before the
        // navigation bar items.
        foreach (WebControlApiDescriptor desc in WebControlApiDescriptors.All.Concat(WebNavigationBarApi.ItemTypes))
        {
            // The type entry is ensured before its base name is set and before any members are
            // attached to it.
            r.EnsureType(desc.Name);
            r.SetTypeBaseName(desc.Name, desc.BaseTypeName);
            foreach (WebApiMemberDescriptor member in desc.Members)
            {
                // Each member kind maps to exactly one registry call. An unrecognised kind throws
                // InvalidOperationException, which aborts building the whole catalog rather than
                // skipping the member.
                switch (member.Kind)
                {
                    case WebApiMemberKind.Property:
                        // Readonly status, deprecation and any additional setter input type come
                        // straight from the descriptor. The fifth argument is fixed at false for
                        // every web control property.
                        r.RegisterProperty(
                            desc.Name,
                            member.Name,
                            member.Type,
                            member.IsReadonly,
                            false,
                            member.Description,
                            member.Deprecation,
                            member.AdditionalSetterInputType);
                        break;
                    case WebApiMemberKind.Method:
                        // The descriptor's parameters are copied into a new list with ToList
                        // before registration. The two null arguments fill the slots between
                        // description and deprecation.
                        r.RegisterMethod(
                            desc.Name,
                            member.Name,
                            member.Parameters.ToList(),
                            member.Type,
                            false,
                            member.Description,
                            null,
                            null,
                            member.Deprecation);
                        break;
                    case WebApiMemberKind.Event:
                        r.RegisterEvent(
                            desc.Name,
                            member.Name,
                            member.Parameters.ToList(),
                            member.Type == TypeSymbol.Void ? null : member.Type,
                            member.Description,
                            member.Deprecation);
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown Web API member kind '{member.Kind}'.");
                }
            }
        }
    }

    /// <summary>
    /// Only ensures that an entry exists under each primitive name; no members are added here. It
    /// runs first in RegisterAutomationMetadata, so these names exist before later member
    /// registrations refer to them.
    /// </summary>
    private static void RegisterLanguageIntrinsicTypes(BuiltInTypeRegistry registry)
    {
        registry.EnsureType(TypeSymbol.Object.Name);
        registry.EnsureType(TypeSymbol.Boolean.Name);
        registry.EnsureType(TypeSymbol.Number.Name);
        registry.EnsureType(TypeSymbol.Integer.Name);
        registry.EnsureType(TypeSymbol.Integer32.Name);
        registry.EnsureType(TypeSymbol.UInteger32.Name);
        registry.EnsureType(TypeSymbol.Double.Name);
        registry.EnsureType(TypeSymbol.Decimal.Name);
        registry.EnsureType(TypeSymbol.String.Name);
        registry.EnsureType(TypeSymbol.DateTime.Name);
        registry.EnsureType(TypeSymbol.Duration.Name);
    }

    /// <summary>Automation catalog: core platform plus automation host APIs only.</summary>
    public static BuiltInApiCatalog CreateAutomationCatalog(Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        // A new registry is created per call, so separate catalogs never share registrations. When
        // registerHostApis is null the ?. skips it; otherwise host APIs are added after every
        // built-in one.
        var r = new BuiltInTypeRegistry();
        RegisterAutomationMetadata(r);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }

    /// <summary>Studio catalog: automation platform plus studio script APIs and optional host APIs.</summary>
    public static BuiltInApiCatalog CreateStudioScriptCatalog(Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        // Same pattern as the automation catalog, but seeded with the studio metadata, which
        // itself begins with the full automation metadata.
        var r = new BuiltInTypeRegistry();
        RegisterStudioScriptMetadata(r);
        registerHostApis?.Invoke(r);
        return r.ToImmutableCatalog();
    }

    // ============================================================
    // Core (automation) platform
    // ============================================================

    private static void RegisterAutomationMetadata(BuiltInTypeRegistry r)
    {
        RegisterLanguageIntrinsicTypes(r);
        RegisterAutomationGlobalFunctions(r);
        RegisterObjectMembers(r);
        RegisterURLMembers(r);
        RegisterBooleanMembers(r);
        RegisterStringMembers(r);
        RegisterIntegerMembers(r);
        RegisterDoubleMembers(r);
        RegisterDecimalMembers(r);
        RegisterCurrencyMembers(r);
        // RegisterDurationMembers takes an extra true argument here; RegisterVector2Members
        // follows on the same line as a separate step.
        RegisterDurationMembers(r, true); RegisterVector2Members(r);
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
        // Runs after the registration calls for Integer, Double, Decimal, Currency, Duration,
        // String, Array, Dictionary and HashSet that it links interfaces to.
        RegisterAutomationBuiltInInterfaces(r);
        RegisterMathsMembers(r); RegisterEndOfLineMembers(r);
        RegisterEncodingMembers(r);
        RegisterTextEncodingMembers(r);
        RegisterJSONItemMembers(r);
        RegisterXMLNodeMembers(r);
        RegisterHTMLDocumentMembers(r);
        RegisterHTMLElementMembers(r);
        RegisterRandomMembers(r); RegisterRegExMembers(r);
        RegisterRegExMatchMembers(r);
        RegisterRegExGroupMembers(r);
        RegisterRegExOptionsMembers(r);
        RegisterRegExExceptionMembers(r);
        RegisterColourMembers(r);
        RegisterExceptionMembers(r);
        RegisterAutomationRuntimeExceptionMembers(r);
        RegisterStackFrameMembers(r);
    }

    private static void RegisterStudioScriptMetadata(BuiltInTypeRegistry r)
    {
        // The automation registration runs first, so every studio-only call below adds to an
        // already complete core platform.
        RegisterAutomationMetadata(r);
        RegisterStudioScriptGlobalFunctions(r);
        RegisterStudioScriptSystemMembers(r);
        RegisterTimerMembers(r);
        RegisterStudioScriptCryptoMembers(r);
        RegisterHashAlgorithmMembers(r);
        RegisterTaskMembers(r);
        RegisterCancellationTokenSourceMembers(r);
        RegisterCancellationTokenMembers(r);
        RegisterCriticalSectionMembers(r);
        RegisterSemaphoreMembers(r);
        RegisterTaskStatusMembers(r);
        RegisterTaskCancelledExceptionMembers(r);
        RegisterAggregateExceptionMembers(r);
        RegisterIntrospectionMembers(r);
    }

    private static void RegisterAutomationGlobalFunctions(BuiltInTypeRegistry r)
    {
        // Chr maps an Integer code point to a String and Asc maps a String back to an Integer.
        // Each takes a single parameter built with the Param helper.
        r.RegisterGlobalFunction("Chr", new List<ParameterDescriptor> { Param("codePoint", TypeSymbol.Integer, false, false) }, TypeSymbol.String, "Returns the character for a Unicode code point.");
        r.RegisterGlobalFunction("Asc", new List<ParameterDescriptor> { Param("text", TypeSymbol.String, false, false) }, TypeSymbol.Integer, "Returns the Unicode code point of the first character.");
    }

    private static void RegisterStudioScriptGlobalFunctions(BuiltInTypeRegistry r)
    {
        // Print and Input build their parameter with IsParamArray set, so callers may pass any
        // number of Object arguments, including none.
        r.RegisterGlobalFunction("Print", new List<ParameterDescriptor> { new() { Name = "args", Type = TypeSymbol.Object, IsParamArray = true } }, TypeSymbol.Void, "Outputs values separated by spaces.");
        r.RegisterGlobalFunction("Input", new List<ParameterDescriptor> { new() { Name = "prompt", Type = TypeSymbol.Object, IsParamArray = true } }, TypeSymbol.String, "Optionally prints a prompt, then reads a line of text.");
        // CurrentMethodName takes an empty parameter list, so it is called with no arguments.
        r.RegisterGlobalFunction("CurrentMethodName", new List<ParameterDescriptor>(), TypeSymbol.String, "Returns the qualified name of the currently executing method, function, event, or script frame.");
        r.RegisterGlobalFunction("TypeOf", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false) }, TypeSymbol.TypeInfo, "Returns the runtime type information for any value, including primitives.");
        r.RegisterGlobalFunction("HasMethod", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false), Param("name", TypeSymbol.String, false, false) }, TypeSymbol.Boolean, "Returns True if the value's type defines a method with the given name.");
        r.RegisterGlobalFunction("HasProperty", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false), Param("name", TypeSymbol.String, false, false) }, TypeSymbol.Boolean, "Returns True if the value's type defines a property or field with the given name.");
        // GetProperty and Invoke return TypeSymbol.Unknown because their result depends on a
        // member name supplied as a String argument. SetProperty and Print return Void.
        r.RegisterGlobalFunction("GetProperty", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false), Param("name", TypeSymbol.String, false, false) }, TypeSymbol.Unknown, "Returns the value of the named property or field.");
        r.RegisterGlobalFunction("SetProperty", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false), Param("name", TypeSymbol.String, false, false), Param("newValue", TypeSymbol.Object, false, false) }, TypeSymbol.Void, "Sets the named property or field.");
        r.RegisterGlobalFunction("Invoke", new List<ParameterDescriptor> { Param("value", TypeSymbol.Object, false, false), Param("methodName", TypeSymbol.String, false, false), new() { Name = "args", Type = TypeSymbol.Object, IsParamArray = true } }, TypeSymbol.Unknown, "Calls the named method on the value with the given arguments.");
    }

    private static void RegisterAutomationBuiltInInterfaces(BuiltInTypeRegistry r)
    {
        // The interface methods are registered on the names Comparable and Iterable themselves,
        // the same way as members of an ordinary type. CompareTo returns an Integer whose sign
        // gives the ordering.
        r.RegisterMethod("Comparable", "CompareTo", new List<ParameterDescriptor> { Param("other", TypeSymbol.Object, false, false) }, TypeSymbol.Integer, false, "Compares this object with another. Returns negative, zero, or positive.");
        r.RegisterMethod("Iterable", "GetIterator", new List<ParameterDescriptor>(), TypeSymbol.Iterator, false, "Returns an iterator for this collection.");

        // String is linked to both Comparable and Iterable. The numeric types, Currency and
        // Duration get only Comparable, and the three collections get only Iterable.
        r.RegisterInterface("Integer", "Comparable");
        r.RegisterInterface("Double", "Comparable");
        r.RegisterInterface("Decimal", "Comparable");
        r.RegisterInterface("String", "Comparable");
        r.RegisterInterface("Currency", "Comparable");
        r.RegisterInterface("Duration", "Comparable");
        r.RegisterInterface("Array", "Iterable");
        r.RegisterInterface("Dictionary", "Iterable");
        r.RegisterInterface("HashSet", "Iterable");
        r.RegisterInterface("String", "Iterable");
    }

    private static void RegisterAutomationRuntimeExceptionMembers(BuiltInTypeRegistry r)
    {
        // Both properties are registered as readonly. StackFrames is an array of StackFrame, while
        // ThrowSite is a single StackFrame that can be Nothing.
        r.RegisterProperty("RuntimeException", "StackFrames", TypeSymbol.ArrayOf(TypeSymbol.StackFrame),
            true, false, "An array of StackFrame objects representing the call stack at the point the exception was thrown.");
        r.RegisterProperty("RuntimeException", "ThrowSite", TypeSymbol.StackFrame,
            true, false, "The most recent stack frame at the original failure site, or Nothing before the exception is thrown or when no frame is available.");
        // These six exception names are only ensured as types. No base type or members are set for
        // them here.
        r.EnsureType("DivisionByZeroException");
        r.EnsureType("IndexOutOfRangeException");
        r.EnsureType("TypeMismatchException");
        r.EnsureType("NothingReferenceException");
        r.EnsureType("InvalidArgumentException");
        r.EnsureType("KeyNotFoundException");
    }
}
