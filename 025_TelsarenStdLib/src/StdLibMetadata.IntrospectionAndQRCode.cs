/*
 * Fills a BuiltInTypeRegistry with compile-time signatures and help text for three groups of
 * standard-library members: SerialConnection read methods, the introspection types TypeInfo,
 * MethodInfo, PropertyInfo, FieldInfo and ParameterInfo, and QRCode image output. Each helper
 * takes the registry as its only shared state and only calls RegisterMethod or RegisterProperty,
 * so no member behaviour lives here, just names, parameter lists, return types, the
 * shared/instance flag and descriptions. Several names are registered more than once with
 * different parameter lists, which is how overloads are expressed: the serial read pair,
 * TypeInfo.Method and QRCode.ToMemoryBlock.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Registers a pair of instance overloads on SerialConnection under the caller's method
        /// name, both returning Task, so every read variant gets the same shape from one call. The
        /// first takes only an Integer byte count. The second also takes a CancellationToken and
        /// reuses the caller's description with an extra sentence.
        /// </summary>
        private static void RegisterSerialReadTask(BuiltInTypeRegistry r, string methodName, string description)
        {
            // Base overload: one Integer byteCount argument and the caller's description
            // unchanged, with extensionTargetType passed as null like the second overload.
            r.RegisterMethod(
                "SerialConnection",
                methodName,
                new List<ParameterDescriptor> { Param("byteCount", TypeSymbol.Integer, false, false) },
                TypeSymbol.Task,
                isShared: false,
                description,
                extensionTargetType: null);

            // The description is joined by plain concatenation, so "Reads bytes." becomes "Reads
            // bytes. The token can cancel the pending read."; the literal supplies only the
            // leading space, so a caller description without final punctuation would run into the
            // new sentence.
            r.RegisterMethod(
                "SerialConnection",
                methodName,
                new List<ParameterDescriptor>
                {
                    Param("byteCount", TypeSymbol.Integer, false, false),
                    Param("token", TypeSymbol.CancellationToken, false, false)
                },
                TypeSymbol.Task,
                isShared: false,
                description + " The token can cancel the pending read.",
                extensionTargetType: null);
        }

        /// <summary>
        /// Describes the reflection surface that script code sees. Across the five info types,
        /// every property is registered read-only and as an instance member, and TypeInfo.ForName
        /// is the only shared entry. Collection properties use TypeSymbol.ArrayOf with the element
        /// info type, so script code gets typed arrays rather than plain Object values.
        /// </summary>
        private static void RegisterIntrospectionMembers(BuiltInTypeRegistry r)
        {
            // --- TypeInfo methods and properties ---
            r.RegisterMethod("TypeInfo", "ForName",
                new List<ParameterDescriptor> { Param("name", TypeSymbol.String, false, false) },
                TypeSymbol.TypeInfo, isShared: true, "Looks up a type by name and returns its TypeInfo.");
            r.RegisterProperty("TypeInfo", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The name of the type.");
            r.RegisterProperty("TypeInfo", "FullName", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The full name of the type.");
            // The declared type is plain TypeInfo; the possibility of Nothing for a type without a
            // superclass appears only in the description text.
            r.RegisterProperty("TypeInfo", "Superclass", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the superclass, or Nothing.");
            r.RegisterProperty("TypeInfo", "IsAbstract", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the type is abstract.");
            r.RegisterProperty("TypeInfo", "IsEnum", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the type is an enum.");
            r.RegisterProperty("TypeInfo", "IsInterface", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the type is an interface.");
            r.RegisterProperty("TypeInfo", "IsModule", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the type is a module.");
            r.RegisterProperty("TypeInfo", "IsPrimitive", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the type is a primitive value type.");
            // The all-versus-declared pattern starts here and repeats for properties, fields and
            // interfaces. The plain name covers all members, and the Declared form covers only
            // those declared directly on the type.
            r.RegisterProperty("TypeInfo", "Methods", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, isShared: false, description: "An array of all methods on this type.");
            r.RegisterProperty("TypeInfo", "DeclaredMethods", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, isShared: false, description: "An array of methods declared directly on this type.");
            r.RegisterProperty("TypeInfo", "Properties", TypeSymbol.ArrayOf(TypeSymbol.PropertyInfo), isReadOnly: true, isShared: false, description: "An array of all properties on this type.");
            r.RegisterProperty("TypeInfo", "DeclaredProperties", TypeSymbol.ArrayOf(TypeSymbol.PropertyInfo), isReadOnly: true, isShared: false, description: "An array of properties declared directly on this type.");
            r.RegisterProperty("TypeInfo", "Fields", TypeSymbol.ArrayOf(TypeSymbol.FieldInfo), isReadOnly: true, isShared: false, description: "An array of all fields on this type.");
            r.RegisterProperty("TypeInfo", "DeclaredFields", TypeSymbol.ArrayOf(TypeSymbol.FieldInfo), isReadOnly: true, isShared: false, description: "An array of fields declared directly on this type.");
            // Events are exposed as an array of String names, not as an info type, so no event
            // metadata beyond the name is reachable.
            r.RegisterProperty("TypeInfo", "Events", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true, isShared: false, description: "An array of event names on this type.");
            r.RegisterProperty("TypeInfo", "Interfaces", TypeSymbol.ArrayOf(TypeSymbol.TypeInfo), isReadOnly: true, isShared: false, description: "An array of all interfaces implemented by this type.");
            r.RegisterProperty("TypeInfo", "DeclaredInterfaces", TypeSymbol.ArrayOf(TypeSymbol.TypeInfo), isReadOnly: true, isShared: false, description: "An array of interfaces declared directly on this type.");
            r.RegisterProperty("TypeInfo", "Constructors", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, isShared: false, description: "An array of constructors on this type.");
            // Method is registered twice. This one-argument form looks up by name alone.
            r.RegisterMethod("TypeInfo", "Method",
                new List<ParameterDescriptor> { Param("name", TypeSymbol.String, false, false) },
                TypeSymbol.MethodInfo, isShared: false, "Finds a method by name.");
            // The second Method overload adds an Integer paramCount, giving a way to tell apart
            // same-named methods by arity where a name-only lookup would be ambiguous.
            r.RegisterMethod("TypeInfo", "Method",
                new List<ParameterDescriptor> { Param("name", TypeSymbol.String, false, false), Param("paramCount", TypeSymbol.Integer, false, false) },
                TypeSymbol.MethodInfo, isShared: false, "Finds a method by name and parameter count.");
            r.RegisterMethod("TypeInfo", "Property",
                new List<ParameterDescriptor> { Param("name", TypeSymbol.String, false, false) },
                TypeSymbol.PropertyInfo, isShared: false, "Finds a property by name.");
            r.RegisterMethod("TypeInfo", "Field",
                new List<ParameterDescriptor> { Param("name", TypeSymbol.String, false, false) },
                TypeSymbol.FieldInfo, isShared: false, "Finds a field by name.");
            r.RegisterMethod("TypeInfo", "IsSubclassOf",
                new List<ParameterDescriptor> { Param("other", TypeSymbol.TypeInfo, false, false) },
                TypeSymbol.Boolean, isShared: false, "True if this type is a subclass of the other type.");
            r.RegisterMethod("TypeInfo", "HasInterface",
                new List<ParameterDescriptor> { Param("interfaceName", TypeSymbol.String, false, false) },
                TypeSymbol.Boolean, isShared: false, "True if this type implements the named interface.");
            // Built with an explicit ParameterDescriptor instead of Param so that IsParamArray can
            // be set. Any number of Object arguments, including none, may follow, and the matching
            // constructor is chosen from them when the call runs.
            r.RegisterMethod("TypeInfo", "CreateInstance",
                new List<ParameterDescriptor> { new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true } },
                TypeSymbol.Object, isShared: false, "Creates a new instance by calling the matching constructor.");

            // --- MethodInfo ---
            r.RegisterProperty("MethodInfo", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The name of the method.");
            // "Shared" is the language's word for static, as the description text says; the same
            // flag appears on PropertyInfo and FieldInfo.
            r.RegisterProperty("MethodInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the method is shared (static).");
            r.RegisterProperty("MethodInfo", "IsAbstract", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the method is abstract.");
            r.RegisterProperty("MethodInfo", "IsAsync", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the method is async.");
            // Typed as TypeInfo; the Nothing case for a Sub is stated only in the description.
            r.RegisterProperty("MethodInfo", "ReturnType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the return type, or Nothing for Sub.");
            r.RegisterProperty("MethodInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the declaring type.");
            r.RegisterProperty("MethodInfo", "Parameters", TypeSymbol.ArrayOf(TypeSymbol.ParameterInfo), isReadOnly: true, isShared: false, description: "An array of ParameterInfo objects.");
            // The target comes first and the ParamArray last, so any extra arguments are collected
            // into args.
            r.RegisterMethod("MethodInfo", "Invoke",
                new List<ParameterDescriptor> { Param("target", TypeSymbol.Object, false, false), new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true } },
                TypeSymbol.Object, isShared: false, "Calls this method on the target with the given arguments.");

            // --- PropertyInfo ---
            r.RegisterProperty("PropertyInfo", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The name of the property.");
            // Like FieldType and ParameterType below, this returns a TypeInfo, so results can be
            // explored further through the TypeInfo members above.
            r.RegisterProperty("PropertyInfo", "PropertyType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the property type.");
            r.RegisterProperty("PropertyInfo", "CanRead", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the property has a getter.");
            // CanRead and CanWrite are separate Booleans, so a property may report either one
            // without the other.
            r.RegisterProperty("PropertyInfo", "CanWrite", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the property can be assigned.");
            r.RegisterProperty("PropertyInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the property is shared.");
            r.RegisterProperty("PropertyInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the declaring type.");
            // Both accessors take an Object target, so the compile-time signature does not check
            // that the target matches DeclaringType.
            r.RegisterMethod("PropertyInfo", "GetValue",
                new List<ParameterDescriptor> { Param("target", TypeSymbol.Object, false, false) },
                TypeSymbol.Object, isShared: false, "Gets the property value on the target instance.");
            // Registered with TypeSymbol.Void as its return type, so the call yields no value;
            // FieldInfo.SetValue below has the same shape.
            r.RegisterMethod("PropertyInfo", "SetValue",
                new List<ParameterDescriptor> { Param("target", TypeSymbol.Object, false, false), Param("value", TypeSymbol.Object, false, false) },
                TypeSymbol.Void, isShared: false, "Sets the property value on the target instance.");

            // --- FieldInfo ---
            r.RegisterProperty("FieldInfo", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The name of the field.");
            r.RegisterProperty("FieldInfo", "FieldType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the field type.");
            r.RegisterProperty("FieldInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the field is shared.");
            r.RegisterProperty("FieldInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the declaring type.");
            // Typed as Object because field types differ; callers get an untyped value and must
            // convert it themselves.
            r.RegisterProperty("FieldInfo", "DefaultValue", TypeSymbol.Object, isReadOnly: true, isShared: false, description: "The default value of the field.");
            r.RegisterMethod("FieldInfo", "GetValue",
                new List<ParameterDescriptor> { Param("target", TypeSymbol.Object, false, false) },
                TypeSymbol.Object, isShared: false, "Gets the field value on the target instance.");
            r.RegisterMethod("FieldInfo", "SetValue",
                new List<ParameterDescriptor> { Param("target", TypeSymbol.Object, false, false), Param("value", TypeSymbol.Object, false, false) },
                TypeSymbol.Void, isShared: false, "Sets the field value on the target instance.");

            // --- ParameterInfo ---
            r.RegisterProperty("ParameterInfo", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, description: "The name of the parameter.");
            // ParameterInfo mirrors the flags a ParameterDescriptor carries here, such as
            // IsParamArray, plus optional, by-reference and position data.
            r.RegisterProperty("ParameterInfo", "ParameterType", TypeSymbol.TypeInfo, isReadOnly: true, isShared: false, description: "The TypeInfo of the parameter type.");
            r.RegisterProperty("ParameterInfo", "IsOptional", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the parameter is optional.");
            r.RegisterProperty("ParameterInfo", "IsParamArray", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the parameter is a ParamArray.");
            r.RegisterProperty("ParameterInfo", "IsByRef", TypeSymbol.Boolean, isReadOnly: true, isShared: false, description: "True if the parameter is passed by reference.");
            // Zero-based, so in Invoke above target is at position 0 and args at position 1.
            r.RegisterProperty("ParameterInfo", "Position", TypeSymbol.Integer, isReadOnly: true, isShared: false, description: "The zero-based position of the parameter.");
        }

        /// <summary>
        /// Registers two shared ToMemoryBlock overloads on QRCode that return a PNG in a
        /// MemoryBlock. The one-argument form uses a fixed 10 pixels per module, and the
        /// two-argument form lets the caller choose the scale. Per the descriptions, a 21-module
        /// symbol with the four-module quiet zone on each side is 29 modules wide, so at the
        /// default scale the image is 290 pixels square.
        /// </summary>
        private static void RegisterQRCodeMembers(BuiltInTypeRegistry r)
        {
            // Used only by the one-argument overload; the two-argument overload carries its own
            // text because it adds the scale rule.
            const string description =
                "Returns the text encoded as a black-on-white QR code PNG in a MemoryBlock, " +
                "using 10 pixels per module, error correction level M, and the standard " +
                "four-module quiet zone. Raises InvalidArgumentException for empty text, " +
                "text beyond QR capacity, or an excessive image size.";

            // Shared, so it is called on QRCode itself with the text alone; the description names
            // empty text, text beyond QR capacity and an excessive image size as raising
            // InvalidArgumentException.
            r.RegisterMethod(
                "QRCode",
                "ToMemoryBlock",
                new List<ParameterDescriptor> { Param("text", TypeSymbol.String, false, false) },
                TypeSymbol.MemoryBlock,
                isShared: true,
                description);

            // Adds an Integer pixelsPerModule. The positive-scale rule and the upper limit exist
            // only in the description text, because the registration itself records the parameter
            // without any range.
            r.RegisterMethod(
                "QRCode",
                "ToMemoryBlock",
                new List<ParameterDescriptor>
                {
                    Param("text", TypeSymbol.String, false, false),
                    Param("pixelsPerModule", TypeSymbol.Integer, false, false)
                },
                TypeSymbol.MemoryBlock,
                isShared: true,
                "Returns the text encoded as a black-on-white QR code PNG in a MemoryBlock, " +
                "using the given positive pixels-per-module scale, error correction level M, " +
                "and the standard four-module quiet zone. Raises InvalidArgumentException for " +
                "empty text, text beyond QR capacity, a non-positive or excessive scale.");
        }
    }
}
