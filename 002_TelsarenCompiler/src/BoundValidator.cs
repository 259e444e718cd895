/*
 * Verifies a fully bound programme against the structural and typing invariants that later stages
 * depend on, and collects failures as diagnostics instead of throwing. Validate first walks
 * top-level metadata in a fixed order: plugin types, globals, enums, classes, then method
 * identities. Each step builds name sets that later checks consult. A second pass over the methods
 * descends through each body with ValidateBlock and ValidateExpression. That pass threads one
 * per-method bundle of state: live symbols, every identity ever declared, active loops, transfer
 * origins, a compound-assignment type stack and Finally origins. All helpers are local functions
 * that share the programme, the error builder and those sets.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>Fail-closed invariant verifier for immutable bound programmes.</summary>
public static class BoundValidator
{
    /// <summary>
    /// True for any name the native catalogue contains, any worker exception name, or one of a
    /// fixed list of runtime class names. The list is matched by an ordinal, case-sensitive
    /// pattern, so "String" is built in here but "string" counts only if the catalogue reports it.
    /// Validate uses this to stop a plugin from taking a built-in name. Through IsKnownType, it
    /// also lets built-in names serve as plugin parents, class receivers and call declaring types.
    /// </summary>
    private static bool IsBuiltinRuntimeClass(string name) =>
        CompiledNativeCatalogue.Contains(name) ||
        CompiledNativeCatalogue.IsWorkerException(name) ||
        name is "Object" or "Array" or "HashSet" or "Dictionary" or "Iterable" or "Iterator" or "Comparable"
            or "CriticalSection" or "CancellationToken" or "CancellationTokenSource" or "Semaphore"
            or "Number" or "Integer" or "Integer32" or "UInteger32" or "Double"
            or "String" or "Boolean" or "Currency" or "Decimal" or "Duration" or "DateTime" or "Colour"
            or "Task" or "Ref" or "Application" or "CommandLineApplication" or "System"
            or "TypeInfo" or "MethodInfo" or "ParameterInfo" or "PropertyInfo" or "FieldInfo"
            or "Exception" or "AggregateException" or "StackFrame" or "RuntimeException" or "DivisionByZeroException" or "IndexOutOfRangeException"
            or "TypeMismatchException" or "NothingReferenceException" or "InvalidArgumentException" or "KeyNotFoundException"
            or "IOException" or "NetworkException" or "RegExException" or "ShellException" or "DatabaseException"
            or "TaskCancelledException" or "SocketException" or "SerialException" or "LLMException";

    /// <summary>
    /// Decides whether the read half and the write half of a compound assignment address the same
    /// storage. The pair of node kinds picks the rule, and any pairing not listed, such as a
    /// property read with a field write, gives false. Index pairs compare only the index count and
    /// receiver type, not the index expressions themselves. For a call pair, the text before the
    /// first '/' of each Target must agree, and the write must carry exactly one more argument, the
    /// value. For example, a read "Item/x" with one argument pairs with a write "Item/y" with two.
    /// </summary>
    private static bool CompoundTargetsMatch(BoundExpression read, BoundExpression write) => (read, write) switch
    {
        (BoundRead target, BoundAssign assign) => target.Symbol == assign.Symbol,
        (BoundIndexRead target, BoundIndexAssign assign) =>
            !target.Indices.IsDefault && !assign.Indices.IsDefault && target.Indices.Length == assign.Indices.Length &&
            BoundGenericTypes.Same(target.Receiver.Type, assign.Receiver.Type),
        (BoundPropertyRead target, BoundPropertyAssign assign) => target.Name == assign.Name && target.DeclaringType == assign.DeclaringType,
        (BoundSharedRead target, BoundSharedAssign assign) => target.Name == assign.Name && target.DeclaringType == assign.DeclaringType,
        (BoundDynamicPropertyRead target, BoundDynamicPropertyAssign assign) => target.Name == assign.Name,
        (BoundFieldRead target, BoundFieldAssign assign) => target.Name == assign.Name,
        (BoundNativeProperty { Receiver: not null } target, BoundFieldAssign assign) => target.Name == assign.Name,
        (BoundCall target, BoundCall assign) =>
            target.Kind == assign.Kind && target.DeclaringType == assign.DeclaringType &&
            target.Target.Split('/')[0] == assign.Target.Split('/')[0] &&
            (target.Receiver is null) == (assign.Receiver is null) &&
            !target.Arguments.IsDefault && !assign.Arguments.IsDefault &&
            assign.Arguments.Length == target.Arguments.Length + 1,
        _ => false
    };

    /// <summary>
    /// Returns the diagnostics found, capped at 128; an empty array means no check failed. The
    /// loops below build sets in order: plugin names, global ids, enum names, class names and
    /// method ids. The local helpers read those sets, so the order of the loops matters. For
    /// example, method declaring types are checked against classes, which is complete only after
    /// the class loop has run.
    /// </summary>
    public static ImmutableArray<BoundDiagnostic> Validate(BoundProgramme programme)
    {
        // Every local helper reports through Add, which is the only code that appends to this
        // builder.
        ImmutableArray<BoundDiagnostic>.Builder errors = ImmutableArray.CreateBuilder<BoundDiagnostic>();
        // Keyed by method Id with ordinal comparison and filled by the first method loop. The
        // entry check, closure targets, activations and call targets all look methods up here,
        // which is why body validation runs in a second pass after every id is known. On a
        // duplicate id, TryAdd keeps the first method.
        Dictionary<string, BoundMethod> methods = new(StringComparer.Ordinal);
        // A default ImmutableArray throws when enumerated or indexed, and MethodCatalog is later
        // used with the null-forgiving operator. Any missing collection therefore ends validation
        // at once with a single diagnostic, before any enumeration.
        if (programme.Methods.IsDefault || programme.Sources.IsDefault || programme.Classes.IsDefault ||
            programme.Enums.IsDefault || programme.Globals.IsDefault || programme.PluginTypes.IsDefault || programme.MethodCatalog is null)
        {
            Add(new BoundSourcePoint("entry", SourceLocation.None), "Bound programme collections are incomplete.");
            return errors.ToImmutable();
        }
        // Plugin identities and ancestry are metadata referenced before/independently of source declarations.
        HashSet<string> pluginNames = new(StringComparer.OrdinalIgnoreCase);
        // Each plugin needs a non-blank name that is unique without regard to case and differs
        // from every built-in name. A parent, when given, must be a known built-in or plugin type
        // other than the plugin itself. Because IsPluginType scans the whole list, a parent may be
        // declared after its child. A blank name short-circuits the condition before it reaches
        // pluginNames.
        foreach (BoundPluginType plugin in programme.PluginTypes)
        {
            if (string.IsNullOrWhiteSpace(plugin.Name) || !pluginNames.Add(plugin.Name) || IsBuiltinRuntimeClass(plugin.Name) ||
                plugin.Parent is not null && (!IsKnownType(plugin.Parent) || plugin.Parent.Equals(plugin.Name, StringComparison.OrdinalIgnoreCase)))
                Add(new BoundSourcePoint("plugin", SourceLocation.None), "Bound plugin type identity/ancestry is inconsistent.");
        }
        // Follows each plugin's parent chain by case-insensitive name, stopping when a parent is
        // null or names no plugin. A fresh seen set for each starting plugin means a name met
        // twice is a cycle. For A with parent B and B with parent A, the walk from A visits A, B,
        // then A again and reports. Every plugin on a cycle reports from its own walk, so a
        // two-plugin cycle yields two diagnostics.
        foreach (BoundPluginType plugin in programme.PluginTypes)
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            for (BoundPluginType? current = plugin; current is not null; current = programme.PluginTypes.FirstOrDefault(candidate => candidate.Name.Equals(current.Parent, StringComparison.OrdinalIgnoreCase)))
                if (!seen.Add(current.Name)) { Add(new BoundSourcePoint("plugin", SourceLocation.None), "Bound plugin ancestry contains a cycle."); break; }
        }
        // Global ids must be unique across the programme with ordinal comparison; this set is
        // separate from the per-method local identities.
        HashSet<string> globalIds = new(StringComparer.Ordinal);
        foreach (BoundSymbol global in programme.Globals)
        {
            // No generic scope is passed, so a global whose type is, or contains, a type parameter
            // is always reported by ValidateType.
            ValidateSource(global.Source); ValidateType(global.Type, global.Source);
            // A global must be flagged global, must not be ByRef, and must carry a non-empty
            // unique Id and a primitive or reference type. Because && binds inside ||, only a
            // RuntimeGlobalName that is present but blank fails; a null one is accepted.
            if (!global.IsGlobal || global.IsByRef || string.IsNullOrEmpty(global.Id) || !globalIds.Add(global.Id) || global.RuntimeGlobalName is not null && string.IsNullOrWhiteSpace(global.RuntimeGlobalName) || !global.Type.IsPrimitive && !global.Type.IsReference) Add(global.Source, "Global storage identity or type is inconsistent.");
        }
        // Enum names are kept for the class-value check in ValidateExpression, which accepts an
        // enum name as a class receiver.
        HashSet<string> enumNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (BoundEnum type in programme.Enums)
        {
            // Member keys are compared without regard to case. Members "Red" and "RED" in one enum
            // therefore count as duplicates, and the distinct count falls short of Members.Length.
            if (string.IsNullOrEmpty(type.Name) || !enumNames.Add(type.Name) || type.Members.IsDefault || type.Members.Select(member => member.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != type.Members.Length) Add(new BoundSourcePoint("enum", SourceLocation.None), "Bound enum identity or members are inconsistent.");
        }
        // Filled in declaration order, so while a class is checked the set holds only that class
        // and earlier ones; the superclass check relies on this. A class that fails a later
        // structural check stays in the set, because Add has already run for it.
        HashSet<string> classes = new(StringComparer.OrdinalIgnoreCase);
        foreach (BoundClass type in programme.Classes)
        {
            // Besides identity and non-default collections, events and type parameters must be
            // non-empty and unique ignoring case. A resolved ParentType must carry exactly the
            // same name as the Parent string, compared ordinally. Any failure here skips the
            // member checks for that class.
            if (string.IsNullOrEmpty(type.Name) || !classes.Add(type.Name) || type.Fields.IsDefault || type.Properties.IsDefault || type.Interfaces.IsDefault || type.SharedData.IsDefault || type.Events.IsDefault || type.Events.Any(string.IsNullOrEmpty) || type.Events.Distinct(StringComparer.OrdinalIgnoreCase).Count() != type.Events.Length || type.TypeParameters.IsDefault || type.TypeParameters.Any(string.IsNullOrEmpty) || type.TypeParameters.Distinct(StringComparer.OrdinalIgnoreCase).Count() != type.TypeParameters.Length || type.ParentType is not null && type.ParentType.Name != type.Parent)
                Add(new BoundSourcePoint("class", SourceLocation.None), "Bound class identity/fields are incomplete or duplicated.");
            else
            {
                // Reports only when the parent is neither an earlier class other than the class
                // itself nor one of the exempt kinds. The exempt kinds are names ending in
                // "Exception", Object, Application, CommandLineApplication, native catalogue types
                // and plugins. The self-name test is needed because classes already holds the
                // current name. With B declared before A and A inheriting from B, nothing is
                // reported. With the order reversed, A is reported unless B is exempt.
                if (type.Parent is not null && (!classes.Contains(type.Parent) || string.Equals(type.Parent, type.Name, StringComparison.OrdinalIgnoreCase)) && !type.Parent.EndsWith("Exception", StringComparison.Ordinal) && type.Parent is not ("Object" or "Application" or "CommandLineApplication") && !CompiledNativeCatalogue.Contains(type.Parent) && !IsPluginType(type.Parent))
                    Add(new BoundSourcePoint("class", SourceLocation.None), "Bound superclass must precede its derived class.");
                // Field names are tracked per class and compared without regard to case.
                HashSet<string> fields = new(StringComparer.OrdinalIgnoreCase);
                // The class's own type parameters form the generic scope for its parent type,
                // fields, properties and shared data.
                HashSet<string> typeParapmeters = type.TypeParameters.ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (type.ParentType is not null) ValidateType(type.ParentType, new BoundSourcePoint("class", SourceLocation.None), typeParapmeters);
                foreach (BoundField field in type.Fields)
                {
                    // A field default is checked with Compatible, not Conversion, so an unchecked
                    // Object default gets no special allowance.
                    ValidateSource(field.Default.Source); ValidateType(field.Type, field.Default.Source, typeParapmeters);
                    if (string.IsNullOrEmpty(field.Name) || !fields.Add(field.Name) || !Compatible(field.Default.Type, field.Type)) Add(field.Default.Source, "Bound field/default is inconsistent or duplicated.");
                    if (!BoundValueSemantics.IsFieldDefault(field.Default)) Add(field.Default.Source, "Bound field default representation is inconsistent.");
                }
                // Shared data names are added to this same set below. A property and a shared
                // storage item in one class may therefore not share a name, regardless of case.
                HashSet<string> properties = new(StringComparer.OrdinalIgnoreCase);
                foreach (BoundProperty property in type.Properties)
                {
                    ValidateType(property.Type, new BoundSourcePoint("property", SourceLocation.None), typeParapmeters);
                    // Both accessor runtime names must be present for every property, including
                    // read-only ones. ValidateMemberRead later compares reads and writes against
                    // them.
                    if (string.IsNullOrEmpty(property.Name) || !properties.Add(property.Name) || string.IsNullOrEmpty(property.GetterRuntimeName) || string.IsNullOrEmpty(property.SetterRuntimeName))
                        Add(new BoundSourcePoint("property", SourceLocation.None), "Bound property/accessor identity is incomplete or duplicated.");
                }
                foreach (BoundSharedData data in type.SharedData)
                {
                    ValidateType(data.Type, new BoundSourcePoint("shared-data", SourceLocation.None), typeParapmeters);
                    // MetadataTypeName must be set exactly when the storage is read-only, and when
                    // set it must be non-empty. A read-only item with no metadata name fails, and
                    // so does a writable one that has a name.
                    if (string.IsNullOrEmpty(data.Name) || !properties.Add(data.Name) || (!data.Type.IsPrimitive && !data.Type.IsReference) || data.IsReadonly != (data.MetadataTypeName is not null) || data.MetadataTypeName?.Length == 0)
                        Add(new BoundSourcePoint("shared-data", SourceLocation.None), "Bound shared storage metadata is incomplete or duplicated.");
                }
            }
        }
        // This first method pass registers ids and checks per-method identity without looking into
        // bodies. A later pass can then resolve references to methods declared anywhere in the
        // list.
        foreach (BoundMethod method in programme.Methods)
        {
            ValidateSource(method.Source);
            // The pattern "is Constructor or Destructor" applies to Kind as a whole, so only async
            // constructors and destructors are reported.
            if (method.IsAsync && method.Kind is BoundMethodKind.Constructor or BoundMethodKind.Destructor) Add(method.Source, "Constructors and destructors cannot be async.");
            if (string.IsNullOrEmpty(method.Id) || !methods.TryAdd(method.Id, method)) Add(method.Source, "Duplicate or empty method identity.");
            // Kind must be a defined enum value. Outside closures, Global kind and a null
            // declaring type must go together, while a closure may have either. The RuntimeName
            // test applies to every kind.
            if (!Enum.IsDefined(method.Kind) || method.Kind != BoundMethodKind.Closure && (method.Kind == BoundMethodKind.Global) != (method.DeclaringType is null) || string.IsNullOrEmpty(method.RuntimeName))
                Add(method.Source, "Bound callable kind/declaring type is inconsistent.");
            // The declaring type must be a source class, compared without regard to case, or any
            // name ending in "Exception", checked ordinally.
            if (method.DeclaringType is not null && !classes.Contains(method.DeclaringType) && !method.DeclaringType.EndsWith("Exception", StringComparison.Ordinal))
                Add(method.Source, "Unknown bound declaring class.");
        }
        // The entry method must exist, be of Global kind, and take neither parameters nor type
        // parameters.
        if (!methods.TryGetValue(programme.EntryId, out BoundMethod? entry) || entry.Parameters.Length != 0 || entry.Kind != BoundMethodKind.Global || !entry.TypeParameters.IsEmpty)
            Add(new BoundSourcePoint("entry", SourceLocation.None), "Missing or parameterised entry method.");
        // Second method pass: every method id is now registered, so a body may reference any
        // method regardless of declaration order.
        foreach (BoundMethod method in programme.Methods)
        {
            // The ParamArray slot is optional, so three parameters that end in a ParamArray give
            // required = 2.
            int required = method.Parameters.IsDefault ? 0 : method.Parameters.Length - (method.HasParamArray ? 1 : 0);
            // All of these must hold before the body is read, since later code indexes these
            // arrays by parameter position. Captures and lexical type parameters belong only to
            // closures. Type parameter names are non-empty and unique ignoring case, and lexical
            // ones must not repeat method ones. MinimumArity lies in 0..required, and defaults are
            // either absent or one per parameter. A ParamArray is a last non-ByRef array with no
            // default. Each parameter from MinimumArity up to required has a default: for (a, b,
            // c) with MinimumArity 1, defaults for b and c must be non-null.
            if (method.Parameters.IsDefault || method.Captures.IsDefault || method.Body.Statements.IsDefault ||
                method.ParameterDefaults.IsDefault || method.LexicalTypeParameters.IsDefault || method.TypeParameters.IsDefault ||
                method.Kind != BoundMethodKind.Closure && !method.Captures.IsEmpty || !method.LexicalTypeParameters.IsEmpty && method.Kind != BoundMethodKind.Closure ||
                method.LexicalTypeParameters.Any(string.IsNullOrEmpty) || method.LexicalTypeParameters.Distinct(StringComparer.OrdinalIgnoreCase).Count() != method.LexicalTypeParameters.Length ||
                method.LexicalTypeParameters.Intersect(method.TypeParameters, StringComparer.OrdinalIgnoreCase).Any() ||
                method.TypeParameters.Any(string.IsNullOrEmpty) || method.TypeParameters.Distinct(StringComparer.OrdinalIgnoreCase).Count() != method.TypeParameters.Length ||
                method.MinimumArity < 0 || method.MinimumArity > required ||
                method.ParameterDefaults.Length != 0 && method.ParameterDefaults.Length != method.Parameters.Length ||
                method.HasParamArray && (method.Parameters.IsEmpty || !method.Parameters[^1].Type.IsArray || method.Parameters[^1].IsByRef || !method.ParameterDefaults.IsEmpty && method.ParameterDefaults[^1] is not null) ||
                method.MinimumArity < required && (method.ParameterDefaults.IsEmpty || method.ParameterDefaults.Skip(method.MinimumArity).Take(required - method.MinimumArity).Any(initializer => initializer is null)))
            { Add(method.Source, "Bound method collections are incomplete."); continue; }
            // Each metadata array is either empty or has one entry per parameter. Type names must
            // be non-empty, and flags may use only the low three bits, so values 0 to 7.
            if (method.MetadataParameterTypes.IsDefault || method.MetadataParameterFlags.IsDefault ||
                !method.MetadataParameterTypes.IsEmpty && method.MetadataParameterTypes.Length != method.Parameters.Length ||
                !method.MetadataParameterFlags.IsEmpty && method.MetadataParameterFlags.Length != method.Parameters.Length ||
                method.MetadataParameterTypes.Any(string.IsNullOrEmpty) || method.MetadataParameterFlags.Any(flags => (flags & ~7) != 0))
                Add(method.Source, "Method metadata parameter slots are inconsistent.");
            else if (!method.MetadataParameterFlags.IsEmpty && method.MetadataParameterFlags.Where((_, index) =>
                         ((byte)(method.MetadataParameterFlags[index] & 4) != 0) != method.Parameters[index].IsByRef ||
                         ((byte)(method.MetadataParameterFlags[index] & 2) != 0) != (method.HasParamArray && index == method.Parameters.Length - 1)).Any())
                Add(method.Source, "Method metadata parameter flags disagree with the bound signature.");
            // The live scope: symbols visible at the current point, keyed by Id. Blocks, loops and
            // catch handlers remove what they add when they close.
            Dictionary<string, BoundSymbol> symbols = new(StringComparer.Ordinal);
            // Edges range over -2 to Captures.Length - 1 and must be distinct, and only closures
            // may have them. A closure has exactly one non-negative edge per capture, so every
            // capture index appears exactly once. The negative edges -1 and -2 mark the context
            // used by BoundReceiver and by a closure receiver, and they require a declaring type.
            // With two captures, [1, 0, -1] passes while [0, 0] fails.
            if (method.ClosureEdges.IsDefault || method.Captures.IsDefault ||
                method.ClosureEdges.Any(edge => edge < -2 || edge >= method.Captures.Length) ||
                method.ClosureEdges.Distinct().Count() != method.ClosureEdges.Length ||
                method.Kind != BoundMethodKind.Closure && !method.ClosureEdges.IsEmpty ||
                method.Kind == BoundMethodKind.Closure && method.ClosureEdges.Count(edge => edge >= 0) != method.Captures.Length ||
                method.DeclaringType is null && method.ClosureEdges.Any(edge => edge < 0))
                Add(method.Source, "Closure ownership edges are incomplete or inconsistent.");
            // The declaring class is found by exact, case-sensitive name. A method with no
            // declaring class, or one whose class is not found, gets an empty list.
            ImmutableArray<string> enclosingTypeParameters = programme.Classes.FirstOrDefault(type => type.Name == method.DeclaringType)?.TypeParameters ?? [];
            // A class whose TypeParameters is default has already been reported, so the scope
            // starts empty rather than enumerating that array.
            HashSet<string> genericScope = enclosingTypeParameters.IsDefault ? new(StringComparer.OrdinalIgnoreCase) : enclosingTypeParameters.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The method's generic scope is the union of class, method and lexical type
            // parameters, compared without regard to case.
            genericScope.UnionWith(method.TypeParameters); genericScope.UnionWith(method.LexicalTypeParameters);
            ValidateType(method.ReturnType, method.Source, genericScope);
            // Holds every local Id ever declared in this method. It never shrinks, so an Id may
            // not be reused even in a sibling scope after the first scope has closed.
            HashSet<string> identities = new(StringComparer.Ordinal);
            // Ids of the loops enclosing the current statement. An id is added when a loop body
            // starts and removed after it, so a jump can only target an enclosing loop.
            HashSet<string> loops = new(StringComparer.Ordinal);
            // Positive transfer origins seen on returns and loop jumps; each must be unique within
            // the method.
            HashSet<int> transferOrigins = [];
            // Holds one entry per compound assignment currently being validated: the target type
            // and the operation type. Compound reads and results inside that assignment must match
            // them.
            Stack<(BoundValueType Target, BoundValueType Operation)> compoundTypes = new();
            // Origins claimed by Finally transfer copies, each paired with its try's source for
            // reporting. They are checked only after the whole body, so where the transfer sits
            // relative to the try does not matter.
            List<(int Origin, BoundSourcePoint Source)> finallyOrigins = [];
            // Captures are declared before parameters, so defaults and the body can read them. A
            // parameter that reuses a capture's Id is reported as a duplicate.
            foreach (BoundSymbol capture in method.Captures)
            {
                if (capture.IsGlobal || capture.IsByRef) Add(capture.Source, "Closure capture must identify a local value cell.");
                Declare(capture, symbols, identities, genericScope);
            }
            // Each default is validated before its own parameter is declared. A default may
            // therefore read captures and earlier parameters, but not itself or a later parameter,
            // for which IsCurrentStorage fails.
            for (int index = 0; index < method.Parameters.Length; index++)
            {
                if (!method.ParameterDefaults.IsEmpty && method.ParameterDefaults[index] is { } initializer)
                {
                    ValidateExpression(initializer, 0, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    // A default on a parameter below MinimumArity is reported, because
                    // MatchesSignature always requires an argument there. The default must also
                    // convert to the parameter's type.
                    if (index < method.MinimumArity || !Conversion(initializer, method.Parameters[index].Type)) Add(initializer.Source, "Optional default/parameter signature is inconsistent.");
                }
                Declare(method.Parameters[index], symbols, identities, genericScope);
            }
            // Depth restarts at zero for each method body, so the nesting limits apply per method.
            ValidateBlock(method.Body, 0, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
            // Every Finally copy must belong to a return or loop jump that occurs somewhere in
            // this method. A copy whose origin no transfer produced is reported.
            foreach ((int origin, BoundSourcePoint source) in finallyOrigins)
                if (!transferOrigins.Contains(origin)) Add(source, "Finally transfer origin is absent from this method.");
        }
        return errors.ToImmutable();

        // Membership in the plugin list, ignoring case.
        bool IsPluginType(string name) => !programme.PluginTypes.IsDefault && programme.PluginTypes.Any(type => type.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Built-in runtime names and plugins only; source classes are not included.
        bool IsKnownType(string name) => IsBuiltinRuntimeClass(name) || IsPluginType(name);
        // Walks from name towards the root, first through source classes and then through plugins,
        // both matched ignoring case, and returns true on reaching baseName. When the current name
        // is neither a source class nor a plugin, the answer comes from TypeSymbol's built-in
        // subtype relation, provided the name is known. The seen set stops a cyclic chain, which
        // returns false, as does a null parent. For a source class MyError whose parent is
        // IOException, a check against Exception moves on to IOException and then asks TypeSymbol
        // whether IOException is a subtype of Exception.
        bool IsCompatibleBase(string name, string baseName)
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            string? current = name;
            while (current is not null && seen.Add(current))
            {
                if (current.Equals(baseName, StringComparison.OrdinalIgnoreCase)) return true;
                BoundClass? type = programme.Classes.FirstOrDefault(candidate => candidate.Name.Equals(current, StringComparison.OrdinalIgnoreCase));
                if (type is not null) { current = type.Parent; continue; }
                BoundPluginType? plugin = programme.PluginTypes.FirstOrDefault(candidate => candidate.Name.Equals(current, StringComparison.OrdinalIgnoreCase));
                if (plugin is not null) { current = plugin.Parent; continue; }
                // Returns rather than continuing, so ancestry beyond this point is decided solely
                // by TypeSymbol. A name that is neither built-in nor a plugin gives false.
                return IsKnownType(current) && TypeSymbol.FromBuiltInName(current) is { } builtIn && TypeSymbol.FromBuiltInName(baseName) is { } slot && builtIn.IsSubtypeOf(slot);
            }
            return false;
        }
        // Requires a built-in or plugin type, so a source class is not an exception under this
        // test even if it descends from one.
        bool IsException(string? name) => name is not null && IsKnownType(name) && IsCompatibleBase(name, "Exception");
        // These are the types whose constructors may serve as a built-in constructor target or a
        // runtime constructor base: exceptions, native catalogue types, the two application types
        // and plugins.
        bool IsCallable(string name) => IsException(name) || CompiledNativeCatalogue.Contains(name) || name is "Application" or "CommandLineApplication" || IsPluginType(name);
        // Matches a declared plugin parameter type name against a bound argument type. A trailing
        // "()" means an array: the suffix is stripped and the element type checked. An array with
        // an unknown element type always matches, and "Integer()" fits an Integer array. Otherwise
        // the names must agree, or one of these applies: Object takes any non-Void value, Number
        // takes any numeric, Double takes Integer, or a reference value descends from the declared
        // plugin type.
        bool SpecificTypeMatches(string declared, BoundValueType value) =>
            declared.EndsWith("()", StringComparison.Ordinal) ? value.IsArray && (value.ElementType is null || SpecificTypeMatches(declared[..^2], value.ElementType)) :
                declared == value.Name || declared == "Object" && value != BoundValueType.Void || declared == "Number" && value.IsNumeric || declared == "Double" && value == BoundValueType.Integer || value.IsReference && IsPluginType(declared) && IsCompatibleBase(value.Name, declared);

        // An event counts as declared in three cases. A source class of exactly that name lists
        // it, matched by a case-sensitive Contains. A native or plugin owner exposes an Event
        // member of that name in the method catalogue. Or it is one of the fixed built-in events
        // of CommandLineApplication and Application.
        bool Declares(string owner, string name) => programme.Classes.Any(type => type.Name == owner && !type.Events.IsDefault && type.Events.Contains(name)) || (CompiledNativeCatalogue.Contains(owner) || IsPluginType(owner)) && programme.MethodCatalog!.GetMembers(owner).Any(member => member.Kind == MemberDescriptorKind.Event && member.Name == name) || owner == "CommandLineApplication" && name == "Run" || owner == "Application" && name is "AppearanceChanged" or "UnhandledException" or "UnobservedTaskException";

        // Only the method's own and lexical type parameters count; class type parameters are
        // excluded. Runtime type checks, array defaults and construction on a class type parameter
        // are therefore reported.
        bool IsMethodTypeParameter(BoundMethod method, string name) =>
            method.TypeParameters.Contains(name, StringComparer.OrdinalIgnoreCase) || method.LexicalTypeParameters.Contains(name, StringComparer.OrdinalIgnoreCase);

        // The rules are tried in order, and the first that applies returns true. The Nothing rule
        // covers only non-array references and enums. Arrays and HashSets compare element types
        // with TypesMatch, so an Integer array fits a Double array even though a lone Integer does
        // not fit Double here. An unknown element type on either side matches. Dictionaries match
        // when either side is untyped or both key and value types match. Reference values fit
        // exception, native or plugin slots through ancestry. Finally the source class chain is
        // walked, accepting a same-named class or a declared interface.
        bool Compatible(BoundValueType value, BoundValueType slot)
        {
            if (BoundGenericTypes.Same(value, slot)) return true;
            if (slot.IsTypeParameter && value != BoundValueType.Void) return true;
            if (value == BoundValueType.Nothing && (slot.IsReference && !slot.IsArray || slot.IsEnum)) return true;
            if (slot == BoundValueType.Object && value != BoundValueType.Void) return true;
            if (slot == BoundValueType.Number && value.IsNumeric) return true;
            if (slot.Name == "Iterable" && (value.IsArray || value.IsDictionary || value.IsHashSet || value == BoundValueType.String)) return true;
            if (value.IsArray && slot.IsArray || value.IsHashSet && slot.IsHashSet)
                return value.ElementType is null || slot.ElementType is null || TypesMatch(value.ElementType, slot.ElementType);
            if (value.IsDictionary && slot.IsDictionary)
                return (value.KeyType is null && value.ValueType is null) || (slot.KeyType is null && slot.ValueType is null) ||
                    value.KeyType is not null && value.ValueType is not null && slot.KeyType is not null && slot.ValueType is not null &&
                    TypesMatch(value.KeyType, slot.KeyType) && TypesMatch(value.ValueType, slot.ValueType);
            if (value.IsReference && IsException(slot.Name) && IsCompatibleBase(value.Name, slot.Name)) return true;
            if (value.IsReference && CompiledNativeCatalogue.Contains(slot.Name) && IsCompatibleBase(value.Name, slot.Name)) return true;
            if (value.IsReference && IsPluginType(slot.Name) && IsCompatibleBase(value.Name, slot.Name)) return true;
            if (CompiledNativeCatalogue.ImplementsInterface(value.Name, slot.Name)) return true;
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            // The walk starts at the value's own source class and follows Parent, both matched by
            // case-insensitive name. The seen set ends the walk on a cycle.
            for (BoundClass? type = programme.Classes.FirstOrDefault(candidate => string.Equals(candidate.Name, value.Name, StringComparison.OrdinalIgnoreCase)); type is not null && seen.Add(type.Name); type = programme.Classes.FirstOrDefault(candidate => string.Equals(candidate.Name, type.Parent, StringComparison.OrdinalIgnoreCase)))
                if (string.Equals(type.Name, slot.Name, StringComparison.OrdinalIgnoreCase) || !type.Interfaces.IsDefault && type.Interfaces.Contains(slot.Name, StringComparer.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A value whose type could not be checked statically is carried as Object and is accepted
        // into any non-Void slot. Otherwise Compatible decides.
        bool CheckedCompatible(BoundValueType value, bool uncheckedType, BoundValueType slot) => uncheckedType && value == BoundValueType.Object && slot != BoundValueType.Void || Compatible(value, slot);
        bool Conversion(BoundExpression value, BoundValueType slot) => CheckedCompatible(value.Type, value.HasUncheckedType, slot);
        // Adds Integer-to-Double and Integer-to-Decimal widening for stored values such as array
        // elements and dictionary keys and values.
        bool StorageConversion(BoundExpression value, BoundValueType slot) => Conversion(value, slot) || TypesMatch(value.Type, slot);
        // Compatible plus widening of Integer into Double or Decimal; Compatible uses it for
        // element, key and value types.
        bool TypesMatch(BoundValueType value, BoundValueType slot) => Compatible(value, slot) || value == BoundValueType.Integer && (slot == BoundValueType.Double || slot == BoundValueType.Decimal);

        // Every diagnostic uses the same code. After 128 diagnostics further ones are dropped,
        // while validation still runs to completion.
        void Add(BoundSourcePoint source, string message)
        {
            if (errors.Count < 128) errors.Add(new BoundDiagnostic("OBJOCS1002", message, source));
        }
        // Line and column may be zero. Only negative positions and an empty node id or file name
        // are reported.
        void ValidateSource(BoundSourcePoint source)
        { if (string.IsNullOrEmpty(source.NodeId) || string.IsNullOrEmpty(source.Location.File) || source.Location.Line < 0 || source.Location.Column < 0) Add(source, "Bound source identity/location is incomplete."); }
        // Checks a type tree against the given generic scope; a null scope means no type parameter
        // is allowed. Type arguments are allowed only on class types whose source definition,
        // found by case-insensitive name, declares the same number of parameters. The arguments,
        // element, key and value types are then checked recursively, even after a count error.
        // Nesting deeper than 64 stops that branch with one diagnostic.
        void ValidateType(BoundValueType type, BoundSourcePoint source, IReadOnlySet<string>? parameters = null, int depth = 0)
        {
            if (depth > 64) { Add(source, "Bound type nesting limit exceeded."); return; }
            if (type.TypeArguments.IsDefault || type.IsTypeParameter && (parameters is null || !parameters.Contains(type.Name)))
                Add(source, "Bound generic type arguments or parameter scope are inconsistent.");
            else
            {
                if (!type.TypeArguments.IsEmpty)
                {
                    BoundClass? definition = programme.Classes.FirstOrDefault(candidate => candidate.Name.Equals(type.Name, StringComparison.OrdinalIgnoreCase));
                    if (!type.IsClass || definition is null || definition.TypeParameters.IsDefault || definition.TypeParameters.Length != type.TypeArguments.Length)
                        Add(source, "Bound generic type argument count is inconsistent.");
                    foreach (BoundValueType argument in type.TypeArguments) ValidateType(argument, source, parameters, depth + 1);
                }
                if (type.ElementType is not null) ValidateType(type.ElementType, source, parameters, depth + 1);
                if (type.KeyType is not null) ValidateType(type.KeyType, source, parameters, depth + 1);
                if (type.ValueType is not null) ValidateType(type.ValueType, source, parameters, depth + 1);
            }
        }
        // Zero means the statement has no transfer origin, and it is never recorded. Negative
        // origins are invalid, and a positive origin may appear only once per method: two returns
        // that both carry origin 3 are reported on the second.
        void ValidateTransferOrigin(int origin, BoundSourcePoint source, ref HashSet<int> transferOrigins)
        { if (origin < 0 || origin > 0 && !transferOrigins.Add(origin)) Add(source, "Duplicate or invalid transfer origin."); }
        // Declares a capture, parameter, local, loop variable or catch variable. The type must be
        // in scope and of a storable kind. The Id must be new to the whole method, through
        // identities, and to the live scope.
        void Declare(BoundSymbol symbol, Dictionary<string, BoundSymbol> symbols, HashSet<string> identities, IReadOnlySet<string> genericScope)
        {
            ValidateSource(symbol.Source); ValidateType(symbol.Type, symbol.Source, genericScope);
            if (!symbol.Type.IsPrimitive && !symbol.Type.IsReference) Add(symbol.Source, "Bound storage requires a supported value type.");
            if (string.IsNullOrEmpty(symbol.Id) || !identities.Add(symbol.Id) || !symbols.TryAdd(symbol.Id, symbol)) Add(symbol.Source, "Duplicate or empty storage identity.");
        }
        // Globals are looked up in the programme's global list. A local must be in the live scope
        // under the same Id and compare equal by == to the declared symbol. A read whose symbol
        // shares the Id but not the declared symbol is therefore stale, and so is a read after the
        // declaring block has closed.
        bool IsCurrentStorage(BoundSymbol symbol, Dictionary<string, BoundSymbol> symbols)
            => symbol.IsGlobal ? programme.Globals.Contains(symbol) : symbols.TryGetValue(symbol.Id, out BoundSymbol? declared) && declared == symbol;
        // Builds a placeholder value of the given type: an empty array literal for arrays,
        // otherwise the type's default literal. It is used only to form the synthetic writes that
        // check ByRef arguments.
        BoundExpression DefaultRead(BoundValueType type, BoundSourcePoint source) =>
            type.IsArray ? new BoundArrayLiteral(ImmutableArray<BoundExpression>.Empty, type, source) : BoundLiteral.Default(type, source);
        // Starts from the substitution that the receiver's generic arguments give for the
        // declaring type. It then maps the method's type parameters to the explicit type arguments
        // by position, ignoring any surplus on either side. CallReturns and MatchesSignature
        // compare the counts; this function does not.
        Dictionary<string, BoundValueType> CallSubstitution(BoundMethod target, BoundValueType? receiver,
            ImmutableArray<BoundValueType> arguments)
        {
            Dictionary<string, BoundValueType> substitution = BoundGenericTypes.ForOwner(programme, receiver, target.DeclaringType);
            for (int index = 0; index < arguments.Length && index < target.TypeParameters.Length; index++) substitution[target.TypeParameters[index]] = arguments[index];
            return substitution;
        }
        // The call must supply exactly as many type arguments as the target declares. For an async
        // target, the call's type need only be named Task. Otherwise the call type must equal the
        // target's return type after substitution.
        bool CallReturns(BoundMethod target, BoundCall call) => target.TypeParameters.Length == call.GenericTypeArguments.Length &&
            (target.IsAsync ? call.Type.Name == "Task" : BoundGenericTypes.Same(call.Type, BoundGenericTypes.Substitute(target.ReturnType, CallSubstitution(target, call.Receiver?.Type, call.GenericTypeArguments))));
        // Checks arguments against a target's parameters. There must be at least MinimumArity
        // arguments and, without a ParamArray, at most the parameter count, and the type argument
        // counts must agree. Each position from required onwards takes the ParamArray's element
        // type, or Object if that is unknown. ByRef positions must receive exactly a
        // BoundReferenceArgument. With parameters a: Integer, ByRef b: String and a ParamArray
        // rest of Integer, required is 2. Arguments [1, ref s, 5, 6] are then checked as Integer,
        // a reference to String, Integer and Integer.
        bool MatchesSignature(BoundMethod target, ImmutableArray<BoundExpression> arguments,
            BoundValueType? receiver = null,
            ImmutableArray<BoundValueType> typeArguments = default)
        {
            if (target.Parameters.IsDefault || arguments.Length < target.MinimumArity || !target.HasParamArray && arguments.Length > target.Parameters.Length || target.HasParamArray && (target.Parameters.IsEmpty || !target.Parameters[^1].Type.IsArray)) return false;
            int required = target.Parameters.Length - (target.HasParamArray ? 1 : 0);
            if (typeArguments.IsDefault) typeArguments = ImmutableArray<BoundValueType>.Empty;
            if (target.TypeParameters.Length != typeArguments.Length) return false;
            Dictionary<string, BoundValueType> substitution = CallSubstitution(target, receiver, typeArguments);
            for (int index = 0; index < arguments.Length; index++)
            {
                BoundValueType slot = index < required
                    ? target.Parameters[index].Type
                    : target.Parameters[^1].Type.ElementType ?? BoundValueType.Object;
                // Arguments that land in the ParamArray are never ByRef, so a reference argument
                // there fails the next check.
                bool byRef = index < required && target.Parameters[index].IsByRef;
                if (byRef != (arguments[index] is BoundReferenceArgument)) return false;
                // A reference argument is checked by the type of the storage it refers to.
                BoundExpression value = arguments[index] is BoundReferenceArgument reference ? reference.Target : arguments[index];
                // The slot type is first substituted with the class and method type arguments, so
                // a parameter of type T is checked against the type supplied for T.
                if (!Conversion(value, BoundGenericTypes.Substitute(slot, substitution))) return false;
            }
            return true;
        }
        // Matches one catalogue member against a native or plugin construction. The candidate must
        // be a Constructor or Method member named "Constructor" with exactly as many parameters as
        // arguments. For a plugin class, the bound constructor name must equal the dispatch name
        // built from the parameter type names joined by commas, and each parameter is checked with
        // SpecificTypeMatches. For a native class, the name is plain "Constructor" and each
        // parameter type name must equal the argument's. In that case Number accepts any numeric
        // and Double accepts Integer.
        bool NativeConstructorMatches(RuntimeMetadataCatalog.Member candidate, BoundNew create) =>
            candidate.Kind is MemberDescriptorKind.Constructor or MemberDescriptorKind.Method && candidate.Name == "Constructor" &&
            create.ConstructorName == (IsPluginType(create.ClassName)
                ? PluginCallIdentity.MethodDispatchName("Constructor", string.Join(',', candidate.Parameters.Select(parameter => parameter.DeclaredTypeName ?? parameter.TypeName)))
                : "Constructor") &&
            candidate.Parameters.Length == create.Arguments.Length &&
            candidate.Parameters.Select((parameter, index) => IsPluginType(create.ClassName)
                ? SpecificTypeMatches(parameter.DeclaredTypeName ?? parameter.TypeName, create.Arguments[index].Type)
                : parameter.TypeName == create.Arguments[index].Type.Name ||
                  parameter.TypeName == "Number" && create.Arguments[index].Type.IsNumeric ||
                  parameter.TypeName == "Double" && create.Arguments[index].Type == BoundValueType.Integer).All(match => match);
        // Finds a method of the given kind and runtime name declared on owner or, failing that, on
        // the nearest source ancestor, all compared ignoring case. The walk stops when a name has
        // no source class, so native and plugin ancestors are not searched. The seen set stops a
        // cyclic chain, and both cases return null.
        BoundMethod? NativeBase(string owner, string runtimeName, BoundMethodKind kind)
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            while (owner is not null && seen.Add(owner))
            {
                BoundMethod? method = programme.Methods.FirstOrDefault(candidate => candidate.Kind == kind && string.Equals(candidate.DeclaringType, owner, StringComparison.OrdinalIgnoreCase) && string.Equals(candidate.RuntimeName, runtimeName, StringComparison.OrdinalIgnoreCase));
                if (method is not null) return method;
                // When owner names no source class, the lookup yields null and the while condition
                // ends the loop.
                owner = programme.Classes.FirstOrDefault(type => string.Equals(type.Name, owner, StringComparison.OrdinalIgnoreCase))?.Parent!;
            }
            return null;
        }
        // Checks a property access against its declaration. The owner must be a source class, and
        // the property is found by name ignoring case. IsShared must match whether the receiver is
        // a class value, the receiver must be compatible with the owner, and the runtime name must
        // be the declared getter or setter. The declared type is first substituted with the
        // receiver's generic arguments. A read must yield that type exactly, while a write needs a
        // convertible value and a property that is not read-only.
        void ValidateMemberRead(BoundExpression receiver, string owner, string name, string runtimeName,
            BoundValueType valueType, bool setter, BoundSourcePoint source, bool uncheckedType = false)
        {
            BoundClass? type = programme.Classes.FirstOrDefault(candidate => string.Equals(candidate.Name, owner, StringComparison.OrdinalIgnoreCase));
            if (type is null || type.Properties.IsDefault) { Add(source, "Property declaring metadata is missing or incomplete."); return; }
            BoundProperty? property = type.Properties.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            // A class value stands for the class itself, so it is treated as a class type named
            // after it.
            BoundValueType receiverType = receiver is BoundClassValue value ? new(value.ClassName) { IsClass = true } : receiver.Type;
            BoundValueType? declaredType = property is null ? null : BoundGenericTypes.Substitute(property.Type, BoundGenericTypes.ForOwner(programme, receiverType, owner));
            if (property is null || property.IsShared != receiver is BoundClassValue || !Compatible(receiverType, new BoundValueType(owner) { IsClass = true }) ||
                runtimeName != (setter ? property.SetterRuntimeName : property.GetterRuntimeName) ||
                (setter ? !CheckedCompatible(valueType, uncheckedType, declaredType!) || property.IsReadonly
                        : !BoundGenericTypes.Same(valueType, declaredType!)))
                Add(source, "Property/accessor signature is stale or inconsistent.");
        }
        // Shared storage is reached only through a class value whose class is compatible with the
        // owner. A read must have exactly the declared type, compared with != rather than generic
        // sameness. A write needs storage that is not read-only and a convertible value.
        void ValidateSharedRead(BoundExpression receiver, string owner, string name, BoundValueType valueType,
            bool setter, BoundSourcePoint source, bool uncheckedType = false)
        {
            BoundClass? type = programme.Classes.FirstOrDefault(candidate => candidate.Name.Equals(owner, StringComparison.OrdinalIgnoreCase));
            BoundSharedData? data = type is not null && !type.SharedData.IsDefault ? type.SharedData.FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
            if (receiver is not BoundClassValue value || data is null ||
                !Compatible(new BoundValueType(value.ClassName) { IsClass = true }, new BoundValueType(owner) { IsClass = true }) ||
                (setter ? data.IsReadonly || !CheckedCompatible(valueType, uncheckedType, data.Type) : valueType != data.Type))
                Add(source, "Shared storage target/type is stale or inconsistent.");
        }
        // Checks built-in collection indexing. Writes allow one index fewer than reads because the
        // value takes an extra argument slot: reads allow 255 indices, writes 254. Receivers of
        // type Object, class types, type parameters and MemoryBlock are not checked by these
        // rules.
        void ValidateIndexExpression(BoundExpression receiver, ImmutableArray<BoundExpression> indices,
            BoundValueType value, bool setter, BoundSourcePoint source, bool uncheckedType = false)
        {
            if (indices.IsDefaultOrEmpty || indices.Length > (setter ? 254 : 255)) { Add(source, "Index arguments are incomplete or exceed the language limit."); return; }
            if (receiver.Type == BoundValueType.Object || receiver.Type.IsClass || receiver.Type.IsTypeParameter || receiver.Type.Name == "MemoryBlock")
                return;
            // A dictionary with neither key nor value type takes one index, and a read from it
            // must be typed Object.
            if (receiver.Type.IsDictionary && receiver.Type.KeyType is null && receiver.Type.ValueType is null)
            { if (indices.Length != 1 || !setter && value != BoundValueType.Object) Add(source, "Unparameterised collection index/result type is inconsistent."); return; }
            // Beyond this point only arrays and dictionaries pass, each with exactly one index: an
            // Integer index for arrays, and the key type with widening for dictionaries. A read
            // must equal the element type exactly; a write must convert to it.
            BoundValueType? element = receiver.Type.IsArray ? receiver.Type.ElementType : receiver.Type.ValueType;
            if (!receiver.Type.IsArray && !receiver.Type.IsDictionary || element is null || indices.Length != 1 ||
                (receiver.Type.IsArray ? !Conversion(indices[0], BoundValueType.Integer) : receiver.Type.KeyType is null || !StorageConversion(indices[0], receiver.Type.KeyType)) ||
                (setter ? !CheckedCompatible(value, uncheckedType, element) : value != element))
                Add(source, "Collection index/element type is inconsistent.");
        }
        // Checks an indexer that binds to a source subscript method. A binding must be present
        // exactly when some argument is passed ByRef, and with no binding there is nothing more to
        // check. The runtime name must begin with "Operator_Subscript/". Unless the declaring
        // class is an interface or abstract, NativeBase must find an instance method that returns
        // Void exactly when this is a setter and accepts all the arguments. For a getter, that
        // method must also return the substituted result type.
        void ValidateIndexer(BoundExpression receiver, ImmutableArray<BoundExpression> arguments,
            BoundValueType result, BoundIndexerBinding? binding, bool setter, BoundSourcePoint source)
        {
            if (arguments.IsDefault) return;
            bool hasReferenceArguments = arguments.Any(argument => argument is BoundReferenceArgument);
            if ((binding is not null) != hasReferenceArguments)
            { Add(source, "Checked indexer reference binding is incomplete."); return; }
            if (binding is null) return;
            BoundMethod? target = NativeBase(binding.DeclaringType, binding.RuntimeName, BoundMethodKind.Instance);
            bool interfaceTarget = programme.Classes.Any(type => type.Name == binding.DeclaringType && (type.IsInterface || type.IsAbstract));
            bool valid = binding.RuntimeName.StartsWith("Operator_Subscript/", StringComparison.OrdinalIgnoreCase)
                && (interfaceTarget || target is not null && (target.ReturnType == BoundValueType.Void) == setter && MatchesSignature(target, arguments, receiver.Type)
                    && (setter || BoundGenericTypes.Same(result, BoundGenericTypes.Substitute(target.ReturnType, CallSubstitution(target, receiver.Type, [])))));
            if (!valid) Add(source, "Checked indexer target/signature is stale or missing.");
        }
        // Validates statements in order against the shared per-method state, so a declaration is
        // visible only to the statements after it. Nested blocks, bodies and handlers recurse with
        // depth plus one. Past a depth of 256 the block is reported and skipped. Any symbol a
        // block adds is removed when it ends.
        void ValidateBlock(BoundBlock block, int depth, BoundMethod method, Dictionary<string, BoundSymbol> symbols,
            HashSet<string> identities, HashSet<string> loops, HashSet<int> transferOrigins,
            IReadOnlySet<string> genericScope, Stack<(BoundValueType, BoundValueType)> compoundTypes,
            List<(int Origin, BoundSourcePoint Source)> finallyOrigins)
        {
            ValidateSource(block.Source);
            if (block.Statements.IsDefault) { Add(block.Source, "Bound block is incomplete."); return; }
            if (depth > 256) { Add(block.Source, "Bound control-flow nesting limit exceeded."); return; }
            // A snapshot of the ids visible on entry, used to drop everything this block declares
            // when it finishes.
            HashSet<string> before = symbols.Keys.ToHashSet(StringComparer.Ordinal);
            foreach (BoundStatement statement in block.Statements)
            {
                ValidateSource(statement.Source);
                switch (statement)
                {
                    // A breakpoint has no operands, so only its source is checked.
                    case BoundBreakpoint:
                        break;
                    case BoundBlock nested:
                        ValidateBlock(nested, depth + 1, method, symbols, identities, loops, transferOrigins,
                            genericScope, compoundTypes, finallyOrigins);
                        break;
                    // Class, callable and property activations, event declarations, handler
                    // bindings and shared declarations are accepted only in the entry method, and
                    // only when the programme preserves declaration order. A class activation must
                    // name a source class or an enum declared in source.
                    case BoundActivateClass activation:
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId
                            || !classes.Contains(activation.ClassName) && !programme.Enums.Any(type => type.Name.Equals(activation.ClassName, StringComparison.OrdinalIgnoreCase) && type.IsSourceDeclaration))
                            Add(activation.Source, "Class activation identity is inconsistent.");
                        break;
                    // A callable activation must name a known method, and never the entry method
                    // itself.
                    case BoundActivateMethod activation:
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId ||
                            activation.MethodId == programme.EntryId || !methods.ContainsKey(activation.MethodId))
                            Add(activation.Source, "Callable activation identity is inconsistent.");
                        break;
                    // The class is matched by exact name, and the event by a case-sensitive
                    // Contains.
                    case BoundDeclareEvent declaration:
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId ||
                            !programme.Classes.Any(type => type.Name == declaration.ClassName && !type.Events.IsDefault && type.Events.Contains(declaration.EventName)))
                            Add(declaration.Source, "Event declaration identity is inconsistent.");
                        break;
                    // The handler must be an instance method declared on exactly the binding's
                    // class. The event owner must declare the event, and the class must descend
                    // from that owner.
                    case BoundBindEventHandler binding:
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId || !methods.TryGetValue(binding.MethodId, out BoundMethod? handlerMethod) ||
                            handlerMethod.Kind != BoundMethodKind.Instance || handlerMethod.DeclaringType != binding.ClassName ||
                            !Declares(binding.EventOwner, binding.EventName) || !IsCompatibleBase(binding.ClassName, binding.EventOwner))
                            Add(binding.Source, "Event handler binding identity is inconsistent.");
                        break;
                    // Unlike the activation statements, subscriptions may appear in any method.
                    // The receiver must be a reference, and the owner must declare a non-empty
                    // event name.
                    case BoundEventSubscription subscription:
                        ValidateExpression(subscription.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateExpression(subscription.Handler, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!subscription.Receiver.Type.IsReference || string.IsNullOrEmpty(subscription.EventName) || !Declares(subscription.EventOwner, subscription.EventName))
                            Add(subscription.Source, "Event subscription identity is inconsistent.");
                        break;
                    // Event arguments are validated as call arguments, so ByRef arguments are
                    // allowed. An event may be raised only from a method declared on the owning
                    // class, with names matched exactly.
                    case BoundRaiseEvent raise:
                        ValidateExpression(raise.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (raise.Arguments.IsDefault) Add(raise.Source, "Event arguments are incomplete.");
                        else foreach (BoundExpression argument in raise.Arguments) ValidateExpression(argument, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, true);
                        if (!raise.Receiver.Type.IsReference || method.DeclaringType != raise.EventOwner || !programme.Classes.Any(type => type.Name == raise.EventOwner && !type.Events.IsDefault && type.Events.Contains(raise.EventName)))
                            Add(raise.Source, "Raised event identity is inconsistent.");
                        break;
                    // The initializer is validated first, but only the entry method may declare
                    // shared storage. The storage must be one of the named class's SharedData
                    // entries, and the initializer must convert to its type.
                    case BoundDeclareShared shared:
                        ValidateExpression(shared.Initializer, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId ||
                            !programme.Classes.Any(type => type.Name == shared.ClassName && !type.SharedData.IsDefault && type.SharedData.Contains(shared.Storage)) || !Conversion(shared.Initializer, shared.Storage.Type))
                            Add(shared.Source, "Shared declaration storage/type is inconsistent.");
                        break;
                    // A property activation without a backing field must be for a computed
                    // property. One with a field must name a field of the same class. The owner is
                    // matched by exact name.
                    case BoundActivateProperty activation:
                        BoundClass? owner = programme.Classes.FirstOrDefault(type => type.Name == activation.ClassName);
                        if (!programme.PreservesDeclarationOrder || method.Id != programme.EntryId || owner is null ||
                            owner.Properties.IsDefault || !owner.Properties.Contains(activation.Property) ||
                            (activation.Field is null ? !activation.Property.IsComputed : owner.Fields.IsDefault || !owner.Fields.Contains(activation.Field)))
                            Add(activation.Source, "Property activation metadata is inconsistent.");
                        break;
                    // The initializer is validated before the symbol is declared, so it cannot
                    // read the variable it initialises. Global symbols are not added to the live
                    // scope, because reads of globals resolve through programme.Globals. Only the
                    // entry method may declare them.
                    case BoundDeclare declaration:
                        ValidateExpression(declaration.Initializer, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!Conversion(declaration.Initializer, declaration.Symbol.Type)) Add(declaration.Source, "Declaration type/conversion is inconsistent.");
                        if (declaration.Symbol.IsGlobal)
                        {
                            if (!programme.Globals.Contains(declaration.Symbol) || method.Id != programme.EntryId) Add(declaration.Source, "Global declaration identity is inconsistent.");
                        }
                        else Declare(declaration.Symbol, symbols, identities, genericScope);
                        break;
                    case BoundEvaluate evaluate:
                        ValidateExpression(evaluate.Expression, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        break;
                    // A method returning Void may return a value typed Nothing even though Nothing
                    // does not convert to Void. The second condition excuses exactly that pair.
                    case BoundReturn ret:
                        ValidateTransferOrigin(ret.TransferOrigin, ret.Source, ref transferOrigins);
                        ValidateExpression(ret.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!Conversion(ret.Value, method.ReturnType) && (method.ReturnType != BoundValueType.Void || ret.Value.Type != BoundValueType.Nothing)) Add(ret.Source, "Return type/conversion is inconsistent.");
                        break;
                    // Both branches are validated as blocks, and each drops its own declarations
                    // on exit.
                    case BoundIf conditional:
                        ValidateExpression(conditional.Condition, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateBlock(conditional.Then, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateBlock(conditional.Else, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        break;
                    // The loop id is active only while the body is validated and is removed
                    // afterwards. A later sibling loop may reuse the id, but a nested loop with
                    // the same id is reported.
                    case BoundWhile loop:
                        ValidateExpression(loop.Condition, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!loops.Add(loop.LoopId)) Add(loop.Source, "Duplicate loop identity.");
                        ValidateBlock(loop.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        loops.Remove(loop.LoopId);
                        break;
                    // An Infinite do loop must have no condition, and every other kind must have
                    // one.
                    case BoundDoLoop loop:
                        if (!Enum.IsDefined(loop.Kind) || (loop.Kind == DoLoopKind.Infinite) != (loop.Condition is null)) Add(loop.Source, "Do loop kind/condition is inconsistent.");
                        if (loop.Condition is not null) ValidateExpression(loop.Condition, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!loops.Add(loop.LoopId)) Add(loop.Source, "Duplicate loop identity.");
                        ValidateBlock(loop.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        loops.Remove(loop.LoopId);
                        break;
                    // Bounds and step are validated before the loop variable is declared, so they
                    // cannot read it. The variable is declared in the enclosing block's scope, so
                    // it is removed explicitly after the body; otherwise it would stay visible to
                    // later statements in the same block.
                    case BoundFor loop:
                        ValidateExpression(loop.Start, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateExpression(loop.End, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (loop.Step is not null) ValidateExpression(loop.Step, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (!loop.Variable.Type.IsNumeric || !loop.Start.Type.IsNumeric || !loop.End.Type.IsNumeric ||
                            !Compatible(loop.Start.Type, loop.Variable.Type) || !Compatible(loop.End.Type, loop.Variable.Type) ||
                            loop.Step is not null && (!loop.Step.Type.IsNumeric || !Compatible(loop.Step.Type, loop.Variable.Type)))
                            Add(loop.Source, "For bound/step conversions are inconsistent.");
                        Declare(loop.Variable, symbols, identities, genericScope);
                        if (!loops.Add(loop.LoopId)) Add(loop.Source, "Duplicate loop identity.");
                        ValidateBlock(loop.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        loops.Remove(loop.LoopId);
                        symbols.Remove(loop.Variable.Id);
                        break;
                    // A jump must target a loop whose body is being validated right now.
                    case BoundLoopJump jump:
                        ValidateTransferOrigin(jump.TransferOrigin, jump.Source, ref transferOrigins);
                        if (!loops.Contains(jump.LoopId)) Add(jump.Source, "Control transfer targets an inactive loop.");
                        break;
                    // A counted-array strategy needs an array or an Object collection, while a
                    // runtime iterator accepts any collection type here. The loop variable is
                    // scoped like a For variable.
                    case BoundForEach loop:
                        ValidateExpression(loop.Collection, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (loop.Strategy is not (ForEachStrategy.CountedArray or ForEachStrategy.RuntimeIterator) ||
                            loop.Strategy == ForEachStrategy.CountedArray && !loop.Collection.Type.IsArray && loop.Collection.Type != BoundValueType.Object)
                            Add(loop.Source, "Iteration strategy/collection type is inconsistent.");
                        Declare(loop.Variable, symbols, identities, genericScope);
                        if (!loops.Add(loop.LoopId)) Add(loop.Source, "Duplicate loop identity.");
                        ValidateBlock(loop.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        loops.Remove(loop.LoopId);
                        symbols.Remove(loop.Variable.Id);
                        break;
                    // A thrown value is validated as an expression; its type is not checked here.
                    case BoundThrow thrown:
                        ValidateExpression(thrown.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        break;
                    // The body, each catch handler with its own variable, and the Finally block
                    // are validated first, then the emitted copies of Finally. Because identities
                    // only grows, a local declared inside a copy must carry a different Id from
                    // its counterpart in the original Finally block, or Declare reports a
                    // duplicate.
                    case BoundTry protectedRegion:
                        ValidateBlock(protectedRegion.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (protectedRegion.Catches.IsDefault) { Add(protectedRegion.Source, "Bound catch collection is incomplete."); break; }
                        foreach (BoundCatch handler in protectedRegion.Catches)
                        {
                            // The catch variable's type name must equal the caught type name
                            // exactly, and its type must be a reference type.
                            if (handler.Variable.Type.Name != handler.TypeName || !handler.Variable.Type.IsReference) Add(protectedRegion.Source, "Catch storage/type is inconsistent.");
                            Declare(handler.Variable, symbols, identities, genericScope);
                            ValidateBlock(handler.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                            symbols.Remove(handler.Variable.Id);
                        }
                        ValidateBlock(protectedRegion.Finally, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (protectedRegion.CatchFinallyBodies.IsDefault || protectedRegion.TransferFinallyBodies.IsDefault) { Add(protectedRegion.Source, "Finally emission copies are incomplete."); break; }
                        // Catch copies are optional, but when present there must be exactly one
                        // per catch.
                        if (!protectedRegion.CatchFinallyBodies.IsEmpty && protectedRegion.CatchFinallyBodies.Length != protectedRegion.Catches.Length) Add(protectedRegion.Source, "Catch/Finally emission copies are inconsistent.");
                        foreach (BoundBlock finalizer in protectedRegion.CatchFinallyBodies) ValidateBlock(finalizer, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (protectedRegion.UnhandledFinally is not null) ValidateBlock(protectedRegion.UnhandledFinally, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        // Transfer copies within one try need distinct positive origins. Each
                        // origin is also recorded in finallyOrigins, so Validate can later confirm
                        // that a matching return or loop jump exists.
                        HashSet<int> cleanupOrigins = [];
                        foreach (BoundTransferFinally cleanup in protectedRegion.TransferFinallyBodies)
                        {
                            if (cleanup.TransferOrigin <= 0 || !cleanupOrigins.Add(cleanup.TransferOrigin)) Add(protectedRegion.Source, "Duplicate or invalid Finally transfer origin.");
                            finallyOrigins.Add((cleanup.TransferOrigin, protectedRegion.Source)); ValidateBlock(cleanup.Body, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        }
                        break;
                    // Any statement kind not listed above is reported.
                    default: Add(statement.Source, "Unknown bound statement."); break;
                }
            }
            // Variables declared in an inner block or loop are not visible after
            // the block; forgetting them preserves definite checked assignment.
            foreach (string id in symbols.Keys.Where(key => !before.Contains(key)).ToArray()) symbols.Remove(id);
        }
        // Validates one expression and its operands. Each node first has its source and type
        // checked against the generic scope. An unchecked expression must be typed Object, and the
        // type must be primitive, reference, Void or Nothing. A class type must be a source class
        // or a plugin. These checks run before the depth limit, so even an over-deep node is
        // checked itself. callArgument is true only for nodes passed directly as call,
        // constructor, event or bound indexer arguments, and only BoundReferenceArgument reads it.
        void ValidateExpression(BoundExpression expression, int depth, BoundMethod method, Dictionary<string, BoundSymbol> symbols,
            HashSet<string> identities, HashSet<string> loops, HashSet<int> transferOrigins, IReadOnlySet<string> genericScope,
            Stack<(BoundValueType, BoundValueType)> compoundTypes, List<(int, BoundSourcePoint)> finallyOrigins, bool callArgument = false)
        {
            ValidateSource(expression.Source);
            ValidateType(expression.Type, expression.Source, genericScope);
            if (expression.HasUncheckedType && expression.Type != BoundValueType.Object)
                Add(expression.Source, "Unchecked expression must retain Object storage.");
            if (depth > 256) { Add(expression.Source, "Bound expression nesting limit exceeded."); return; }
            if (!expression.Type.IsPrimitive && !expression.Type.IsReference && expression.Type != BoundValueType.Void && expression.Type != BoundValueType.Nothing)
                Add(expression.Source, "Unsupported bound value type.");
            if (expression.Type.IsClass && !classes.Contains(expression.Type.Name) && !IsPluginType(expression.Type.Name)) Add(expression.Source, "Unknown bound class value type.");
            switch (expression)
            {
                // The target is validated before the types are pushed, so a compound read inside
                // the target belongs to an outer compound assignment. The operation and the write
                // then see this entry on top of the stack. The finally block pops it even if
                // validation throws, which keeps the stack balanced for nested compounds.
                case BoundCompoundAssignment compound:
                    ValidateExpression(compound.Target, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!CompoundTargetsMatch(compound.Target, compound.Write)) Add(compound.Source, "Compound read/write targets are inconsistent.");
                    compoundTypes.Push((compound.Target.Type, compound.Operation.Type));
                    try
                    {
                        ValidateExpression(compound.Operation, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateExpression(compound.Write, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    }
                    finally { compoundTypes.Pop(); }
                    break;
                // A compound read must sit inside an enclosing compound assignment and have that
                // assignment's target type; for an Integer target, the read must be Integer.
                case BoundCompoundRead read:
                    if (compoundTypes.Count == 0 || !BoundGenericTypes.Same(read.Type, compoundTypes.Peek().Item1)) Add(read.Source, "Compound read is outside its checked operation.");
                    break;
                // Likewise, a compound result must have the innermost operation's type.
                case BoundCompoundResult result:
                    if (compoundTypes.Count == 0 || !BoundGenericTypes.Same(result.Type, compoundTypes.Peek().Item2)) Add(result.Source, "Compound result is outside its checked operation.");
                    break;
                case BoundLiteral literal:
                    if (!BoundValueSemantics.IsLiteral(literal)) Add(literal.Source, "Literal representation/type is inconsistent.");
                    break;
                // A read must name storage in the live scope or in the global list.
                case BoundRead read:
                    if (!IsCurrentStorage(read.Symbol, symbols)) Add(read.Source, "Read targets undeclared or stale storage.");
                    break;
                // The target must be a closure method whose capture count matches. All its lexical
                // type parameters must be method or lexical type parameters of the current method.
                // Its edges must contain -2 exactly when the closure has a receiver. Only when all
                // this holds are the captures compared pairwise. Each capture must be live and
                // local, and must equal the target's capture at the same position once IsByRef is
                // cleared, so capture order matters.
                case BoundClosure closure:
                    if (closure.Receiver is not null) ValidateExpression(closure.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (closure.Captures.IsDefault || !methods.TryGetValue(closure.MethodId, out BoundMethod? captureTarget) || captureTarget.Kind != BoundMethodKind.Closure || captureTarget.Captures.IsDefault || captureTarget.LexicalTypeParameters.IsDefault ||
                        captureTarget.Captures.Length != closure.Captures.Length || captureTarget.LexicalTypeParameters.Any(parameter => !IsMethodTypeParameter(method, parameter)) ||
                        captureTarget.ClosureEdges.IsDefault ||
                        (closure.Receiver is not null) != captureTarget.ClosureEdges.Contains(-2))
                        Add(closure.Source, "Closure target or capture slots are inconsistent.");
                    else for (int index = 0; index < closure.Captures.Length; index++)
                        if (!IsCurrentStorage(closure.Captures[index], symbols) || closure.Captures[index].IsGlobal || closure.Captures[index] with { IsByRef = false } != captureTarget.Captures[index])
                            Add(closure.Source, "Closure capture order or storage identity is stale.");
                    break;
                case BoundNativeCallableRead read:
                    if (string.IsNullOrWhiteSpace(read.Name)) Add(read.Source, "Native callee name is missing.");
                    break;
                case BoundMemberCallableRead read:
                    ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (string.IsNullOrEmpty(read.Name) || !(read.Receiver.Type.IsReference || read.Receiver.Type.IsPrimitive)) Add(read.Source, "Member callable receiver/name is incomplete.");
                    break;
                // The callee is validated first, then at most 255 arguments as call arguments.
                // Explicit generic arguments must be in scope and, when given, must match the
                // local target's count.
                case BoundCallableCall call:
                    ValidateExpression(call.Callee, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (call.Arguments.IsDefault || call.Arguments.Length > 255) Add(call.Source, "Callable argument vector is incomplete or exceeds the language limit.");
                    else foreach (BoundExpression argument in call.Arguments) ValidateExpression(argument, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, true);
                    BoundMethod? localTarget = call.LocalMethodId is null ? null : methods.GetValueOrDefault(call.LocalMethodId);
                    if (call.GenericTypeArguments.IsDefault) Add(call.Source, "Local generic arguments are incomplete.");
                    else
                    {
                        foreach (BoundValueType argument in call.GenericTypeArguments) ValidateType(argument, call.Source, genericScope);
                        if (localTarget is not null && !call.GenericTypeArguments.IsEmpty && call.GenericTypeArguments.Length != localTarget.TypeParameters.Length)
                            Add(call.Source, "Local generic call signature is inconsistent.");
                    }
                    // A local method id must name a closure and equal the callee read's symbol Id
                    // followed by "/closure". A callee read of symbol "f" pairs with "f/closure".
                    if (call.LocalMethodId is not null && (localTarget?.Kind != BoundMethodKind.Closure || call.Callee is not BoundRead calleeRead || call.LocalMethodId != calleeRead.Symbol.Id + "/closure"))
                        Add(call.Source, "Local callable identity is stale or missing.");
                    // An indirect callee must be typed Object. A ByRef argument is allowed only at
                    // a position where the local target declares a ByRef parameter, so without a
                    // local target no reference argument is allowed.
                    if (call.Callee.Type != BoundValueType.Object || call.Arguments.IsDefault || call.Arguments.Where((argument, index) => argument is BoundReferenceArgument &&
                            (localTarget is null || index >= localTarget.Parameters.Length || !localTarget.Parameters[index].IsByRef)).Any())
                        Add(call.Source, "Indirect callable arguments require raw value entry.");
                    break;
                case BoundGlobalCallableRead read:
                    if (string.IsNullOrWhiteSpace(read.Name)) Add(read.Source, "Source callee name is missing.");
                    break;
                // Checks a ByRef argument by building a synthetic write of a default value into
                // the same storage and validating it as an ordinary assignment. Read-only
                // variables, read-only properties and mismatched setters then fail through the
                // usual rules. Only variables can be lowered, plus shared or property storage
                // reached through a BoundReceiver or class value, and fields reached through a
                // BoundReceiver. A missing SetterRuntimeName becomes an empty string, which never
                // equals a declared setter name, since class validation requires those to be
                // non-empty. The synthetic node is discarded after checking.
                case BoundReferenceArgument reference:
                    ValidateExpression(reference.Target, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    BoundExpression? lowered = reference.Target switch
                    {
                        BoundRead read => new BoundAssign(read.Symbol, DefaultRead(read.Type, reference.Source), reference.Source),
                        BoundSharedRead read when read.Receiver is BoundReceiver or BoundClassValue =>
                            new BoundSharedAssign(read.Receiver, read.DeclaringType, read.Name, DefaultRead(read.Type, reference.Source), reference.Source),
                        BoundPropertyRead read when read.Receiver is BoundReceiver or BoundClassValue =>
                            new BoundPropertyAssign(read.Receiver, read.DeclaringType, read.Name, reference.SetterRuntimeName ?? "", DefaultRead(read.Type, reference.Source), reference.Source),
                        BoundFieldRead read when read.Receiver is BoundReceiver =>
                            new BoundFieldAssign(read.Receiver, read.Name, DefaultRead(read.Type, reference.Source), reference.Source),
                        _ => null
                    };
                    if (lowered is null || !callArgument) Add(reference.Source, "ByRef argument requires checked mutable variable storage in a call.");
                    else ValidateExpression(lowered, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    break;
                // The value is validated first. The target must be live and not read-only, and
                // must accept the value through Conversion.
                case BoundAssign assign:
                    ValidateExpression(assign.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!IsCurrentStorage(assign.Symbol, symbols) || assign.Symbol.IsReadonly || !Conversion(assign.Value, assign.Symbol.Type))
                        Add(assign.Source, "Assignment targets undeclared storage or has a missing conversion.");
                    break;
                // The target type name must be Integer, Double or Decimal, and the node keeps its
                // operand's type. Either the operand is an unchecked Object, with any of the three
                // targets, or it is an Integer widened to Integer. An Integer operand with target
                // Double is reported.
                case BoundIntegralWidening widening:
                    ValidateExpression(widening.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (widening.TargetType is not ("Integer" or "Double" or "Decimal") ||
                        widening.Type != widening.Operand.Type ||
                        !(widening.Type == BoundValueType.Object && widening.Operand.HasUncheckedType) &&
                        !(widening.Type == BoundValueType.Integer && widening.TargetType == "Integer"))
                        Add(widening.Source, "Integral widening requires an unchecked operand or an Integer expression and a numeric destination.");
                    break;
                // The target type name must equal the result type's name, ignoring case. The
                // operand must already have that type unless its type is unchecked. A runtime type
                // parameter target must be a method or lexical type parameter.
                case BoundRuntimeTypeCheck check:
                    ValidateExpression(check.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (string.IsNullOrEmpty(check.TargetType) || !check.TargetType.Equals(check.Type.Name, StringComparison.OrdinalIgnoreCase) ||
                        check.Operand.Type != check.Type && !check.Operand.HasUncheckedType)
                        Add(check.Source, "Runtime type check target is stale or inconsistent.");
                    if (check.IsRuntimeTypeParameter && !IsMethodTypeParameter(method, check.TargetType)) Add(check.Source, "Runtime type check parameter is unavailable.");
                    break;
                // Await is allowed only in async methods; its operand type is not checked here.
                case BoundAwait await:
                    ValidateExpression(await.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!method.IsAsync) Add(await.Source, "Await requires an async method.");
                    break;
                case BoundDiscard discard:
                    ValidateExpression(discard.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    break;
                // Each element must convert to the declared element type, with Integer widening
                // allowed. An untyped element type accepts any element.
                case BoundArrayLiteral array:
                    if (!array.Type.IsArray || array.Elements.IsDefault) { Add(array.Source, "Array literal metadata/elements are incomplete."); break; }
                    foreach (BoundExpression element in array.Elements)
                    {
                        ValidateExpression(element, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (array.Type.ElementType is not null && !StorageConversion(element, array.Type.ElementType))
                            Add(array.Source, "Array element type is inconsistent.");
                    }
                    break;
                // The count must be exactly Integer. Without a fill value, an element type that is
                // a type parameter must be a method or lexical one. A fill value must convert to
                // the element type.
                case BoundArrayCreate array:
                    ValidateExpression(array.Count, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (array.Fill is not null) ValidateExpression(array.Fill, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (array.Fill is null && array.Type.ElementType is { IsTypeParameter: true } elementType && !IsMethodTypeParameter(method, elementType.Name))
                        Add(array.Source, "Runtime array default parameter is unavailable.");
                    if (!array.Type.IsArray || array.Count.Type != BoundValueType.Integer || array.Fill is not null && array.Type.ElementType is not null && !Conversion(array.Fill, array.Type.ElementType))
                        Add(array.Source, "Array construction count/fill/type is inconsistent.");
                    break;
                // Key and value types must be both present or both absent. Entries are
                // type-checked only when both are present, using widening conversions.
                case BoundDictionaryLiteral dictionary:
                    if (!dictionary.Type.IsDictionary || dictionary.Entries.IsDefault || (dictionary.Type.KeyType is null) != (dictionary.Type.ValueType is null)) { Add(dictionary.Source, "Dictionary literal metadata/entries are incomplete."); break; }
                    foreach ((BoundExpression key, BoundExpression value) in dictionary.Entries)
                    {
                        ValidateExpression(key, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        ValidateExpression(value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                        if (dictionary.Type.KeyType is not null && (!StorageConversion(key, dictionary.Type.KeyType) || !StorageConversion(value, dictionary.Type.ValueType!)))
                            Add(dictionary.Source, "Dictionary entry type is inconsistent.");
                    }
                    break;
                // Indices count as call arguments only when an indexer binding exists, so ByRef
                // indices are accepted only for bound indexers. The built-in collection rules and
                // then the bound indexer rules are applied.
                case BoundIndexRead index:
                    ValidateExpression(index.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!index.Indices.IsDefault) foreach (BoundExpression value in index.Indices) ValidateExpression(value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, index.Binding is not null);
                    ValidateIndexExpression(index.Receiver, index.Indices, index.Type, false, index.Source);
                    ValidateIndexer(index.Receiver, index.Indices, index.Type, index.Binding, false, index.Source);
                    break;
                // The value is validated after the indices. For a bound indexer it is appended to
                // the indices as the setter's last argument, so x(i) = v checks the target with
                // arguments [i, v].
                case BoundIndexAssign index:
                    ValidateExpression(index.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!index.Indices.IsDefault) foreach (BoundExpression value in index.Indices) ValidateExpression(value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, index.Binding is not null);
                    ValidateExpression(index.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, index.Binding is not null);
                    ValidateIndexExpression(index.Receiver, index.Indices, index.Value.Type, true, index.Source, index.Value.HasUncheckedType);
                    // A default Indices array has already been reported by
                    // ValidateIndexExpression, so the indexer check is skipped instead of
                    // spreading it.
                    if (!index.Indices.IsDefault)
                        ValidateIndexer(index.Receiver, [.. index.Indices, index.Value], index.Type, index.Binding, true, index.Source);
                    break;
                // Only the destination kind is checked; an operand of any type may be converted.
                case BoundConversion conversion:
                    ValidateExpression(conversion.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!conversion.Type.IsPrimitive && !conversion.Type.IsReference) Add(conversion.Source, "Unsupported conversion.");
                    break;
                // Dynamic member access is allowed only on an Object receiver, and the value
                // assigned through it is not type-checked.
                case BoundDynamicPropertyRead read:
                    ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (read.Receiver.Type != BoundValueType.Object || string.IsNullOrEmpty(read.Name)) Add(read.Source, "Dynamic property receiver/name is inconsistent.");
                    break;
                case BoundDynamicPropertyAssign assign:
                    ValidateExpression(assign.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(assign.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (assign.Receiver.Type != BoundValueType.Object || string.IsNullOrEmpty(assign.Name)) Add(assign.Source, "Dynamic property receiver/name is inconsistent.");
                    break;
                // Minus on an Object, class or type-parameter operand must yield Object. Minus on
                // a numeric, Currency, Decimal or Duration operand keeps the operand's type. Minus
                // on Vector2 or Matrix yields the same type or Object. Not needs only a Boolean
                // result and checks no operand type. Any other operator is reported.
                case BoundUnary unary:
                    ValidateExpression(unary.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    bool unarySupported =
                        unary.Operator == TokenType.Minus && (unary.Operand.Type == BoundValueType.Object ||
                            unary.Operand.Type.IsClass || unary.Operand.Type.IsTypeParameter) &&
                            unary.Type == BoundValueType.Object ||
                        unary.Operator == TokenType.Minus &&
                            (unary.Operand.Type.IsNumeric || unary.Operand.Type == BoundValueType.Currency ||
                             unary.Operand.Type == BoundValueType.Decimal || unary.Operand.Type == BoundValueType.Duration)
                            && unary.Type == unary.Operand.Type ||
                        unary.Operator == TokenType.Minus && unary.Operand.Type.Name is "Vector2" or "Matrix" &&
                            (unary.Type == unary.Operand.Type || unary.Type == BoundValueType.Object) ||
                        unary.Operator == TokenType.Not && unary.Type == BoundValueType.Boolean;
                    if (!unarySupported) Add(unary.Source, "Unary operator/type is inconsistent.");
                    break;
                // Operator and operand typing rules for binary expressions are decided by
                // BoundValueSemantics.
                case BoundBinary binary:
                    ValidateExpression(binary.Left, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(binary.Right, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!BoundValueSemantics.IsBinarySupported(binary.Operator, binary.Left.Type, binary.Right.Type, binary.Type)) Add(binary.Source, "Binary operator/type is inconsistent.");
                    break;
                // Operand types are not checked here; the operator must only be And, Or or Xor.
                case BoundLogical logical:
                    ValidateExpression(logical.Left, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(logical.Right, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (logical.Operator is not (TokenType.And or TokenType.Or or TokenType.Xor)) Add(logical.Source, "Unknown bound logical operator.");
                    break;
                // Both branches must fit the result type under Compatible, so an unchecked branch
                // gets no Object allowance here.
                case BoundConditional conditional:
                    ValidateExpression(conditional.Condition, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(conditional.Then, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(conditional.Else, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!Compatible(conditional.Then.Type, conditional.Type) || !Compatible(conditional.Else.Type, conditional.Type)) Add(conditional.Source, "Conditional branch conversion is missing.");
                    break;
                // Generic arguments are checked first, and any type parameter among them must
                // belong to the method or its lexical scope, even if the class declares it. Then
                // the receiver and the arguments are validated, the arguments as call arguments,
                // before the kind-specific checks. A default generic argument array or argument
                // array stops this case at once.
                case BoundCall call:
                    if (call.GenericTypeArguments.IsDefault) { Add(call.Source, "Generic call arguments are incomplete."); break; }
                    foreach (BoundValueType argument in call.GenericTypeArguments)
                    {
                        ValidateType(argument, call.Source, genericScope);
                        if (argument.IsTypeParameter && !method.TypeParameters.Contains(argument.Name, StringComparer.OrdinalIgnoreCase) && !method.LexicalTypeParameters.Contains(argument.Name, StringComparer.OrdinalIgnoreCase))
                            Add(call.Source, "Runtime call type parameter is unavailable.");
                    }
                    if (call.Arguments.IsDefault) { Add(call.Source, "Bound arguments are incomplete."); break; }
                    if (call.Receiver is not null)
                        ValidateExpression(call.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    foreach (BoundExpression argument in call.Arguments) ValidateExpression(argument, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, true);
                    // The listed call kinds always take a receiver and all other kinds never do.
                    // SourceCallable uses its global callable read as the receiver, a native shared
                    // call its declaring class.
                    if (string.IsNullOrEmpty(call.Target) || !Enum.IsDefined(call.Kind) ||
                        (call.Kind is BoundCallKind.SourceCallable or BoundCallKind.SourceClass or BoundCallKind.Runtime or BoundCallKind.BuiltinConstructor or BoundCallKind.Generated or BoundCallKind.GeneratedSuper or BoundCallKind.GeneratedShared or BoundCallKind.GeneratedInstance
                            or BoundCallKind.NativeInstance or BoundCallKind.NativeShared or BoundCallKind.RuntimeMember or BoundCallKind.RuntimeSuperMember or BoundCallKind.SourceSuper or BoundCallKind.SourceMember) != (call.Receiver is not null))
                        Add(call.Source, "Call dispatch/receiver is incomplete.");
                    // Source class calls and generated super calls need a declaring type that is
                    // known or is a source class, a receiver, and no constraint signature.
                    if (call.Kind is BoundCallKind.SourceClass or BoundCallKind.GeneratedSuper &&
                        (string.IsNullOrEmpty(call.DeclaringType) || !(IsKnownType(call.DeclaringType) ||
                            programme.Classes.Any(type => type.Name.Equals(call.DeclaringType, StringComparison.OrdinalIgnoreCase))) || call.Receiver is null || call.ConstraintSignature is not null))
                        Add(call.Source, "Runtime source member identity is incomplete.");
                    // The global callable read used as receiver must have a name equal to Target
                    // exactly.
                    if (call.Kind == BoundCallKind.SourceCallable &&
                        (call.Receiver is not BoundGlobalCallableRead globalRead || globalRead.Name != call.Target || call.DeclaringType is not null || call.ConstraintSignature is not null))
                        Add(call.Source, "Source global call binding is inconsistent.");
                    // A source signature id is allowed only on global source calls. It must name a
                    // Global method whose return type matches and whose runtime name agrees with
                    // Target up to the first '/', ignoring case. That method's parameters must
                    // accept the arguments without a receiver. For example, runtime name "Sum/x"
                    // agrees with Target "Sum".
                    if (call.SourceSignatureId is not null &&
                        (call.Kind != BoundCallKind.SourceCallable || !methods.TryGetValue(call.SourceSignatureId, out BoundMethod? sourceTarget) ||
                         sourceTarget.Kind != BoundMethodKind.Global || !CallReturns(sourceTarget, call) ||
                         !sourceTarget.RuntimeName.Split('/')[0].Equals(call.Target.Split('/')[0], StringComparison.OrdinalIgnoreCase) ||
                        !MatchesSignature(sourceTarget, call.Arguments, null, call.GenericTypeArguments)))
                        Add(call.Source, "Source global signature is stale or missing.");
                    // Exact argument passing needs a resolved signature whose parameter list is
                    // non-empty and ends in a ParamArray. It also needs no generic arguments and
                    // no ByRef parameter, and at least one argument per parameter before the
                    // ParamArray.
                    if (call.SourceArgumentsAreExact &&
                        (call.SourceSignatureId is null || !methods.TryGetValue(call.SourceSignatureId, out BoundMethod? paramArrayTarget) ||
                            paramArrayTarget.Parameters.IsDefaultOrEmpty || !paramArrayTarget.HasParamArray ||
                            !call.GenericTypeArguments.IsEmpty || paramArrayTarget.Parameters.Any(parameter => parameter.IsByRef) ||
                            call.Arguments.Length < paramArrayTarget.Parameters.Length - 1))
                        Add(call.Source, "Exact source arguments require checked ParamArray packing.");
                    // A runtime call dispatches on an Object receiver and carries no static
                    // declaring type or constraint.
                    if (call.Kind == BoundCallKind.Runtime &&
                        (call.Receiver?.Type != BoundValueType.Object || call.DeclaringType is not null || call.ConstraintSignature is not null))
                        Add(call.Source, "Dynamic call receiver/binding is inconsistent.");
                    // The declaring type must pass IsCallable, and the target must be named
                    // "Constructor". Both the receiver and the result must descend from the
                    // declaring type.
                    if (call.Kind == BoundCallKind.BuiltinConstructor &&
                        (!IsCallable(call.DeclaringType!) || call.Target != "Constructor" ||
                         call.Receiver is null || !IsCompatibleBase(call.Receiver.Type.Name, call.DeclaringType!) ||
                         !IsCompatibleBase(call.Type.Name, call.DeclaringType!) ||
                         !call.GenericTypeArguments.IsEmpty ||
                         call.ConstraintSignature is not null))
                        Add(call.Source, "Built-in constructor target/receiver is inconsistent.");
                    // For these kinds Target is a method id, so the target is looked up directly.
                    // Its return type and signature are checked against the receiver's type.
                    if (call.Kind is BoundCallKind.Generated or BoundCallKind.GeneratedSuper)
                    {
                        if (!methods.TryGetValue(call.Target, out BoundMethod? generatedTarget) || !CallReturns(generatedTarget, call) || !MatchesSignature(generatedTarget, call.Arguments, call.Receiver?.Type, call.GenericTypeArguments))
                            Add(call.Source, "Generated target/signature is stale or missing.");
                    }
                    // The shared method is found on the declaring type or its nearest source
                    // ancestor. The receiver must be a class value, and no receiver type is used
                    // for substitution.
                    if (call.Kind == BoundCallKind.GeneratedShared)
                    {
                        BoundMethod? sharedTarget = NativeBase(call.DeclaringType!, call.Target, BoundMethodKind.Shared);
                        if (call.Receiver is not BoundClassValue || sharedTarget is null || !CallReturns(sharedTarget, call) || !MatchesSignature(sharedTarget, call.Arguments, null, call.GenericTypeArguments))
                            Add(call.Source, "Shared target/signature is stale or missing.");
                    }
                    // A constraint signature describes a call through a type-parameter receiver.
                    // It is valid only for generated instance calls whose receiver type is that
                    // parameter, named as the declaring type, and whose return type matches the
                    // call's. The case ends here either way, skipping the virtual target lookup
                    // below.
                    if (call.ConstraintSignature is { } constraint)
                    {
                        if (call.Kind != BoundCallKind.GeneratedInstance || call.Receiver?.Type.IsTypeParameter != true ||
                            call.DeclaringType != call.Receiver.Type.Name || !BoundGenericTypes.Same(constraint.ReturnType, call.Type) || constraint.Parameters.IsDefault)
                        { Add(call.Source, "Constraint call signature/receiver is inconsistent."); break; }
                        ValidateType(constraint.ReturnType, call.Source, genericScope);
                        // A trailing ParamArray parameter is not required. No earlier parameter
                        // may be a ParamArray, and a trailing one must be an array that is not
                        // passed ByRef.
                        int required = constraint.Parameters.Length - (constraint.Parameters.LastOrDefault()?.IsParamArray == true ? 1 : 0);
                        if (constraint.Parameters.Take(required).Any(parameter => parameter.IsParamArray) ||
                            required < constraint.Parameters.Length &&
                            (!constraint.Parameters[^1].Type.IsArray || constraint.Parameters[^1].IsByRef))
                            Add(call.Source, "Constraint ParamArray metadata is inconsistent.");
                        // Arguments must cover every parameter that is neither optional nor a
                        // ParamArray. They may exceed the parameter count only when a ParamArray
                        // exists.
                        if (call.Arguments.Length < constraint.Parameters.Count(parameter => !parameter.IsOptional && !parameter.IsParamArray) ||
                            call.Arguments.Length > constraint.Parameters.Length && required == constraint.Parameters.Length)
                            Add(call.Source, "Constraint call argument count is inconsistent.");
                        foreach (BoundCallParameter parameter in constraint.Parameters) ValidateType(parameter.Type, call.Source, genericScope);
                        // Arguments past the last parameter reuse it. With parameters a: Integer
                        // and a ParamArray rest of String, required is 1. Arguments [1, "x", "y"]
                        // then check index 0 against Integer, and indices 1 and 2 against rest's
                        // element type String.
                        for (int argument = 0; argument < call.Arguments.Length && constraint.Parameters.Length > 0; argument++)
                        {
                            var parameter = constraint.Parameters[Math.Min(argument, constraint.Parameters.Length - 1)];
                            BoundValueType? expected = argument < required ? parameter.Type : parameter.Type.ElementType;
                            if (expected is null || parameter.IsByRef != call.Arguments[argument] is BoundReferenceArgument ||
                                !Compatible(call.Arguments[argument] is BoundReferenceArgument r ? r.Target.Type : call.Arguments[argument].Type, expected))
                                Add(call.Source, "Constraint call argument type is inconsistent.");
                        }
                        break;
                    }
                    // A generated instance call on a concrete class must resolve, through
                    // NativeBase, to an instance method on the declaring type or a source
                    // ancestor. Interface and abstract declaring types skip this lookup.
                    if (call.Kind == BoundCallKind.GeneratedInstance && !programme.Classes.Any(type => (type.IsInterface || type.IsAbstract) && type.Name == call.DeclaringType))
                    {
                        BoundMethod? target = NativeBase(call.DeclaringType!, call.Target, BoundMethodKind.Instance);
                        if (target is null || !CallReturns(target, call) || !MatchesSignature(target, call.Arguments, call.Receiver?.Type, call.GenericTypeArguments))
                            Add(call.Source, "Virtual target/signature is stale or missing.");
                    }
                    break;
                // Only a non-empty target name is required. A runtime type parameter target must
                // belong to the method.
                case BoundTypeTest check:
                    ValidateExpression(check.Operand, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (string.IsNullOrEmpty(check.TargetType)) Add(check.Source, "Type-test target is incomplete.");
                    if (check.IsRuntimeTypeParameter && !IsMethodTypeParameter(method, check.TargetType)) Add(check.Source, "Type-test parameter is unavailable.");
                    break;
                case BoundNativeProperty read:
                    if (read.Receiver is not null) ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    // The receiver may be null; the declaring type and name must both be
                    // non-empty.
                    if (string.IsNullOrEmpty(read.DeclaringType) || string.IsNullOrEmpty(read.Name)) Add(read.Source, "Native property target is incomplete.");
                    break;
                // Arguments are validated as call arguments, and then one constructor rule
                // applies, chosen in this order: a runtime constructor base, a native constructor,
                // a HashSet without a native target, a source class, or an exception.
                case BoundNew create:
                    if (create.Arguments.IsDefault) { Add(create.Source, "Constructor arguments are incomplete."); break; }
                    if (create.Type.IsTypeParameter && !IsMethodTypeParameter(method, create.ClassName))
                        Add(create.Source, "Runtime constructor parameter is unavailable.");
                    foreach (BoundExpression argument in create.Arguments) ValidateExpression(argument, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins, true);
                    if (create.Type.Name != create.ClassName || !create.Type.IsReference) Add(create.Source, "Constructor type is inconsistent.");
                    // Construction through a runtime base uses the plain "Constructor" name and is
                    // never native. It requires a callable base that the class descends from.
                    if (create.RuntimeConstructorBase is not null)
                    {
                        if (create.IsNativeConstructor || create.ConstructorName != "Constructor" ||
                            !IsCallable(create.RuntimeConstructorBase) ||
                            !IsCompatibleBase(create.ClassName, create.RuntimeConstructorBase))
                            Add(create.Source, "Runtime constructor base is inconsistent.");
                    }
                    else if (create.IsNativeConstructor)
                    {
                        // Three native types are checked by fixed shapes, all under the name
                        // "Constructor". CriticalSection takes no arguments,
                        // CancellationTokenSource takes none or one Duration, and Semaphore takes
                        // exactly one Integer.
                        if (create.Type.Name == "CriticalSection")
                        {
                            if (create.ConstructorName != "Constructor" || !create.Arguments.IsEmpty)
                                Add(create.Source, "CriticalSection constructor signature is inconsistent.");
                        }
                        else if (create.Type.Name == "CancellationTokenSource")
                        {
                            if (create.ConstructorName != "Constructor" || create.Arguments.Length > 1 ||
                                create.Arguments.Length == 1 && create.Arguments[0].Type != BoundValueType.Duration)
                                Add(create.Source, "CancellationTokenSource constructor signature is inconsistent.");
                        }
                        else if (create.Type.Name == "Semaphore")
                        {
                            if (create.ConstructorName != "Constructor" || create.Arguments.Length != 1 ||
                                create.Arguments[0].Type != BoundValueType.Integer)
                                Add(create.Source, "Semaphore constructor signature is inconsistent.");
                        }
                        else if (CompiledNativeCatalogue.Contains(create.ClassName) || IsPluginType(create.ClassName))
                        {
                            // The && binds before ?:, so only a zero-argument call on a type with
                            // a default-only constructor is checked by name alone. Every other
                            // construction must match some catalogue member through
                            // NativeConstructorMatches.
                            if (create.Arguments.Length == 0 && CompiledNativeCatalogue.HasDefaultOnlyConstructor(create.ClassName)
                                    ? create.ConstructorName != "Constructor"
                                    : !programme.MethodCatalog!.GetMembers(create.ClassName).Any(candidate => NativeConstructorMatches(candidate, create)))
                                Add(create.Source, "Native constructor target/signature is inconsistent.");
                        }
                        else if (create.Type.IsHashSet && create.ConstructorName == "Constructor" &&
                                 create.Arguments.Length <= 2 &&
                                 (create.Arguments.Length == 0 ||
                                  create.Arguments[0].Type == BoundValueType.Integer ||
                                  create.Arguments[0].Type == BoundValueType.Boolean) &&
                                 (create.Arguments.Length != 2 ||
                                  create.Arguments[0].Type == BoundValueType.Integer &&
                                  create.Arguments[1].Type == BoundValueType.Boolean)) { }
                        else Add(create.Source, "Native constructor target/signature is inconsistent.");
                    }
                    else if (create.Type.IsHashSet)
                        Add(create.Source, "HashSet construction requires a native target.");
                    else if (create.Type.IsClass)
                    {
                        // Looks for a constructor named ConstructorName on the class or a source
                        // ancestor, and if one is found its signature must accept the arguments.
                        // If none is found, the name must be plain "Constructor". Then either
                        // there are no arguments, or some constructor declared on the class or an
                        // ancestor, collected in defaultOnly, accepts them.
                        BoundMethod? target = NativeBase(create.ClassName, create.ConstructorName, BoundMethodKind.Constructor);
                        BoundMethod[] defaultOnly = create.ConstructorName == "Constructor"
                            ? programme.Methods.Where(candidate => candidate.Kind == BoundMethodKind.Constructor && IsCompatibleBase(create.ClassName, candidate.DeclaringType!)).ToArray()
                            : [];
                        if (target is not null && !MatchesSignature(target, create.Arguments, create.Type))
                            Add(create.Source, "Constructor target/signature is stale or missing.");
                        else if (target is null && (create.ConstructorName != "Constructor" ||
                            create.Arguments.Length != 0 && !defaultOnly.Any(candidate => MatchesSignature(candidate, create.Arguments, create.Type))))
                            Add(create.Source, "Constructor target/signature is stale or missing.");
                    }
                    else if (IsException(create.ClassName) && (create.ConstructorName == "Constructor/" && create.Arguments.IsEmpty ||
                        create.ConstructorName == "Constructor/String" && create.Arguments.Length == 1 && create.Arguments[0].Type == BoundValueType.String)) { }
                    else if (IsException(create.ClassName)) Add(create.Source, "Built-in constructor signature is inconsistent.");
                    break;
                // A field access needs only a reference receiver and a name; the field's existence
                // and type are not looked up here.
                case BoundFieldRead read:
                    ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!read.Receiver.Type.IsReference || string.IsNullOrEmpty(read.Name)) Add(read.Source, "Field receiver/name is incomplete.");
                    break;
                // A receiver is unavailable in Global and Shared methods and must be a reference.
                // Inside a closure, a Me receiver needs edge -1 and any other receiver needs edge
                // -2 among the closure's edges.
                case BoundReceiver receiver:
                    if (method.Kind is BoundMethodKind.Global or BoundMethodKind.Shared || !expression.Type.IsReference)
                        Add(expression.Source, "Receiver is unavailable in this callable.");
                    if (method.Kind == BoundMethodKind.Closure && !method.ClosureEdges.Contains(receiver.IsMe ? -1 : -2))
                        Add(expression.Source, "Closure context capture is missing.");
                    break;
                // A runtime type parameter must be a method or lexical type parameter. Any other
                // name must be a source class, an enum, or a built-in or plugin type.
                case BoundClassValue instance:
                    if (instance.IsRuntimeTypeParameter ? !method.TypeParameters.Contains(instance.ClassName, StringComparer.OrdinalIgnoreCase) && !method.LexicalTypeParameters.Contains(instance.ClassName, StringComparer.OrdinalIgnoreCase)
                        : !classes.Contains(instance.ClassName) && !enumNames.Contains(instance.ClassName) && !IsKnownType(instance.ClassName)) Add(instance.Source, "Unknown class receiver.");
                    break;
                // The application singleton needs a source class named App, matched ignoring case,
                // that descends from Application.
                case BoundApplicationInstance instance:
                    if (!classes.Contains("App") || !IsCompatibleBase("App", "Application")) Add(instance.Source, "Application singleton requires an App subclass.");
                    break;
                // The getter runtime name and the read type are compared with the property
                // declaration.
                case BoundPropertyRead read:
                    ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateMemberRead(read.Receiver, read.DeclaringType, read.Name, read.GetterRuntimeName, read.Type, false, read.Source);
                    break;
                // Writes pass the value's unchecked flag, so an unchecked Object value may be
                // stored into any non-Void property type.
                case BoundPropertyAssign assign:
                    ValidateExpression(assign.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(assign.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateMemberRead(assign.Receiver, assign.DeclaringType, assign.Name, assign.SetterRuntimeName, assign.Value.Type, true, assign.Source, assign.Value.HasUncheckedType);
                    break;
                // Shared reads compare the read type with the storage type exactly.
                case BoundSharedRead read:
                    ValidateExpression(read.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateSharedRead(read.Receiver, read.DeclaringType, read.Name, read.Type, false, read.Source);
                    break;
                case BoundSharedAssign assign:
                    ValidateExpression(assign.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(assign.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateSharedRead(assign.Receiver, assign.DeclaringType, assign.Name, assign.Value.Type, true, assign.Source, assign.Value.HasUncheckedType);
                    break;
                // As with field reads, only the receiver kind and the name are checked.
                case BoundFieldAssign assign:
                    ValidateExpression(assign.Receiver, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    ValidateExpression(assign.Value, depth + 1, method, symbols, identities, loops, transferOrigins, genericScope, compoundTypes, finallyOrigins);
                    if (!assign.Receiver.Type.IsReference || string.IsNullOrEmpty(assign.Name)) Add(assign.Source, "Field receiver/name is incomplete.");
                    break;
                default: Add(expression.Source, "Unknown bound expression."); break;
            }
        }
    }
}
