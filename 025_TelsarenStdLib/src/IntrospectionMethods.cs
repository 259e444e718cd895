/*
 * Registers the native functions, properties and methods that let scripts inspect classes and act
 * on them at run time. Each descriptor is an instance made by the execution's
 * CreateIntrospectionDescriptor. The record saying what it stands for is attached to that instance
 * in a weak table. Every descriptor member first recovers that record from its receiver, args[0],
 * and fails with a type mismatch when the kind differs. Lookups walk the superclass chain from the
 * class upward. For methods, the first declaration seen wins. Properties and instance fields are
 * attributed to the furthest ancestor that declares them. Register runs RegisterTypeInfoIdentity,
 * which defines the descriptor classes on plugin registries, before the other descriptor member
 * groups.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for the reflection surface StdLibMetadata declares: the global functions
/// (TypeOf, HasMethod, HasProperty, GetProperty, SetProperty, Invoke, CurrentMethodName) and the
/// TypeInfo, MethodInfo, ParameterInfo, PropertyInfo and FieldInfo descriptors. A descriptor is
/// the execution's introspection instance; what it describes is attached to it here.
/// </summary>
internal static class IntrospectionMethods
{
    /// <summary>
    /// Names treated as primitive by IsPrimitive and accepted by ForName even when no runtime class
    /// exists. The set ignores case, so "integer" matches "Integer".
    /// </summary>
    private static readonly HashSet<string> PrimitiveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Integer", "Integer32", "UInteger32", "Double", "Boolean", "String", "Currency", "Decimal",
        "DateTime", "Duration", "Colour",
    };

    /// <summary>
    /// Class is null for a primitive or an unresolved name. Every class-based query then yields
    /// false, Nothing or an empty array.
    /// </summary>
    private sealed record TypeState(string Name, TelsarenClass? Class);
    /// <summary>
    /// Declaring is the class in the chain whose method lists produced the method. IsAbstract and
    /// DeclaringType read it.
    /// </summary>
    private sealed record MethodState(ExecutionMethodMetadata Method, TelsarenClass Declaring);
    /// <summary>
    /// Flags holds the bits tested by the ParameterInfo members. Position is the zero-based index
    /// in the parameter list.
    /// </summary>
    private sealed record ParameterState(string Name, string TypeName, byte Flags, int Position);
    /// <summary>
    /// Shared is true when the name is a shared computed property of Declaring. GetValue and
    /// SetValue then target the class rather than an instance.
    /// </summary>
    private sealed record PropertyState(string Name, TelsarenClass Declaring, bool Shared);
    /// <summary>
    /// Default is the value taken from the class's DeclaredFields or SharedFields entry when the
    /// descriptor was built.
    /// </summary>
    private sealed record FieldState(string Name, TelsarenClass Declaring, bool Shared, Value Default);

    /// <summary>
    /// Maps each descriptor instance to its state record. ConditionalWeakTable keys are held
    /// weakly, so an entry goes away with its descriptor. The value type is object so that one
    /// table serves all five record kinds, and State&lt;T&gt; narrows it.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, object> States = new();

    /// <summary>
    /// The public overload wraps a VM in a VmNativeRegistry. The internal overload accepts any
    /// registry.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        RegisterGlobalFunctions(registry);
        RegisterTypeInfoIdentity(registry);
        RegisterTypeInfoEvents(registry);
        RegisterTypeInfoMethods(registry);
        RegisterTypeInfoProperties(registry);
        RegisterMethodInfoMembers(registry);
        RegisterParameterInfoMembers(registry);
        RegisterPropertyInfoMembers(registry);
        RegisterFieldInfoMembers(registry);
    }

    public static void RegisterCurrentMethodName(VM.VM vm) => RegisterCurrentMethodName(new VmNativeRegistry(vm));

    /// <summary>
    /// Takes no arguments and returns, as a String, the name the execution reports for the running
    /// method.
    /// </summary>
    internal static void RegisterCurrentMethodName(IExecutionNativeRegistry registry)
        => registry.DefineNative("CurrentMethodName", 0, (execution, _) => Value.Str(execution.GetCurrentMethodName()));

    internal static void RegisterGlobalFunctions(IExecutionNativeRegistry registry)
    {
        RegisterCurrentMethodName(registry);
        // The name comes from TypeNameOf, separately from the class. A value with no runtime class
        // therefore still gets a TypeInfo, with a null Class.
        registry.DefineNative("TypeOf", 1, (execution, args) => TypeInfo(execution, TypeNameOf(args[0]), ClassOf(execution, args[0])));
        registry.DefineNative("HasMethod", 2, (execution, args) =>
        {
            // ClassOf is null when the value resolves to no class, and the answer is then false.
            var type = ClassOf(execution, args[0]);
            var name = Text(args[1], "HasMethod");
            // Searches instance, shared and native shared methods over the whole chain by
            // unmangled name, ignoring case. Arity is not considered.
            return Value.Bool(type != null && AllMethods(execution, type, declaredOnly: false)
                .Any(method => string.Equals(MethodName(method.Method), name, StringComparison.OrdinalIgnoreCase)));
        });
        registry.DefineNative("HasProperty", 2, (execution, args) =>
        {
            // Property names come only from the resolved class's own lists. Instance field slots
            // and shared fields are also checked on that class alone.
            var type = ClassOf(execution, args[0]);
            var name = Text(args[1], "HasProperty");
            return Value.Bool(type != null && (PropertyNames(type, declaredOnly: false).Contains(name, StringComparer.OrdinalIgnoreCase)
                || type.FieldSlots.ContainsKey(name) || type.SharedFields.ContainsKey(name)));
        });
        // Reading and writing by name is left to the execution. SetProperty returns Nothing.
        registry.DefineNative("GetProperty", 2, (execution, args) => execution.ReadMetadataPropertyOwned(args[0], Text(args[1], "GetProperty")));
        registry.DefineNative("SetProperty", 3, (execution, args) =>
        {
            execution.WriteMetadataProperty(args[0], Text(args[1], "SetProperty"), args[2]);
            return Value.NothingValue;
        });
        // Arity -1 makes it variadic. Arguments from index 2 onward become the call's arguments,
        // and the array is empty when only the value and name are given.
        registry.DefineNative("Invoke", -1, (execution, args) =>
        {
            if (args.Length < 2)
                throw new RuntimeError("Invoke takes a value, a method name and optional arguments.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return execution.InvokeMemberOwned(args[0], Text(args[1], "Invoke"), Rest(args, 2));
        });
    }

    internal static void RegisterTypeInfoIdentity(IExecutionNativeRegistry registry)
    {
        // The descriptors are instances of these classes, which the execution looks up by name.
        if (registry is IExecutionPluginRegistry plugins)
            foreach (var name in new[] { "TypeInfo", "MethodInfo", "ParameterInfo", "PropertyInfo", "FieldInfo" })
                if (!plugins.IsGlobalDefined(name))
                    plugins.RegisterPluginClass(new TelsarenClass(name) { IsAbstract = true });
        // Returns Nothing only when neither a runtime class nor a primitive name matches. A found
        // class supplies its own spelling of the name. A primitive with no class keeps the
        // caller's spelling, so "integer" stays lower case.
        registry.RegisterNativeSharedMethod("TypeInfo", "ForName", 1, (execution, args) =>
        {
            var name = Text(args[0], "TypeInfo.ForName");
            var type = execution.FindRuntimeClass(name);
            return type == null && !PrimitiveNames.Contains(name) ? Value.NothingValue : TypeInfo(execution, type?.Name ?? name, type);
        });
        // Both Name and FullName return the stored name, and no qualifier is added.
        registry.RegisterNativeProperty("TypeInfo", "Name", (_, args) => Value.Str(Type(args).Name));
        registry.RegisterNativeProperty("TypeInfo", "FullName", (_, args) => Value.Str(Type(args).Name));
        // Nothing for a primitive, a null Class, or a class with no superclass.
        registry.RegisterNativeProperty("TypeInfo", "Superclass", (execution, args) =>
            Type(args).Class?.Superclass is { } parent ? TypeInfo(execution, parent.Name, parent) : Value.NothingValue);
        registry.RegisterNativeProperty("TypeInfo", "IsAbstract", (_, args) => Value.Bool(Type(args).Class?.IsAbstract == true));
        registry.RegisterNativeProperty("TypeInfo", "IsEnum", (_, args) => Value.Bool(Type(args).Class?.IsEnum == true));
        registry.RegisterNativeProperty("TypeInfo", "IsInterface", (_, args) => Value.Bool(Type(args).Class?.IsInterface == true));
        registry.RegisterNativeProperty("TypeInfo", "IsModule", (_, args) => Value.Bool(Type(args).Class?.IsModule == true));
        // Decided by the name alone, so a primitive name counts as primitive even when a runtime
        // class was also found.
        registry.RegisterNativeProperty("TypeInfo", "IsPrimitive", (_, args) => Value.Bool(PrimitiveNames.Contains(Type(args).Name)));
        // Covers every class in the chain, nearest first. An interface listed by several classes
        // appears once, compared by reference.
        registry.RegisterNativeProperty("TypeInfo", "Interfaces", (execution, args) =>
            execution.CreateArray(Interfaces(Type(args).Class, declaredOnly: false).Select(type => TypeInfo(execution, type.Name, type)).ToArray()));
        // Only the class's own Interfaces list.
        registry.RegisterNativeProperty("TypeInfo", "DeclaredInterfaces", (execution, args) =>
            execution.CreateArray(Interfaces(Type(args).Class, declaredOnly: true).Select(type => TypeInfo(execution, type.Name, type)).ToArray()));
        registry.RegisterNativeMethod("TypeInfo", "IsSubclassOf", 1, (_, args) =>
        {
            // The argument must itself be a TypeInfo descriptor. Any other value, or a TypeInfo
            // without a Class, gives false.
            var other = args[1].IsObject && States.TryGetValue(args[1].AsObject, out var state) && state is TypeState type ? type : null;
            if (other?.Class == null) return Value.Bool(false);
            // The walk starts at the superclass, so a class is not its own subclass. Only
            // superclass links are followed, not interfaces.
            for (var current = Type(args).Class?.Superclass; current != null; current = current.Superclass)
                if (ReferenceEquals(current, other.Class)) return Value.Bool(true);
            return Value.Bool(false);
        });
        registry.RegisterNativeMethod("TypeInfo", "HasInterface", 1, (_, args) =>
        {
            // Takes an interface name rather than a descriptor and compares it case-insensitively
            // against the whole chain.
            var name = Text(args[1], "TypeInfo.HasInterface");
            return Value.Bool(Interfaces(Type(args).Class, declaredOnly: false).Any(type => string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase)));
        });
        registry.RegisterNativeMethod("TypeInfo", "CreateInstance", -1, (execution, args) =>
        {
            var type = Type(args);
            // Primitives (null Class) and abstract, interface, module and enum classes are refused
            // before construction.
            if (type.Class == null || type.Class.IsAbstract || type.Class.IsInterface || type.Class.IsModule || type.Class.IsEnum)
                throw new RuntimeError($"Cannot create an instance of {type.Name}.", SourceLocation.None, ErrorCategory.InvalidArgument);
            // Arguments after the receiver are passed to ConstructOwned as constructor arguments.
            return execution.ConstructOwned(type.Class, Rest(args, 1));
        });
    }

    internal static void RegisterTypeInfoEvents(IExecutionNativeRegistry registry)
        => registry.RegisterNativeProperty("TypeInfo", "Events", (execution, args) =>
        {
            var names = new List<string>();
            // Walks from the class upward, adding only names not yet collected, ignoring case. The
            // subclass's spelling and order come first.
            for (var type = Type(args).Class; type != null; type = type.Superclass)
                names.AddRange(type.DeclaredEvents.Where(name => !names.Contains(name, StringComparer.OrdinalIgnoreCase)));
            return execution.CreateArray(names.Select(Value.Str).ToArray());
        });

    internal static void RegisterTypeInfoMethods(IExecutionNativeRegistry registry)
    {
        // Methods searches the chain and excludes constructors.
        registry.RegisterNativeProperty("TypeInfo", "Methods", (execution, args) => Methods(execution, Type(args).Class, declaredOnly: false, constructors: false));
        registry.RegisterNativeProperty("TypeInfo", "DeclaredMethods", (execution, args) => Methods(execution, Type(args).Class, declaredOnly: true, constructors: false));
        // Constructors are taken from the class itself only, because declaredOnly is true.
        registry.RegisterNativeProperty("TypeInfo", "Constructors", (execution, args) => Methods(execution, Type(args).Class, declaredOnly: true, constructors: true));
        // The one-argument form returns the first method in chain order with that name, whatever
        // its arity.
        registry.RegisterNativeMethod("TypeInfo", "Method", 1, (execution, args) => FindMethod(execution, Type(args).Class, Text(args[1], "TypeInfo.Method"), null));
        // The two-argument form also requires Arity to match the integral argument cast to int.
        // For example, Method("Add", 2) skips an Add with one parameter.
        registry.RegisterNativeMethod("TypeInfo", "Method", 2, (execution, args) =>
            FindMethod(execution, Type(args).Class, Text(args[1], "TypeInfo.Method"), (int)args[2].AsIntegral));
    }

    internal static void RegisterTypeInfoProperties(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("TypeInfo", "Properties", (execution, args) => Properties(execution, Type(args).Class, declaredOnly: false));
        registry.RegisterNativeProperty("TypeInfo", "DeclaredProperties", (execution, args) => Properties(execution, Type(args).Class, declaredOnly: true));
        registry.RegisterNativeProperty("TypeInfo", "Fields", (execution, args) => Fields(execution, Type(args).Class, declaredOnly: false));
        registry.RegisterNativeProperty("TypeInfo", "DeclaredFields", (execution, args) => Fields(execution, Type(args).Class, declaredOnly: true));
        registry.RegisterNativeMethod("TypeInfo", "Property", 1, (execution, args) =>
        {
            var name = Text(args[1], "TypeInfo.Property");
            var type = Type(args).Class;
            // Owner is the furthest ancestor that lists the name. A property redeclared in a
            // subclass is therefore attributed to the base. Shared is read from that owner's
            // SharedComputedProperties.
            var owner = Owner(type, t => t.DeclaredPropertyNames?.Contains(name) == true || t.SharedComputedProperties.Contains(name));
            return owner == null ? Value.NothingValue
                : Descriptor(execution, "PropertyInfo", new PropertyState(Canonical(owner, name), owner, owner.SharedComputedProperties.Contains(name)));
        });
        registry.RegisterNativeMethod("TypeInfo", "Field", 1, (execution, args) =>
        {
            var name = Text(args[1], "TypeInfo.Field");
            // Instance fields come before shared ones in FieldStates, so an instance field wins
            // over a shared field with the same name.
            var match = FieldStates(Type(args).Class, declaredOnly: false).FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase));
            return match == null ? Value.NothingValue : Descriptor(execution, "FieldInfo", match);
        });
    }

    internal static void RegisterMethodInfoMembers(IExecutionNativeRegistry registry)
    {
        // Reports the unmangled name, so overloads share one name.
        registry.RegisterNativeProperty("MethodInfo", "Name", (_, args) => Value.Str(MethodName(Method(args).Method)));
        registry.RegisterNativeProperty("MethodInfo", "IsShared", (_, args) => Value.Bool(Method(args).Method.IsShared));
        registry.RegisterNativeProperty("MethodInfo", "IsAbstract", (_, args) =>
        {
            var method = Method(args);
            // The declaring class's AbstractMethods is checked for both the runtime name and the
            // unmangled name.
            return Value.Bool(method.Declaring.AbstractMethods.Contains(method.Method.RuntimeName)
                || method.Declaring.AbstractMethods.Contains(MethodName(method.Method)));
        });
        registry.RegisterNativeProperty("MethodInfo", "IsAsync", (_, args) => Value.Bool(Method(args).Method.IsAsync));
        registry.RegisterNativeProperty("MethodInfo", "ReturnType", (execution, args) =>
            Method(args).Method.ReturnTypeName is { Length: > 0 } name ? TypeInfoByName(execution, name) : Value.NothingValue);
        registry.RegisterNativeProperty("MethodInfo", "DeclaringType", (execution, args) =>
            TypeInfo(execution, Method(args).Declaring.Name, Method(args).Declaring));
        registry.RegisterNativeProperty("MethodInfo", "Parameters", (execution, args) =>
        {
            var method = Method(args).Method;
            // The count follows ParameterNames. Missing type names default to "Object" and missing
            // flags to 0. For example, three names with two type names give the third parameter
            // the type Object.
            return execution.CreateArray(Enumerable.Range(0, method.ParameterNames.Count)
                .Select(i => Descriptor(execution, "ParameterInfo", new ParameterState(method.ParameterNames[i],
                    i < method.ParameterTypeNames.Count ? method.ParameterTypeNames[i] : "Object",
                    i < method.ParameterFlags.Count ? method.ParameterFlags[i] : (byte)0, i)))
                .ToArray());
        });
        registry.RegisterNativeMethod("MethodInfo", "Invoke", -1, (execution, args) =>
        {
            // The target argument is required even for a shared method, which receives Nothing as
            // its target instead.
            if (args.Length < 2)
                throw new RuntimeError("MethodInfo.Invoke takes a target and optional arguments.", SourceLocation.None, ErrorCategory.InvalidArgument);
            var method = Method(args);
            // Arguments from index 2 onward are the call's arguments.
            return execution.InvokeMetadataMethodOwned(method.Method, method.Method.IsShared ? Value.NothingValue : args[1], Rest(args, 2));
        });
    }

    internal static void RegisterParameterInfoMembers(IExecutionNativeRegistry registry)
    {
        // The flags are the compiler's: 1 optional, 2 ParamArray, 4 ByRef.
        registry.RegisterNativeProperty("ParameterInfo", "Name", (_, args) => Value.Str(Parameter(args).Name));
        // The type name is resolved each time it is read. A name with no runtime class gives a
        // TypeInfo with a null Class.
        registry.RegisterNativeProperty("ParameterInfo", "ParameterType", (execution, args) => TypeInfoByName(execution, Parameter(args).TypeName));
        // Bits are tested independently, so flags 5 report both IsOptional and IsByRef.
        registry.RegisterNativeProperty("ParameterInfo", "IsOptional", (_, args) => Value.Bool((Parameter(args).Flags & 1) != 0));
        registry.RegisterNativeProperty("ParameterInfo", "IsParamArray", (_, args) => Value.Bool((Parameter(args).Flags & 2) != 0));
        registry.RegisterNativeProperty("ParameterInfo", "IsByRef", (_, args) => Value.Bool((Parameter(args).Flags & 4) != 0));
        registry.RegisterNativeProperty("ParameterInfo", "Position", (_, args) => Value.Int(Parameter(args).Position));
    }

    internal static void RegisterPropertyInfoMembers(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("PropertyInfo", "Name", (_, args) => Value.Str(Property(args).Name));
        // The type is looked up in the declaring class's FieldTypeNames under the property name
        // and falls back to "Object".
        registry.RegisterNativeProperty("PropertyInfo", "PropertyType", (execution, args) =>
            TypeInfoByName(execution, Property(args).Declaring.FieldTypeNames?.GetValueOrDefault(Property(args).Name) ?? "Object"));
        registry.RegisterNativeProperty("PropertyInfo", "CanRead", (_, _) => Value.Bool(true));
        // Only a listing in the declaring class's ReadonlyPropertyNames makes this false. A null
        // list counts as writable.
        registry.RegisterNativeProperty("PropertyInfo", "CanWrite", (_, args) =>
            Value.Bool(Property(args).Declaring.ReadonlyPropertyNames?.Contains(Property(args).Name) != true));
        registry.RegisterNativeProperty("PropertyInfo", "IsShared", (_, args) => Value.Bool(Property(args).Shared));
        registry.RegisterNativeProperty("PropertyInfo", "DeclaringType", (execution, args) =>
            TypeInfo(execution, Property(args).Declaring.Name, Property(args).Declaring));
        // A shared property is read from the class value and args[1] is ignored. An instance
        // property needs args[1] to be an instance of the declaring class or one of its
        // subclasses.
        registry.RegisterNativeMethod("PropertyInfo", "GetValue", 1, (execution, args) =>
            execution.ReadMetadataPropertyOwned(Receiver(args[1], Property(args).Declaring, Property(args).Shared), Property(args).Name));
        registry.RegisterNativeMethod("PropertyInfo", "SetValue", 2, (execution, args) =>
        {
            var property = Property(args);
            // The read-only check runs before the receiver is resolved, so a read-only property
            // fails even with a valid target.
            if (property.Declaring.ReadonlyPropertyNames?.Contains(property.Name) == true)
                throw new RuntimeError($"Property '{property.Name}' is read-only.", SourceLocation.None, ErrorCategory.InvalidArgument);
            execution.WriteMetadataProperty(Receiver(args[1], property.Declaring, property.Shared), property.Name, args[2]);
            return Value.NothingValue;
        });
    }

    internal static void RegisterFieldInfoMembers(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("FieldInfo", "Name", (_, args) => Value.Str(Field(args).Name));
        // Uses the same lookup as PropertyType: FieldTypeNames by name, else "Object".
        registry.RegisterNativeProperty("FieldInfo", "FieldType", (execution, args) =>
            TypeInfoByName(execution, Field(args).Declaring.FieldTypeNames?.GetValueOrDefault(Field(args).Name) ?? "Object"));
        registry.RegisterNativeProperty("FieldInfo", "IsShared", (_, args) => Value.Bool(Field(args).Shared));
        registry.RegisterNativeProperty("FieldInfo", "DeclaringType", (execution, args) => TypeInfo(execution, Field(args).Declaring.Name, Field(args).Declaring));
        // Returns the value captured when the descriptor was built, not the current value.
        registry.RegisterNativeProperty("FieldInfo", "DefaultValue", (_, args) => Field(args).Default);
        registry.RegisterNativeMethod("FieldInfo", "GetValue", 1, (_, args) =>
        {
            var field = Field(args);
            // A shared field is read straight from the declaring class's SharedFields, and is
            // Nothing if the entry is absent.
            if (field.Shared) return field.Declaring.SharedFields.GetValueOrDefault(field.Name, Value.NothingValue);
            // An instance field needs a target whose class chain includes the declaring class.
            return Instance(args[1], field.Declaring).GetField(field.Name);
        });
        registry.RegisterNativeMethod("FieldInfo", "SetValue", 2, (execution, args) =>
        {
            var field = Field(args);
            // For a shared field no instance is resolved. The shared flag passed to
            // SetMetadataField marks the write as a class-level one.
            var instance = field.Shared ? null : Instance(args[1], field.Declaring);
            execution.SetMetadataField(instance!, field.Name, args[2], field.Shared);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Each call creates a fresh descriptor, so two TypeInfos for one class are distinct objects.
    /// IsSubclassOf therefore compares their Class values, not the descriptors.
    /// </summary>
    private static Value TypeInfo(ITelsarenExecution execution, string name, TelsarenClass? type)
        => Descriptor(execution, "TypeInfo", new TypeState(name, type));

    /// <summary>
    /// Resolves the class by name. When none is found, the TypeInfo keeps the name with a null
    /// Class.
    /// </summary>
    private static Value TypeInfoByName(ITelsarenExecution execution, string name)
        => TypeInfo(execution, name, execution.FindRuntimeClass(name));

    private static Value Descriptor(ITelsarenExecution execution, string typeName, object state)
    {
        // The descriptor is created first and its state attached afterward. AddOrUpdate replaces
        // any state already bound to that instance.
        var descriptor = execution.CreateIntrospectionDescriptor(typeName);
        States.AddOrUpdate(descriptor.AsObject, state);
        return descriptor;
    }

    /// <summary>
    /// Fails with "Expected X" when there is no receiver, the receiver is not an object, it carries
    /// no state, or the state is another kind, such as a MethodInfo passed to a TypeInfo member.
    /// </summary>
    private static T State<T>(ReadOnlySpan<Value> args, string typeName) where T : class
        => args.Length > 0 && args[0].IsObject && States.TryGetValue(args[0].AsObject, out var state) && state is T typed
            ? typed
            : throw new RuntimeError($"Expected {typeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static TypeState Type(ReadOnlySpan<Value> args) => State<TypeState>(args, "TypeInfo");
    private static MethodState Method(ReadOnlySpan<Value> args) => State<MethodState>(args, "MethodInfo");
    private static ParameterState Parameter(ReadOnlySpan<Value> args) => State<ParameterState>(args, "ParameterInfo");
    private static PropertyState Property(ReadOnlySpan<Value> args) => State<PropertyState>(args, "PropertyInfo");
    private static FieldState Field(ReadOnlySpan<Value> args) => State<FieldState>(args, "FieldInfo");

    /// <summary>
    /// Only String values are accepted as names. Any other value raises a type mismatch naming the
    /// member.
    /// </summary>
    private static string Text(Value value, string member)
        => value.IsString ? value.AsString : throw new RuntimeError($"{member} expects a String name.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Copies the arguments from start onward. For example, four arguments with start 2 give two
    /// elements, and too few give an empty array.
    /// </summary>
    private static Value[] Rest(ReadOnlySpan<Value> args, int start) => args.Length > start ? args[start..].ToArray() : [];

    /// <summary>
    /// Uses an instance's class name, then a class value's own name, and otherwise the value's
    /// TypeName.
    /// </summary>
    private static string TypeNameOf(Value value)
        => value.IsObject && value.AsObject.Class is { } type ? type.Name : value.IsClass ? value.AsClass.Name : value.TypeName;

    /// <summary>
    /// Values that are neither objects nor classes are resolved through their TypeName and may give
    /// null.
    /// </summary>
    private static TelsarenClass? ClassOf(ITelsarenExecution execution, Value value)
        => value.IsObject ? value.AsObject.Class : value.IsClass ? value.AsClass : execution.FindRuntimeClass(value.TypeName);

    private static string MethodName(ExecutionMethodMetadata method) => TelsarenClass.UnmangleMethodName(method.RuntimeName);

    /// <summary>
    /// A constructor is recognised purely by its unmangled name "Constructor", ignoring case.
    /// </summary>
    private static bool IsConstructor(ExecutionMethodMetadata method)
        => string.Equals(MethodName(method), "Constructor", StringComparison.OrdinalIgnoreCase);

    /// <summary>Instance and shared methods, each with the class in the chain that declares it.</summary>
    private static IEnumerable<MethodState> AllMethods(ITelsarenExecution execution, TelsarenClass type, bool declaredOnly)
    {
        // The key is prefixed for shared methods, so an instance method and a shared method with
        // the same runtime name both appear. Nearer classes are visited first, so their methods
        // hide same-named ones further up.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With declaredOnly the loop stops after the class itself.
        for (var current = type; current != null; current = declaredOnly ? null : current.Superclass)
        {
            // Each class contributes two GetRuntimeMethods lists, which differ in the second flag,
            // followed by its native shared methods.
            var declared = execution.GetRuntimeMethods(current, false, true)
                .Concat(execution.GetRuntimeMethods(current, true, true))
                .Concat(execution.GetRuntimeNativeSharedMethods(current));
            foreach (var method in declared)
                if (seen.Add((method.IsShared ? "shared:" : "") + method.RuntimeName))
                    yield return new MethodState(method, current);
        }
    }

    /// <summary>
    /// A null class gives an empty array. The constructors flag chooses either only constructors or
    /// everything else.
    /// </summary>
    private static Value Methods(ITelsarenExecution execution, TelsarenClass? type, bool declaredOnly, bool constructors)
        => execution.CreateArray(type == null ? [] : AllMethods(execution, type, declaredOnly)
            .Where(method => IsConstructor(method.Method) == constructors)
            .Select(method => Descriptor(execution, "MethodInfo", method)).ToArray());

    private static Value FindMethod(ITelsarenExecution execution, TelsarenClass? type, string name, int? arity)
    {
        // The first match in chain order wins, so a subclass method comes before a base method
        // with the same name and arity.
        var match = type == null ? null : AllMethods(execution, type, declaredOnly: false).FirstOrDefault(method =>
            string.Equals(MethodName(method.Method), name, StringComparison.OrdinalIgnoreCase) && (arity == null || method.Method.Arity == arity));
        return match == null ? Value.NothingValue : Descriptor(execution, "MethodInfo", match);
    }

    private static IEnumerable<TelsarenClass> Interfaces(TelsarenClass? type, bool declaredOnly)
    {
        var seen = new HashSet<TelsarenClass>(ReferenceEqualityComparer.Instance);
        // A null class yields nothing because the loop body never runs.
        for (var current = type; current != null; current = declaredOnly ? null : current.Superclass)
            foreach (var item in current.Interfaces)
                if (seen.Add(item)) yield return item;
    }

    private static TelsarenClass? Owner(TelsarenClass? type, Func<TelsarenClass, bool> declares)
    {
        // The owner is the furthest class up the chain that still declares the member.
        TelsarenClass? owner = null;
        // The loop keeps going after a match, so the last match is the one kept. For a chain C, B,
        // A where B and A both declare the member, the owner is A.
        for (var current = type; current != null; current = current.Superclass)
            if (declares(current)) owner = current;
        return owner;
    }

    private static string Canonical(TelsarenClass owner, string name)
        => owner.DeclaredPropertyNames?.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
            ?? owner.SharedComputedProperties.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
            ?? name;

    private static IEnumerable<string> PropertyNames(TelsarenClass type, bool declaredOnly)
        => (type.DeclaredPropertyNames ?? []).Concat(type.SharedComputedProperties)
            .Where(name => !declaredOnly || type.Superclass == null || Owner(type.Superclass, t => t.DeclaredPropertyNames?.Contains(name) == true || t.SharedComputedProperties.Contains(name)) == null)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static Value Properties(ITelsarenExecution execution, TelsarenClass? type, bool declaredOnly)
        => execution.CreateArray(type == null ? [] : PropertyNames(type, declaredOnly)
            .Select(name => Owner(type, t => t.DeclaredPropertyNames?.Contains(name) == true || t.SharedComputedProperties.Contains(name)) ?? type)
            .Zip(PropertyNames(type, declaredOnly), (owner, name) => Descriptor(execution, "PropertyInfo",
                new PropertyState(name, owner, owner.SharedComputedProperties.Contains(name))))
            .ToArray());

    /// <summary>Fields are the declared and shared fields that are no property, event or hidden slot.</summary>
    private static IEnumerable<FieldState> FieldStates(TelsarenClass? type, bool declaredOnly)
    {
        // A null class yields no fields.
        if (type == null) yield break;
        // Hides names that the owner declares as properties, marks as debugger-hidden or lists as
        // events, and any name beginning with '$'.
        bool visible(TelsarenClass owner, string name)
            => owner.DeclaredPropertyNames?.Contains(name) != true && owner.DebuggerHiddenFieldNames?.Contains(name) != true
               && !owner.DeclaredEvents.Contains(name) && !name.StartsWith('$');
        // Instance fields come from this class's DeclaredFields, each attributed to the furthest
        // ancestor with the same key. declaredOnly keeps only those owned by the class itself.
        foreach (var (name, value) in type.DeclaredFields)
        {
            var owner = Owner(type, t => t.DeclaredFields.ContainsKey(name)) ?? type;
            if (visible(owner, name) && (!declaredOnly || ReferenceEquals(owner, type)))
                yield return new FieldState(name, owner, false, value);
        }
        // Shared fields are attributed to the class holding them and exclude shared computed
        // properties. They follow the instance fields and are not deduplicated across the chain.
        for (var current = type; current != null; current = declaredOnly ? null : current.Superclass)
            foreach (var (name, value) in current.SharedFields)
                if (visible(current, name) && !current.SharedComputedProperties.Contains(name))
                    yield return new FieldState(name, current, true, value);
    }

    private static Value Fields(ITelsarenExecution execution, TelsarenClass? type, bool declaredOnly)
        => execution.CreateArray(FieldStates(type, declaredOnly).Select(field => Descriptor(execution, "FieldInfo", field)).ToArray());

    private static Value Receiver(Value target, TelsarenClass declaring, bool shared)
        => shared ? Value.Class(declaring) : Value.Obj(Instance(target, declaring));

    private static TelsarenInstance Instance(Value target, TelsarenClass declaring)
    {
        // The target is accepted when its own class, or any superclass, is the declaring class by
        // reference. Everything else, including non-objects, raises a type mismatch.
        if (target.IsObject)
            for (var type = target.AsObject.Class; type != null; type = type.Superclass)
                if (ReferenceEquals(type, declaring)) return target.AsObject;
        throw new RuntimeError($"The target is no {declaring.Name}.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }
}
