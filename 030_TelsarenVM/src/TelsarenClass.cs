/*
 * Runtime class descriptor that holds instance methods under mangled keys (a base name, a slash,
 * then a suffix), fields with slot indices, shared members, events and class flags. Each lookup
 * checks this class's own dictionary and, on a miss, recurses up the Superclass chain. InheritFrom
 * copies a superclass's members into this class and keeps any entries already present, so members
 * declared before the call win. FreezeFieldDefaults turns DeclaredFields into a slot-indexed
 * array, so it must run after every field is declared. All name collections compare names
 * ordinally and ignore case.
 */
using System;
using System.Collections.Generic;
namespace Telsaren.VM;

public class TelsarenClass : TelsarenObject {
    public string Name { get; }
    public TelsarenClass? Superclass { get; private set; }
    /// <summary>
    /// Next free field slot; AddDeclaredField hands out the current value and then increments it.
    /// </summary>
    public int FieldCount { get; private set; } = 0;
    /// <summary>
    /// Stays null until FreezeFieldDefaults runs.
    /// </summary>
    public Value[]? FieldDefaults { get; private set; }
    /// <summary>
    /// Keys are mangled names. Base-name lookups match on the "baseName/" prefix, and type lookups
    /// split the text after the slash on commas.
    /// </summary>
    public Dictionary<string, TelsarenClosure> Methods { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Value> DeclaredFields { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a field name to its index in FieldDefaults; a name gets its slot only once.
    /// </summary>
    public Dictionary<string, int> FieldSlots { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by AddDeclaredField when a field name starts with "$event_".
    /// </summary>
    public bool HasEventFields { get; private set; }
    internal int CachedConstructorArity = -1;
    internal TelsarenClosure? CachedConstructor;
    public HashSet<string> AbstractMethods { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IsAbstract { get; init; } = false;
    public bool IsValueTypeSentinel { get; init; } = false;
    public bool IsEnum { get; init; } = false;
    internal bool IsImmutableNativeValue { get; init; } = false;
    public bool IsInterface { get; init; } = false;
    public bool IsModule { get; init; } = false;
    public Dictionary<string, TelsarenClosure> SharedMethods { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Value> SharedFields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SharedComputedProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<TelsarenClass> Interfaces { get; } = new();
    public Dictionary<string, NativeFunction>? NativeMethods { get; set; }
    public Dictionary<string, string>? FieldTypeNames { get; set; }
    public HashSet<string>? DeclaredPropertyNames { get; set; }
    public HashSet<string>? ReadonlyPropertyNames { get; set; }
    public HashSet<string>? DebuggerHiddenFieldNames { get; set; }
    public HashSet<string> DeclaredEvents { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<EventHandlerBinding> EventHandlerBindings { get; } = new();
    public override TelsarenClass Class => null;

    /// <summary>
    /// Pairs an event field with its handler method; AddEventHandlerBinding keeps at most one copy
    /// of each pair.
    /// </summary>
    public readonly record struct EventHandlerBinding(string EventFieldName, string HandlerMethodName);

    public TelsarenClass(string name, TelsarenClass? superclass = null) {
        // The object under construction cannot appear in any existing chain, so only immutability
        // is checked here.
        if (superclass?.IsImmutableNativeValue == true) throw new InvalidOperationException($"Class '{name}' cannot inherit from immutable '{superclass.Name}'.");
        // No members are copied here; lookups still reach the superclass through the chain.
        Name = name; Superclass = superclass;
    }

    /// <summary>
    /// Finishes wiring this class to its declared (source) superclass.
    /// Used by stdlib placeholder classes, which are registered into their
    /// global/exports slot before the unit that declares them is compiled:
    /// the superclass is unknown at registration time, so it is linked here
    /// once the declaring unit has resolved it.
    /// </summary>
    public void LinkSuperclass(TelsarenClass superclass) {
        ArgumentNullException.ThrowIfNull(superclass);
        if (superclass.IsImmutableNativeValue) throw new InvalidOperationException($"Class '{Name}' cannot inherit from immutable '{superclass.Name}'.");
        if (ReferenceEquals(superclass, this)) throw new InvalidOperationException($"Class '{Name}' cannot be its own superclass.");
        // Linking happens only once: a class built with a superclass, or already linked, throws
        // here.
        if (Superclass != null) throw new InvalidOperationException($"Class '{Name}' already has a superclass.");
        // Unlike InheritFrom, this copies nothing, so inherited members are found only by walking
        // the chain.
        Superclass = superclass;
    }

    public bool TryGetMethod(string name, out TelsarenClosure? method) {
        // Own Methods are checked first so an override shadows the superclass entry; the key must
        // match the mangled name exactly.
        if (Methods.TryGetValue(name, out method)) return true;
        if (Superclass != null) return Superclass.TryGetMethod(name, out method);
        method = null; return false;
    }

    /// <summary>Find method by base name (any overload). Returns false if ambiguous.</summary>
    public bool TryGetMethodByBaseName(string baseName, out TelsarenClosure? method, out bool ambiguous) {
        method = null; ambiguous = false;
        string prefix = baseName + "/";
        // Every key that starts with "baseName/" counts as an overload of that name.
        foreach (var (key, closure) in Methods) {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                // A second match makes the name ambiguous: the method returns at once and does not
                // consult the superclass. For example, "Add/1" and "Add/2" both match "Add".
                if (method != null) { method = null; ambiguous = true; return false; }
                method = closure;
            }
        }
        // The superclass is searched only when this class has no overload. After InheritFrom,
        // copied overloads already sit in Methods and count toward ambiguity.
        if (method != null) return true;
        // Both the match and the ambiguity flag come from the superclass search.
        if (Superclass != null) return Superclass.TryGetMethodByBaseName(baseName, out method, out ambiguous);
        return false;
    }

    /// <summary>
    /// Find a method by base name and call-site arg count, considering default and ParamArray overloads.
    /// Returns the first matching overload, or false if no match.
    /// </summary>
    public bool TryGetMethodByArityRange(string baseName, int argCount, out TelsarenClosure? method) {
        method = null;
        string prefix = baseName + "/";
        foreach (var (key, closure) in Methods) {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var fn = closure.Function;
            // Match if argCount is within [MinArity, Arity], or if it has a ParamArray and argCount >= MinArity
            if (argCount >= fn.MinArity && (fn.HasParamArray || argCount <= fn.Arity)) {
                method = closure;
                return true;
            }
        }
        if (Superclass != null) return Superclass.TryGetMethodByArityRange(baseName, argCount, out method);
        return false;
    }

    public bool TryGetMethodByNameAndArgTypes(string baseName,
        Func<int, string> getArgTypeName, int argCount, out TelsarenClosure? method) {
        method = null;
        string prefix = baseName + "/";
        foreach (var (key, closure) in Methods) {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The suffix holds comma-separated declared type names. An empty suffix means no
            // parameters.
            string typeSuffix = key.Substring(prefix.Length);
            string[] types = typeSuffix.Length == 0
                ? System.Array.Empty<string>()
                : typeSuffix.Split(',');
            // The count must be exact, so a ParamArray parameter counts as one argument here.
            if (types.Length != argCount) continue;
            bool match = true;
            for (int i = 0; i < argCount; i++) {
                // Argument type names are fetched one index at a time, and the loop stops at the
                // first mismatch.
                string actual = getArgTypeName(i);
                string declared = types[i];
                if (!IsTypeCompatible(actual, declared)) { match = false; break; }
            }
            if (match) { method = closure; return true; }
        }
        if (Superclass != null) return Superclass.TryGetMethodByNameAndArgTypes(baseName, getArgTypeName, argCount, out method);
        return false;
    }

    /// <summary>
    /// Compatibility rules, checked in this order: exact name match ignoring case, fixed-width
    /// integral widening or Number, then a declared Object.
    /// </summary>
    internal static bool IsTypeCompatible(string? actualType, string declaredType) {
        // "ParamArray Integer" is compared as "Integer".
        if (declaredType.StartsWith("ParamArray ", StringComparison.OrdinalIgnoreCase))
            declaredType = declaredType["ParamArray ".Length..];
        if (string.Equals(actualType, declaredType, StringComparison.OrdinalIgnoreCase)) return true;

        // A null actual type is looked up as an empty name.
        var actualSymbol = Telsaren.Compiler.TypeSymbol.FromBuiltInName(actualType ?? "");
        var declaredSymbol = Telsaren.Compiler.TypeSymbol.FromBuiltInName(declaredType);
        // A fixed-width integral actual type is accepted when CanWiden allows the declared type or
        // the declared type is Number.
        if (actualSymbol != null && Telsaren.Compiler.IntegralTypes.IsFixedWidth(actualSymbol.Name)) {
            if (declaredSymbol != null && (Telsaren.Compiler.IntegralTypes.CanWiden(actualSymbol.Name, declaredSymbol.Name) || declaredSymbol == Telsaren.Compiler.TypeSymbol.Number)) return true;
        }

        // Object accepts any actual type, null included.
        if (string.Equals(declaredType, "Object", StringComparison.OrdinalIgnoreCase)) return true;
        if (actualType == null || string.Equals(actualType, "Nothing", StringComparison.OrdinalIgnoreCase))
            return string.Equals(declaredType, "Object", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    public bool TryGetSharedMethodByNameAndArgTypes(string baseName,
        Func<int, string> getArgTypeName, int argCount, out TelsarenClosure? method) {
        method = null;
        string prefix = baseName + "/";
        // Same matching as the instance version, but over SharedMethods and the superclass's
        // shared methods.
        foreach (var (key, closure) in SharedMethods) {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string typeSuffix = key.Substring(prefix.Length);
            string[] types = typeSuffix.Length == 0
                ? Array.Empty<string>()
                : typeSuffix.Split(',');
            if (types.Length != argCount) continue;
            bool match = true;
            for (int i = 0; i < argCount; i++) {
                string actual = getArgTypeName(i);
                string declared = types[i];
                if (!IsTypeCompatible(actual, declared)) { match = false; break; }
            }
            if (match) { method = closure; return true; }
        }
        if (Superclass != null) return Superclass.TryGetSharedMethodByNameAndArgTypes(baseName, getArgTypeName, argCount, out method);
        return false;
    }

    /// <summary>Extract the base method name from a mangled key like "Method/2".</summary>
    public static string UnmangleMethodName(string mangledName)
    {
        // LastIndexOf splits only at the final slash, so "Method/2" gives "Method"; a name without
        // a slash comes back unchanged.
        int slash = mangledName.LastIndexOf('/');
        return slash >= 0 ? mangledName[..slash] : mangledName;
    }

    public bool HasDeclaredField(string name) => DeclaredFields.ContainsKey(name);

    public void AddDeclaredField(string name, Value defaultValue) {
        // Immutable native value classes can never gain fields.
        if (IsImmutableNativeValue) throw new InvalidOperationException($"Immutable '{Name}' cannot declare fields.");
        // Declaring the same name again replaces the default but keeps the original slot.
        DeclaredFields[name] = defaultValue;
        if (!FieldSlots.ContainsKey(name)) {
            // The first field gets slot 0 and the second slot 1, and so on.
            FieldSlots[name] = FieldCount++;
        }
        if (name.StartsWith("$event_", StringComparison.OrdinalIgnoreCase)) HasEventFields = true;
    }

    public void DeclareEvent(string eventName) {
        DeclaredEvents.Add(eventName);
        // Each event is backed by a field named through EventRuntimeNames that starts as Nothing.
        AddDeclaredField(EventRuntimeNames.EventField(Name, eventName), Value.NothingValue);
    }

    public void AddEventHandlerBinding(string eventFieldName, string handlerMethodName) {
        // The loop walks backward so RemoveAt does not skip entries. Removing the earlier copy and
        // appending a new one moves a re-added binding to the end.
        for (int i = EventHandlerBindings.Count - 1; i >= 0; i--) {
            var binding = EventHandlerBindings[i];
            if (string.Equals(binding.EventFieldName, eventFieldName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(binding.HandlerMethodName, handlerMethodName, StringComparison.OrdinalIgnoreCase)) {
                EventHandlerBindings.RemoveAt(i);
            }
        }
        EventHandlerBindings.Add(new EventHandlerBinding(eventFieldName, handlerMethodName));
    }

    public void FreezeFieldDefaults() {
        // A class without fields gets the shared empty array.
        if (FieldCount == 0) {
            FieldDefaults = System.Array.Empty<Value>();
            return;
        }
        var defaults = new Value[FieldCount];
        foreach (var (name, val) in DeclaredFields) {
            // Slots that have no DeclaredFields entry keep default(Value).
            if (FieldSlots.TryGetValue(name, out int slot)) defaults[slot] = val;
        }
        // This is a snapshot: fields added later are missing until this method is called again.
        FieldDefaults = defaults;
    }

    public bool TryGetSharedMethod(string name, out TelsarenClosure? method) {
        if (SharedMethods.TryGetValue(name, out method)) return true;
        if (Superclass != null) return Superclass.TryGetSharedMethod(name, out method);
        method = null; return false;
    }

    public bool TryGetSharedMethodByArityRange(string baseName, int argCount, out TelsarenClosure? method) {
        method = null;
        string prefix = baseName + "/";
        foreach (var (key, closure) in SharedMethods) {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var fn = closure.Function;
            if (argCount >= fn.MinArity && (fn.HasParamArray || argCount <= fn.Arity)) {
                method = closure;
                return true;
            }
        }
        if (Superclass != null) return Superclass.TryGetSharedMethodByArityRange(baseName, argCount, out method);
        return false;
    }

    internal bool WouldCreateInheritanceCycle(TelsarenClass superclass) {
        // Walks from the candidate upward; the candidate itself being this class also counts as a
        // cycle.
        for (TelsarenClass? cursor = superclass; cursor != null; cursor = cursor.Superclass)
            if (ReferenceEquals(cursor, this)) return true;
        return false;
    }

    public void InheritFrom(TelsarenClass superclass) {
        if (superclass.IsImmutableNativeValue) throw new InvalidOperationException($"Class '{Name}' cannot inherit from immutable '{superclass.Name}'.");
        if (WouldCreateInheritanceCycle(superclass)) throw new InvalidOperationException($"Class '{Name}' cannot inherit from itself or create an inheritance cycle.");
        // Unlike LinkSuperclass, this replaces any existing superclass.
        Superclass = superclass;
        // Only the superclass's own dictionary is copied. If the superclass already inherited,
        // that dictionary includes its ancestors' entries.
        foreach (var (name, method) in superclass.Methods) {
            if (!Methods.ContainsKey(name)) Methods[name] = method;
        }
        foreach (var (name, val) in superclass.DeclaredFields) {
            // Inherited fields take slots after any fields this class already declared, so their
            // slot numbers can differ from the superclass's.
            if (!DeclaredFields.ContainsKey(name)) AddDeclaredField(name, val);
        }
        foreach (var name in superclass.AbstractMethods) {
            // An abstract name stays abstract only if this class has no method under the same key.
            if (!Methods.ContainsKey(name)) AbstractMethods.Add(name);
        }
        foreach (var (name, method) in superclass.SharedMethods) {
            if (!SharedMethods.ContainsKey(name)) SharedMethods[name] = method;
        }
        foreach (var (name, val) in superclass.SharedFields) {
            if (!SharedFields.ContainsKey(name)) SharedFields[name] = val;
        }
        foreach (var name in superclass.SharedComputedProperties) {
            // Merged unconditionally; the set ignores duplicates.
            SharedComputedProperties.Add(name);
        }
        foreach (var iface in superclass.Interfaces) {
            if (!Interfaces.Contains(iface)) Interfaces.Add(iface);
        }
        foreach (var name in superclass.DeclaredEvents) DeclaredEvents.Add(name);
        // Appended without the de-duplication that AddEventHandlerBinding performs.
        foreach (var binding in superclass.EventHandlerBindings) EventHandlerBindings.Add(binding);
        if (superclass.DeclaredPropertyNames != null) {
            // The set is created only when the superclass has one to merge.
            DeclaredPropertyNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in superclass.DeclaredPropertyNames) DeclaredPropertyNames.Add(name);
        }
        if (superclass.ReadonlyPropertyNames != null) {
            ReadonlyPropertyNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in superclass.ReadonlyPropertyNames) ReadonlyPropertyNames.Add(name);
        }
        if (superclass.DebuggerHiddenFieldNames != null) {
            DebuggerHiddenFieldNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DebuggerHiddenFieldNames.UnionWith(superclass.DebuggerHiddenFieldNames);
        }
        if (superclass.FieldTypeNames != null) {
            FieldTypeNames ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, type) in superclass.FieldTypeNames) {
                // This class's own field type names win over the superclass's.
                if (!FieldTypeNames.ContainsKey(name)) FieldTypeNames[name] = type;
            }
        }
    }

    public override string ToString() => Name;
}
