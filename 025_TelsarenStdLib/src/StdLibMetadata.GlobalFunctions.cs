/*
 * Declares the signatures of the built-in global functions and a few System, Object and Boolean
 * members by passing a name, parameter list, return type and doc text to a BuiltInTypeRegistry;
 * none of these functions is executed here. RegisterGlobalFunctions builds the full global set,
 * and its includeHostInteractions flag leaves out the console and dialog functions Input and
 * MessageBox. RegisterWebCanvasClientGlobalFunctions reuses three small helpers (Print, Chr/Asc,
 * CurrentMethodName), so both sets declare identical signatures for those names. Overloads such as
 * Localise and MessageBox are added as repeated registrations under one name with different
 * parameter lists.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Metadata for built-in standard library types registered into a <see cref="BuiltInTypeRegistry"/>.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers global built-in functions that are available without a namespace prefix.
    /// </summary>
    private static void RegisterGlobalFunctions(BuiltInTypeRegistry r, bool includeHostInteractions = true)
    {
        // Print comes from the shared helper, so this set and the web canvas set declare the same
        // Print signature.
        RegisterPrintGlobalFunction(r);

        // When the flag is false, Input and MessageBox are never registered in this registry.
        if (includeHostInteractions)
        {
            r.RegisterGlobalFunction(
                "Input",
                [
                    new ParameterDescriptor
                    {
                        // The prompt is an Object param array, so Input can be called with no
                        // arguments, matching the optional prompt in its doc text, or with several
                        // values.
                        Name = "prompt",
                        Type = TypeSymbol.Object,
                        IsParamArray = true
                    }
                ],
                TypeSymbol.String,
                "Optionally prints a prompt, then reads a line of text.");
        }

        RegisterCharacterGlobalFunctions(r);

        // Four Localise overloads follow, one for each combination of an optional locale and an
        // optional token dictionary. The key always comes first, and when a locale is present it
        // comes before values.
        r.RegisterGlobalFunction(
            "Localise",
            [
                Param("key", TypeSymbol.String)
            ],
            TypeSymbol.String,
            "Returns a localised string for the key.");

        r.RegisterGlobalFunction(
            "Localise",
            [
                Param("key", TypeSymbol.String),
                Param("locale", TypeSymbol.Locale)
            ],
            TypeSymbol.String,
            "Returns a localised string for the key using a specific locale.");

        r.RegisterGlobalFunction(
            "Localise",
            [
                Param("key", TypeSymbol.String),
                Param("values", TypeSymbol.Dictionary)
            ],
            TypeSymbol.String,
            "Returns a localised string for the key with named token values.");

        r.RegisterGlobalFunction(
            "Localise",
            [
                Param("key", TypeSymbol.String),
                Param("locale", TypeSymbol.Locale),
                Param("values", TypeSymbol.Dictionary)
            ],
            TypeSymbol.String,
            "Returns a localised string for the key using a locale and named token values.");

        // This is a second gate on the same flag. Both MessageBox overloads return a
        // MessageDialogButton, and the one-argument form documents Action as its result.
        if (includeHostInteractions)
        {
            r.RegisterGlobalFunction(
                "MessageBox",
                [
                    Param("message", TypeSymbol.String)
                ],
                TypeSymbol.MessageDialogButton,
                "Displays a modal message box with an OK button and returns MessageDialogButton.Action.");

            // The rule that at least one caption must be non-empty appears only in the doc text;
            // the registration does not check the captions.
            r.RegisterGlobalFunction(
                "MessageBox",
                [
                    Param("message", TypeSymbol.String),
                    Param("actionCaption", TypeSymbol.String),
                    Param("cancelCaption", TypeSymbol.String),
                    Param("alternateActionButtonCaption", TypeSymbol.String)
                ],
                TypeSymbol.MessageDialogButton,
                "Displays a modal message box with the supplied button captions and returns the selected button. Empty captions hide buttons; at least one caption must be non-empty.");
        }

        RegisterCurrentMethodNameGlobalFunction(r);

        r.RegisterGlobalFunction(
            "TypeOf",
            [
                Param("value", TypeSymbol.Object)
            ],
            TypeSymbol.TypeInfo,
            "Returns the runtime type information for any value, including primitives.");

        // HasMethod and HasProperty both return Boolean, so scripts can test for a member before
        // calling GetProperty, SetProperty or Invoke.
        r.RegisterGlobalFunction(
            "HasMethod",
            [
                Param("value", TypeSymbol.Object),
                Param("name", TypeSymbol.String)
            ],
            TypeSymbol.Boolean,
            "Returns True if the value's type defines a method with the given name.");

        r.RegisterGlobalFunction(
            "HasProperty",
            [
                Param("value", TypeSymbol.Object),
                Param("name", TypeSymbol.String)
            ],
            TypeSymbol.Boolean,
            "Returns True if the value's type defines a property or field with the given name.");

        // GetProperty declares TypeSymbol.Unknown because its result depends on which member is
        // read at run time. Invoke does the same for the same reason.
        r.RegisterGlobalFunction(
            "GetProperty",
            [
                Param("value", TypeSymbol.Object),
                Param("name", TypeSymbol.String)
            ],
            TypeSymbol.Unknown,
            "Returns the value of the named property or field.");

        r.RegisterGlobalFunction(
            "SetProperty",
            [
                Param("value", TypeSymbol.Object),
                Param("name", TypeSymbol.String),
                Param("newValue", TypeSymbol.Object)
            ],
            TypeSymbol.Void,
            "Sets the named property or field.");

        // Invoke's trailing args is a param array, so any number of arguments, including none, can
        // follow methodName.
        r.RegisterGlobalFunction(
            "Invoke",
            [
                Param("value", TypeSymbol.Object),
                Param("methodName", TypeSymbol.String),
                new ParameterDescriptor
                {
                    Name = "args",
                    Type = TypeSymbol.Object,
                    IsParamArray = true
                }
            ],
            TypeSymbol.Unknown,
            "Calls the named method on the value with the given arguments.");
    }

    /// <summary>
    /// Registers global built-in functions available in web canvas client scripts.
    /// </summary>
    private static void RegisterWebCanvasClientGlobalFunctions(BuiltInTypeRegistry r)
    {
        // Client scripts get only these three helpers. Localise, the reflection functions and the
        // host interactions are not registered on this path.
        RegisterPrintGlobalFunction(r);
        RegisterCharacterGlobalFunctions(r);
        RegisterCurrentMethodNameGlobalFunction(r);
    }

    /// <summary>
    /// Registers the global <c>Print</c> function shared by standard library registries.
    /// </summary>
    private static void RegisterPrintGlobalFunction(BuiltInTypeRegistry r)
    {
        // A single Object param array lets Print accept any number and mix of values, including
        // none.
        r.RegisterGlobalFunction(
            "Print",
            [
                new ParameterDescriptor
                {
                    Name = "args",
                    Type = TypeSymbol.Object,
                    IsParamArray = true
                }
            ],
            TypeSymbol.Void,
            "Outputs values separated by spaces.");
    }

    /// <summary>
    /// Registers character numeric conversions shared by standard library and text engine metadata.
    /// </summary>
    private static void RegisterCharacterGlobalFunctions(BuiltInTypeRegistry r)
    {
        // Chr and Asc convert in opposite directions between an Integer code point and a String.
        // Asc reads only the first character of its text.
        r.RegisterGlobalFunction(
            "Chr",
            [
                Param("codePoint", TypeSymbol.Integer)
            ],
            TypeSymbol.String,
            "Returns the character for a Unicode code point.");

        r.RegisterGlobalFunction(
            "Asc",
            [
                Param("text", TypeSymbol.String)
            ],
            TypeSymbol.Integer,
            "Returns the Unicode code point of the first character.");
    }

    /// <summary>
    /// Registers the global <c>CurrentMethodName</c> function shared by standard library and object script registries.
    /// </summary>
    private static void RegisterCurrentMethodNameGlobalFunction(BuiltInTypeRegistry r)
    {
        // The empty parameter list is the whole signature, so CurrentMethodName is called with no
        // arguments.
        r.RegisterGlobalFunction(
            "CurrentMethodName",
            [],
            TypeSymbol.String,
            "Returns the qualified name of the currently executing method, function, event, or script frame.");
    }

    /// <summary>
    /// Registers static output members on System. The true argument sits in the position that the
    /// Object registrations below pass as isStatic.
    /// </summary>
    private static void RegisterSystemOutputMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("System", "Write", [
            Param("value", TypeSymbol.Object)
        ], TypeSymbol.Void, true,
            doc: "Writes a value to standard output without a trailing newline.");

        r.RegisterMethod("System", "ErrorPrint", [
            Param("value", TypeSymbol.Object)
        ], TypeSymbol.Void, true,
            doc: "Writes a value to standard error, followed by a newline.");

        r.RegisterMethod("System", "ErrorWrite", [
            Param("value", TypeSymbol.Object)
        ], TypeSymbol.Void, true,
            doc: "Writes a value to standard error without a trailing newline.");
    }

    private static void MarkWritableProperties(BuiltInTypeRegistry r)
    {
        // Only the type and property pairs listed in WritableProperties are changed. Every other
        // property keeps the readonly state it was registered with.
        foreach (var (typeName, propertyName) in WritableProperties)
        {
            r.SetPropertyReadonly(typeName, propertyName, isReadonly: false);
        }
    }

    /// <summary>
    /// These are instance members, because isStatic is false. GetType is declared to return the
    /// type name as a String, unlike the global TypeOf, which returns a TypeInfo.
    /// </summary>
    private static void RegisterObjectMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Object", "ToString", [], TypeSymbol.String, isStatic: false, doc: "Returns the string representation of this object.");
        r.RegisterMethod("Object", "Equals", [Param("other", TypeSymbol.Object)], TypeSymbol.Boolean, isStatic: false, doc: "Returns True if this object equals another.");
        r.RegisterMethod("Object", "GetHashCode", [], TypeSymbol.Integer, isStatic: false, doc: "Returns a hash code for this object.");
        r.RegisterMethod("Object", "GetType", [], TypeSymbol.String, isStatic: false, doc: "Returns the type name of this object.");
    }

    private static void RegisterBooleanMembers(BuiltInTypeRegistry r)
    {
        // Makes sure Boolean exists in the registry without adding any members to it.
        r.EnsureType("Boolean");
    }
}
