/*
 * Registers the standard library's global functions and a few built-in type members into a
 * BuiltInTypeRegistry. Each entry gives a name, a typed parameter list, a return type and a
 * description string. RegisterGlobalFunctions builds the full set.
 * RegisterWebCanvasClientGlobalFunctions registers only Print, Chr, Asc and CurrentMethodName,
 * using the same small helpers, so both sets get identical signatures for those. The remaining
 * methods add System output methods and Object members, make sure a Boolean type exists, and mark
 * the pairs in WritableProperties as writable, all through the registry passed in.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// When includeHostInteractions is false, Input and both MessageBox overloads are skipped,
    /// while Localise and the reflection-style functions are still registered.
    /// </summary>
    private static void RegisterGlobalFunctions(BuiltInTypeRegistry r, bool includeHostInteractions = true)
    {
        RegisterPrintGlobalFunction(r);

        // Desktop user-input host members. These are intentionally omitted by StdLibWebCanvasClient.
        if (includeHostInteractions)
        {
            // The prompt is built directly as a ParameterDescriptor with IsParamArray set, so
            // callers may pass zero or more values; passing none is the no-prompt case.
            r.RegisterGlobalFunction("Input", [new ParameterDescriptor { Name = "prompt", Type = TypeSymbol.Object, IsParamArray = true }],
                TypeSymbol.String, "Optionally prints a prompt, then reads a line of text.");
        }

        RegisterCharacterGlobalFunctions(r);
        // Localise has four overloads sharing one name: (key), (key, locale), (key, values) and
        // (key, locale, values). The two two-argument forms differ only in whether the second
        // parameter is a Locale or a Dictionary, so calls must be resolved by type, not by count.
        r.RegisterGlobalFunction("Localise", [Param("key", TypeSymbol.String)],
            TypeSymbol.String, "Returns a localised string for the key.");
        r.RegisterGlobalFunction("Localise", [Param("key", TypeSymbol.String), Param("locale", TypeSymbol.Locale)],
            TypeSymbol.String, "Returns a localised string for the key using a specific locale.");
        r.RegisterGlobalFunction("Localise", [Param("key", TypeSymbol.String), Param("values", TypeSymbol.Dictionary)],
            TypeSymbol.String, "Returns a localised string for the key with named token values.");
        r.RegisterGlobalFunction("Localise", [Param("key", TypeSymbol.String), Param("locale", TypeSymbol.Locale), Param("values", TypeSymbol.Dictionary)],
            TypeSymbol.String, "Returns a localised string for the key using a locale and named token values.");

        if (includeHostInteractions)
        {
            // Both MessageBox overloads return a MessageDialogButton telling which button was
            // chosen; this one-argument form has only the OK button.
            r.RegisterGlobalFunction("MessageBox", [Param("message", TypeSymbol.String)],
                TypeSymbol.MessageDialogButton, "Displays a modal message box with an OK button and returns MessageDialogButton.Action.");
            r.RegisterGlobalFunction("MessageBox", [Param("message", TypeSymbol.String), Param("actionCaption", TypeSymbol.String),
                    Param("cancelCaption", TypeSymbol.String), Param("alternateActionButtonCaption", TypeSymbol.String)],
                TypeSymbol.MessageDialogButton, "Displays a modal message box with the supplied button captions and returns the selected button. Empty captions hide buttons; at least one caption must be non-empty.");
        }

        RegisterCurrentMethodNameGlobalFunction(r);
        // TypeOf returns a TypeInfo, unlike Object.GetType below, which is declared to return a
        // String.
        r.RegisterGlobalFunction("TypeOf", [Param("value", TypeSymbol.Object)],
            TypeSymbol.TypeInfo, "Returns the runtime type information for any value, including primitives.");
        r.RegisterGlobalFunction("HasMethod", [Param("value", TypeSymbol.Object), Param("name", TypeSymbol.String)],
            TypeSymbol.Boolean, "Returns True if the value's type defines a method with the given name.");
        r.RegisterGlobalFunction("HasProperty", [Param("value", TypeSymbol.Object), Param("name", TypeSymbol.String)],
            TypeSymbol.Boolean, "Returns True if the value's type defines a property or field with the given name.");
        // GetProperty and Invoke return TypeSymbol.Unknown, so their result type is not fixed when
        // they are registered.
        r.RegisterGlobalFunction("GetProperty", [Param("value", TypeSymbol.Object), Param("name", TypeSymbol.String)],
            TypeSymbol.Unknown, "Returns the value of the named property or field.");
        r.RegisterGlobalFunction("SetProperty", [Param("value", TypeSymbol.Object), Param("name", TypeSymbol.String), Param("newValue", TypeSymbol.Object)],
            TypeSymbol.Void, "Sets the named property or field.");
        // The args param-array comes after the fixed value and methodName parameters, so any
        // further call arguments are gathered into it.
        r.RegisterGlobalFunction("Invoke", [Param("value", TypeSymbol.Object), Param("methodName", TypeSymbol.String),
                new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true }],
            TypeSymbol.Unknown, "Calls the named method on the value with the given arguments.");
    }

    /// <summary>
    /// Leaves out Input, Localise, MessageBox and the reflection functions. It reuses the shared
    /// helpers so that Print, Chr, Asc and CurrentMethodName match the desktop registration.
    /// </summary>
    private static void RegisterWebCanvasClientGlobalFunctions(BuiltInTypeRegistry r)
    {
        RegisterPrintGlobalFunction(r);
        RegisterCharacterGlobalFunctions(r);
        RegisterCurrentMethodNameGlobalFunction(r);
    }

    private static void RegisterPrintGlobalFunction(BuiltInTypeRegistry r)
    {
        r.RegisterGlobalFunction("Print", [new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true }],
            TypeSymbol.Void, "Outputs values separated by spaces.");
    }

    private static void RegisterCharacterGlobalFunctions(BuiltInTypeRegistry r)
    {
        r.RegisterGlobalFunction("Chr", [Param("codePoint", TypeSymbol.Integer)],
            TypeSymbol.String, "Returns the character for a Unicode code point.");
        r.RegisterGlobalFunction("Asc", [Param("text", TypeSymbol.String)],
            TypeSymbol.Integer, "Returns the Unicode code point of the first character.");
    }

    private static void RegisterCurrentMethodNameGlobalFunction(BuiltInTypeRegistry r)
    {
        // The empty parameter array means the function is called with no arguments.
        r.RegisterGlobalFunction("CurrentMethodName", [], TypeSymbol.String,
            "Returns the qualified name of the currently executing method, function, event, or script frame.");
    }

    private static void RegisterSystemOutputMembers(BuiltInTypeRegistry r)
    {
        // These are registered on the System type with isStatic true, so they are called on the
        // type, not on an instance. Write and ErrorWrite add no newline; ErrorPrint adds one.
        r.RegisterMethod("System", "Write", [Param("value", TypeSymbol.Object)],
            TypeSymbol.Void, isStatic: true,
            "Writes a value to standard output without a trailing newline.");
        r.RegisterMethod("System", "ErrorPrint", [Param("value", TypeSymbol.Object)],
            TypeSymbol.Void, isStatic: true,
            "Writes a value to standard error, followed by a newline.");
        r.RegisterMethod("System", "ErrorWrite", [Param("value", TypeSymbol.Object)],
            TypeSymbol.Void, isStatic: true,
            "Writes a value to standard error without a trailing newline.");
    }

    private static void MarkWritableProperties(BuiltInTypeRegistry r)
    {
        // Each (type name, property name) tuple in WritableProperties has its readonly flag
        // cleared; properties not listed keep their existing flag.
        foreach (var (typeName, propertyName) in WritableProperties)
            r.SetPropertyReadonly(typeName, propertyName, false);
    }

    private static void RegisterObjectMembers(BuiltInTypeRegistry r)
    {
        // The four members are registered as instance methods on Object.
        r.RegisterMethod("Object", "ToString", [], TypeSymbol.String, isStatic: false, "Returns the string representation of this object.");
        r.RegisterMethod("Object", "Equals", [Param("other", TypeSymbol.Object)], TypeSymbol.Boolean, isStatic: false, "Returns True if this object equals another.");
        r.RegisterMethod("Object", "GetHashCode", [], TypeSymbol.Integer, isStatic: false, "Returns a hash code for this object.");
        r.RegisterMethod("Object", "GetType", [], TypeSymbol.String, isStatic: false, "Returns the type name of this object.");
    }

    private static void RegisterBooleanMembers(BuiltInTypeRegistry r)
    {
        // Only makes sure a Boolean type entry exists; no members are added here.
        r.EnsureType("Boolean", null);
    }
}
