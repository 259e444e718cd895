/*
 * Records compile-time metadata for built-in types in a BuiltInTypeRegistry: a helper adds paired
 * serial read overloads, one method describes a reflection-style API over TypeInfo, MethodInfo,
 * PropertyInfo, FieldInfo and ParameterInfo, and another adds the QRCode methods. Each method
 * writes entries only into the registry it is handed and keeps no state of its own. Members are
 * identified by a type-name string plus member name, and overloads are separate registrations that
 * share a name but differ in parameter list. The description strings are the user-facing help text
 * for each member.
 */
using Telsaren.Compiler;
namespace Telsaren.StdLib;
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers two SerialConnection overloads under the caller's method name, both returning
    /// Task: one takes only byteCount, the other adds a CancellationToken.
    /// </summary>
    static void RegisterSerialReadTask(BuiltInTypeRegistry r, string methodName, string description)
    {
        // Base overload, with the caller's description used unchanged.
        r.RegisterMethod("SerialConnection", methodName, [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, false, description);
        // Token overload; its help text is the caller's text plus a fixed sentence, so a
        // description of "Reads bytes." becomes "Reads bytes. The token can cancel the pending
        // read." The caller's text should end with punctuation, because only a space is inserted
        // before the appended sentence.
        r.RegisterMethod("SerialConnection", methodName, [
            Param("byteCount", TypeSymbol.Integer), Param("token", TypeSymbol.CancellationToken)],
            TypeSymbol.Task, false, description + " The token can cancel the pending read.");
    }
    /// <summary>
    /// Describes the reflection surface. Every property here is registered read-only, so scripts
    /// can change values only through the SetValue and Invoke methods, not by assigning to these
    /// properties.
    /// </summary>
    static void RegisterIntrospectionMembers(BuiltInTypeRegistry r)
    {
        // ForName is the only member in this method registered with true as the fifth argument;
        // every other TypeInfo, MethodInfo, PropertyInfo and FieldInfo method here passes false.
        r.RegisterMethod("TypeInfo", "ForName", [Param("name", TypeSymbol.String)], TypeSymbol.TypeInfo, true, "Looks up a type by name and returns its TypeInfo.");
        r.RegisterProperty("TypeInfo", "Name", TypeSymbol.String, isReadOnly: true, description: "The name of the type.");
        r.RegisterProperty("TypeInfo", "FullName", TypeSymbol.String, isReadOnly: true, description: "The full name of the type.");
        // Superclass returns TypeInfo itself, so a chain can be walked upward until the value is
        // Nothing, as the description states.
        r.RegisterProperty("TypeInfo", "Superclass", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the superclass, or Nothing.");
        r.RegisterProperty("TypeInfo", "IsAbstract", TypeSymbol.Boolean, isReadOnly: true, description: "True if the type is abstract.");
        r.RegisterProperty("TypeInfo", "IsEnum", TypeSymbol.Boolean, isReadOnly: true, description: "True if the type is an enum.");
        r.RegisterProperty("TypeInfo", "IsInterface", TypeSymbol.Boolean, isReadOnly: true, description: "True if the type is an interface.");
        r.RegisterProperty("TypeInfo", "IsModule", TypeSymbol.Boolean, isReadOnly: true, description: "True if the type is a module.");
        r.RegisterProperty("TypeInfo", "IsPrimitive", TypeSymbol.Boolean, isReadOnly: true, description: "True if the type is a primitive value type.");
        // Each kind of member comes as a pair: the plain name covers all members, and the Declared
        // variant is limited to members declared directly on the type.
        r.RegisterProperty("TypeInfo", "Methods", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, description: "An array of all methods on this type.");
        r.RegisterProperty("TypeInfo", "DeclaredMethods", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, description: "An array of methods declared directly on this type.");
        r.RegisterProperty("TypeInfo", "Properties", TypeSymbol.ArrayOf(TypeSymbol.PropertyInfo), isReadOnly: true, description: "An array of all properties on this type.");
        r.RegisterProperty("TypeInfo", "DeclaredProperties", TypeSymbol.ArrayOf(TypeSymbol.PropertyInfo), isReadOnly: true, description: "An array of properties declared directly on this type.");
        r.RegisterProperty("TypeInfo", "Fields", TypeSymbol.ArrayOf(TypeSymbol.FieldInfo), isReadOnly: true, description: "An array of all fields on this type.");
        r.RegisterProperty("TypeInfo", "DeclaredFields", TypeSymbol.ArrayOf(TypeSymbol.FieldInfo), isReadOnly: true, description: "An array of fields declared directly on this type.");
        // Events is typed as an array of String names rather than an info type, so no metadata
        // object exists for an event.
        r.RegisterProperty("TypeInfo", "Events", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true, description: "An array of event names on this type.");
        r.RegisterProperty("TypeInfo", "Interfaces", TypeSymbol.ArrayOf(TypeSymbol.TypeInfo), isReadOnly: true, description: "An array of all interfaces implemented by this type.");
        r.RegisterProperty("TypeInfo", "DeclaredInterfaces", TypeSymbol.ArrayOf(TypeSymbol.TypeInfo), isReadOnly: true, description: "An array of interfaces declared directly on this type.");
        r.RegisterProperty("TypeInfo", "Constructors", TypeSymbol.ArrayOf(TypeSymbol.MethodInfo), isReadOnly: true, description: "An array of constructors on this type.");
        // Method is registered twice with different parameter lists, once by name and once by name
        // plus parameter count. The two-argument form is the way to pick between overloads that
        // share a name.
        r.RegisterMethod("TypeInfo", "Method", [Param("name", TypeSymbol.String)], TypeSymbol.MethodInfo, false, "Finds a method by name.");
        r.RegisterMethod("TypeInfo", "Method", [Param("name", TypeSymbol.String), Param("paramCount", TypeSymbol.Integer)], TypeSymbol.MethodInfo, false, "Finds a method by name and parameter count.");
        r.RegisterMethod("TypeInfo", "Property", [Param("name", TypeSymbol.String)], TypeSymbol.PropertyInfo, false, "Finds a property by name.");
        r.RegisterMethod("TypeInfo", "Field", [Param("name", TypeSymbol.String)], TypeSymbol.FieldInfo, false, "Finds a field by name.");
        r.RegisterMethod("TypeInfo", "IsSubclassOf", [Param("other", TypeSymbol.TypeInfo)], TypeSymbol.Boolean, false, "True if this type is a subclass of the other type.");
        r.RegisterMethod("TypeInfo", "HasInterface", [Param("interfaceName", TypeSymbol.String)], TypeSymbol.Boolean, false, "True if this type implements the named interface.");
        // The variable argument list is built with a ParameterDescriptor literal rather than Param
        // because it needs IsParamArray set. The Object type lets each argument be any value.
        r.RegisterMethod("TypeInfo", "CreateInstance", [new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true }], TypeSymbol.Object, false, "Creates a new instance by calling the matching constructor.");
        r.RegisterProperty("MethodInfo", "Name", TypeSymbol.String, isReadOnly: true, description: "The name of the method.");
        r.RegisterProperty("MethodInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, description: "True if the method is shared (static).");
        r.RegisterProperty("MethodInfo", "IsAbstract", TypeSymbol.Boolean, isReadOnly: true, description: "True if the method is abstract.");
        r.RegisterProperty("MethodInfo", "IsAsync", TypeSymbol.Boolean, isReadOnly: true, description: "True if the method is async.");
        r.RegisterProperty("MethodInfo", "ReturnType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the return type, or Nothing for Sub.");
        r.RegisterProperty("MethodInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the declaring type.");
        r.RegisterProperty("MethodInfo", "Parameters", TypeSymbol.ArrayOf(TypeSymbol.ParameterInfo), isReadOnly: true, description: "An array of ParameterInfo objects.");
        // The target parameter comes before the ParamArray, so the first argument is always the
        // receiver and every later argument is collected into args.
        r.RegisterMethod("MethodInfo", "Invoke", [Param("target", TypeSymbol.Object), new ParameterDescriptor { Name = "args", Type = TypeSymbol.Object, IsParamArray = true }], TypeSymbol.Object, false, "Calls this method on the target with the given arguments.");
        r.RegisterProperty("PropertyInfo", "Name", TypeSymbol.String, isReadOnly: true, description: "The name of the property.");
        r.RegisterProperty("PropertyInfo", "PropertyType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the property type.");
        r.RegisterProperty("PropertyInfo", "CanRead", TypeSymbol.Boolean, isReadOnly: true, description: "True if the property has a getter.");
        r.RegisterProperty("PropertyInfo", "CanWrite", TypeSymbol.Boolean, isReadOnly: true, description: "True if the property can be assigned.");
        r.RegisterProperty("PropertyInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, description: "True if the property is shared.");
        r.RegisterProperty("PropertyInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the declaring type.");
        // GetValue and SetValue on PropertyInfo mirror the FieldInfo pair below, with the same
        // parameter names and types. SetValue is registered as returning Void.
        r.RegisterMethod("PropertyInfo", "GetValue", [Param("target", TypeSymbol.Object)], TypeSymbol.Object, false, "Gets the property value on the target instance.");
        r.RegisterMethod("PropertyInfo", "SetValue", [Param("target", TypeSymbol.Object), Param("value", TypeSymbol.Object)], TypeSymbol.Void, false, "Sets the property value on the target instance.");
        r.RegisterProperty("FieldInfo", "Name", TypeSymbol.String, isReadOnly: true, description: "The name of the field.");
        r.RegisterProperty("FieldInfo", "FieldType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the field type.");
        r.RegisterProperty("FieldInfo", "IsShared", TypeSymbol.Boolean, isReadOnly: true, description: "True if the field is shared.");
        r.RegisterProperty("FieldInfo", "DeclaringType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the declaring type.");
        // DefaultValue is typed Object because the field's own type is only known at run time
        // through FieldType.
        r.RegisterProperty("FieldInfo", "DefaultValue", TypeSymbol.Object, isReadOnly: true, description: "The default value of the field.");
        r.RegisterMethod("FieldInfo", "GetValue", [Param("target", TypeSymbol.Object)], TypeSymbol.Object, false, "Gets the field value on the target instance.");
        r.RegisterMethod("FieldInfo", "SetValue", [Param("target", TypeSymbol.Object), Param("value", TypeSymbol.Object)], TypeSymbol.Void, false, "Sets the field value on the target instance.");
        r.RegisterProperty("ParameterInfo", "Name", TypeSymbol.String, isReadOnly: true, description: "The name of the parameter.");
        r.RegisterProperty("ParameterInfo", "ParameterType", TypeSymbol.TypeInfo, isReadOnly: true, description: "The TypeInfo of the parameter type.");
        r.RegisterProperty("ParameterInfo", "IsOptional", TypeSymbol.Boolean, isReadOnly: true, description: "True if the parameter is optional.");
        r.RegisterProperty("ParameterInfo", "IsParamArray", TypeSymbol.Boolean, isReadOnly: true, description: "True if the parameter is a ParamArray.");
        r.RegisterProperty("ParameterInfo", "IsByRef", TypeSymbol.Boolean, isReadOnly: true, description: "True if the parameter is passed by reference.");
        // Position is zero-based, so the first parameter reports 0, which matches an index into
        // MethodInfo.Parameters.
        r.RegisterProperty("ParameterInfo", "Position", TypeSymbol.Integer, isReadOnly: true, description: "The zero-based position of the parameter.");
    }
    /// <summary>
    /// Registers QRCode's two ToMemoryBlock overloads. Both pass true as the fifth argument and
    /// return a MemoryBlock holding PNG bytes.
    /// </summary>
    static void RegisterQRCodeMembers(BuiltInTypeRegistry r)
    {
        // Single-argument overload. Its description fixes the defaults at 10 pixels per module,
        // error correction level M and a four-module quiet zone. It lists no scale error because
        // the caller supplies no scale.
        r.RegisterMethod("QRCode", "ToMemoryBlock", [Param("text", TypeSymbol.String)], TypeSymbol.MemoryBlock, true,
            "Returns the text encoded as a black-on-white QR code PNG in a MemoryBlock, using 10 pixels per module, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, or an excessive image size.");
        // Overload with an explicit pixelsPerModule. The description adds non-positive and
        // excessive scale values to the InvalidArgumentException cases, while error correction
        // level M and the four-module quiet zone stay the same.
        r.RegisterMethod("QRCode", "ToMemoryBlock", [Param("text", TypeSymbol.String), Param("pixelsPerModule", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, true,
            "Returns the text encoded as a black-on-white QR code PNG in a MemoryBlock, using the given positive pixels-per-module scale, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, a non-positive or excessive scale.");
    }
}
