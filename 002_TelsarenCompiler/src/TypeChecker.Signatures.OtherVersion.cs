/*
 * Builds and records the signatures of declared members (methods, constructors, events, handlers,
 * properties and extension methods) and resolves generic type names while the type checker runs.
 * Registration walks a type's member statements, turns each into a MemberDescriptor and stores it
 * in per-type dictionaries that later lookups read. A method's own generic type parameters are
 * pushed into the class registry around descriptor building and popped afterwards, so parameter
 * types that name T resolve to type parameters. Parameterized names such as "Dictionary(Of K, V)"
 * are split, counted, checked against constraints and turned into constructed symbols. A shadowing
 * check reads these tables to warn when a local hides a member.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    private IBuiltInApiCatalog _builtInApiCatalog;
    private TypeEnvironment _environment;

    // Map of extension method descriptors -> the class/module that declared the Sub/Function.
    private readonly Dictionary<MemberDescriptor, string> _extensionMethodOwners;
    // Event handler descriptors keyed by class then event name.
    // Case-insensitive on the inner event-name keys.
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classEventHandlers;
    /// <summary>
    /// Type names to symbols; while generic parameters are active, their names map to
    /// type-parameter symbols here and the earlier entry is restored afterwards.
    /// </summary>
    private readonly Dictionary<string, TypeSymbol> _classRegistry;
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classPropertyDescriptors;
    /// <summary>
    /// Per type, method name to its caller-visible return type; a Sub and a Function that share a
    /// name collapse to Unknown.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, TypeSymbol>> _classMethods;
    /// <summary>
    /// Method name to the overloads registered outside any type, in the order they were added.
    /// </summary>
    private readonly Dictionary<string, List<MemberDescriptor>> _globalMethodSignatures;
    /// <summary>
    /// Per type, method name to every overload in declaration order; constructors are listed under
    /// "Constructor".
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, List<MemberDescriptor>>> _classMethodSignatures;
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classEvents;
    /// <summary>
    /// Extended type name, as written in the source, to the extension methods declared for it.
    /// </summary>
    private readonly Dictionary<string, List<MemberDescriptor>> _extensionMethods;
    private readonly Dictionary<string, GenericTypeDefinitionDescriptor> _genericTypeDefinitions;
    /// <summary>
    /// Nesting depth of each active generic parameter name, so an inner scope reusing a name does
    /// not end the outer one.
    /// </summary>
    private readonly Dictionary<string, int> _activeGenericTypeParameters;
    /// <summary>
    /// Per parameter name, a stack of constraint-name lists, one level per active scope; the
    /// innermost scope is the last level.
    /// </summary>
    private readonly Dictionary<string, List<IReadOnlyList<string>>> _activeGenericTypeParameterConstraints;
    private readonly HashSet<string> _moduleNames;
    private readonly Dictionary<string, HashSet<string>> _constantNames; // owner -> constant property names
    // Qualified name of the current top-level module, used to warn when a local or
    // parameter shadows a member of the enclosing type.
    private string CurrentModuleQualifiedName { get; }

    // Reports a shadowing warning when a locally-declared `name` matches a member (property,
    // method, or constant) of the enclosing class/module. No-op if there is no enclosing
    // member type or no such member.
    private void WarnIfShadowingMember(Token name, string declarationKind)
    {
        // The enclosing class wins; otherwise the current module is used only if its qualified
        // name is a known module with a registered symbol.
        TypeSymbol? ownerType = _environment.CurrentClass
            ?? (CurrentModuleQualifiedName != null && _moduleNames.Contains(CurrentModuleQualifiedName)
                ? (_classRegistry.TryGetValue(CurrentModuleQualifiedName, out var m) ? m : null)
                : null);
        if (ownerType == null || ownerType == TypeSymbol.Unknown) return;

        string? memberKind = null;
        // The walk stops at the nearest type that has a matching member, so a match on a parent
        // counts only when no closer type defines the name.
        for (var type = ownerType; type != null; type = type.Parent)
        {
            if (_classPropertyDescriptors.TryGetValue(type.Name, out var properties)
                && properties.TryGetValue(name.Lexeme, out var property))
            {
                // A matching but inaccessible member ends the check without warning, and parents
                // further up are not searched.
                if (!CanAccessMember(type.Name, property.Access)) return;
                // A property whose name is also listed in the owner's constant set is reported as
                // a constant rather than a property.
                memberKind = _constantNames.TryGetValue(type.Name, out var constants)
                    && constants.Contains(name.Lexeme)
                    ? "constant"
                    : property.IsComputed ? "computed property" : "property";
                break;
            }

            if (_classMethodSignatures.TryGetValue(type.Name, out var methodSignatures)
                && methodSignatures.TryGetValue(name.Lexeme, out var overloads))
            {
                // One accessible overload is enough to count the method as shadowed.
                if (!overloads.Any(overload => CanAccessMember(type.Name, overload.Access))) return;
                memberKind = "method";
                break;
            }

            // Built-in members are inherited members too.
            var builtIn = _builtInApiCatalog.GetMemberOverloads(type.Name, name.Lexeme)
                .FirstOrDefault(member => (member.Kind == MemberDescriptorKind.Method
                    || member.Kind == MemberDescriptorKind.Property)
                    && CanAccessMember(type.Name, member.Access));
            if (builtIn != null)
            {
                memberKind = builtIn.Kind == MemberDescriptorKind.Method
                    ? "method"
                    : builtIn.IsComputed ? "computed property" : "property";
                break;
            }
        }

        if (memberKind == null) return;
        // Constants get a softer wording. For a local named Count matching a computed property,
        // the message reads "... 'Count' shadows a computed property in an enclosing class or
        // module."
        var articleSuffix = memberKind == "constant" ? "has the same name as a" : "shadows a";
        Warning($"{declarationKind} '{name.Lexeme}' {articleSuffix} {memberKind} in an enclosing class or module.",
            name.Location, WarningCategory.ShadowedVariable, name.Lexeme.Length);
    }

    // Every parameter must declare an explicit type; checked per parameter, so a list where
    // only some parameters are typed is still rejected.
    private void ValidateParametersDeclareTypes(IReadOnlyList<Parameter> parameters)
    {
        foreach (var parameter in parameters)
        {
            if (!parameter.TypeName.HasValue)
                Error($"Parameter '{parameter.Name.Lexeme}' must declare a type (for example '{parameter.Name.Lexeme} As Integer').",
                    parameter.Name, "TYP000");
        }
    }

    /// <summary>
    /// Type-checks a parameter's default value against its declared type; parameters without a
    /// default are skipped.
    /// </summary>
    private void CheckParameterDefaultValue(Parameter parameter, TypeSymbol parameterType)
    {
        if (parameter.DefaultValue == null) return;
        // The expected dot-shorthand type is set only while the default is checked and is then
        // restored. For an array parameter it is the element type, so a shorthand default resolves
        // against what the array holds.
        var previousDotShorthandType = _environment.ExpectedDotShorthandType;
        var dotShorthandType = parameterType.ArrayElementType ?? parameterType;
        if (dotShorthandType != TypeSymbol.Unknown)
            _environment.ExpectedDotShorthandType = dotShorthandType;
        var defaultType = CheckValueExpression(parameter.DefaultValue);
        _environment.ExpectedDotShorthandType = previousDotShorthandType;
        // If either side is Unknown, an error has already been reported or the type is missing, so
        // no further error is added.
        if (defaultType == TypeSymbol.Unknown || parameterType == TypeSymbol.Unknown) return;
        // Nothing is rejected for value types before the general assignability test runs.
        if (defaultType == TypeSymbol.Nothing && parameterType.IsValueType)
            Error($"Cannot use Nothing as the default value for value type parameter '{parameter.Name.Lexeme}'.", parameter.DefaultValue, "TYP000");
        else if (!IsAssignableAndRecordImplicitCast(parameter.DefaultValue, defaultType, parameterType))
            TypeMismatchError($"Cannot use '{defaultType}' as the default value for parameter '{parameter.Name.Lexeme}' of type '{parameterType}'.", defaultType, parameterType, parameter.DefaultValue.Location, parameter.DefaultValue);
    }

    /// <summary>
    /// An untyped parameter resolves to Unknown here; ValidateParametersDeclareTypes is what
    /// reports it. Array parameters (name() As T) are wrapped as Array(Of T).
    /// </summary>
    private TypeSymbol ResolveParameterSignatureType(Parameter parameter)
    {
        var type = parameter.TypeName.HasValue
            ? ResolveDeclaredType(parameter.TypeName.Value, false)
            : TypeSymbol.Unknown;
        if (parameter.IsArray && type != TypeSymbol.Unknown)
            type = TypeSymbol.ArrayOf(type);
        return type;
    }

    private void ValidateNoUntypedArrayAnnotation(TypeSymbol type, Token typeNameToken)
    {
        if (type != TypeSymbol.Unknown && ContainsUntypedArray(type))
            Error("Array type annotations must specify an element type. Use 'Array(Of T)' or 'name() As T'.",
                typeNameToken, "TYP000");
    }

    /// <summary>
    /// Recursive: a bare Array anywhere among the type arguments, as in Dictionary(Of String,
    /// Array), counts as untyped.
    /// </summary>
    private static bool ContainsUntypedArray(TypeSymbol type)
        => (type.IsArray && !type.IsParameterized)
            || type.TypeArguments?.Any(ContainsUntypedArray) == true;

    /// <summary>
    /// Returns null when the name is not written as "Name(Of ...)", and Unknown when it is but
    /// cannot be resolved. Diagnostics are reported only when a location is given, so a call
    /// without one resolves silently.
    /// </summary>
    private TypeSymbol? TryResolveParameterizedType(string name, SourceLocation? location = null)
    {
        var typeArgumentStart = name.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        if (typeArgumentStart < 0 || !name.EndsWith(')')) return null;

        var constructorName = name[..typeArgumentStart];
        // Skips the four characters of "(Of " and drops the final ')'. For "Dictionary(Of String,
        // List(Of Integer))" the constructor name is "Dictionary" and the raw arguments are
        // "String, List(Of Integer)".
        var rawTypeArguments = name[(typeArgumentStart + 4)..^1];
        var typeArgumentNames = SplitTopLevelTypeArguments(rawTypeArguments);
        var definition = ResolveTypeName(constructorName, location);
        if (definition == TypeSymbol.Unknown)
        {
            if (location.HasValue) ReportUnknownType(constructorName, location.Value);
            return TypeSymbol.Unknown;
        }
        // A null count means the resolved type is not generic at all, which is a different error
        // from a count that does not match.
        var parameterCount = GetGenericTypeParameterCount(definition.Name);
        if (parameterCount is null)
        {
            if (location.HasValue) Error($"'{definition.Name}' is not generic and cannot accept type arguments.", location.Value, "TYP000");
            return TypeSymbol.Unknown;
        }
        if (typeArgumentNames.Count != parameterCount.Value)
        {
            if (location.HasValue)
            {
                var typeArgumentDescription = parameterCount.Value == 1 ? "type argument" : "type arguments";
                Error(
                    $"'{definition.Name}' expects {parameterCount.Value} {typeArgumentDescription} but got {typeArgumentNames.Count}.",
                    location.Value, "TYP000");
            }
            return TypeSymbol.Unknown;
        }

        var typeArguments = new List<TypeSymbol>(typeArgumentNames.Count);
        foreach (var argumentName in typeArgumentNames)
        {
            // Every argument is resolved and reported before the method gives up, so several
            // unknown arguments each get their own error.
            var argument = ResolveTypeName(argumentName, location);
            if (argument == TypeSymbol.Unknown && location.HasValue) ReportUnknownType(argumentName, location.Value);
            else if (location.HasValue) WarnIfTypeDeprecated(argument, location.Value, argumentName, argumentName.Length);
            typeArguments.Add(argument);
        }
        if (typeArguments.Any(argument => argument == TypeSymbol.Unknown)) return TypeSymbol.Unknown;

        // Constraints are checked only on the reporting path; a silent resolution skips them.
        if (location.HasValue) ValidateConstructedTypeConstraints(definition.Name, typeArguments, location.Value);

        // Built-in generic containers use their own factories; every other generic type goes
        // through ConstructUserDefinedType.
        if (definition.IsArray) return TypeSymbol.ArrayOf(typeArguments[0]);
        if (definition.IsDictionary) return TypeSymbol.DictionaryOf(typeArguments[0], typeArguments[1]);
        if (definition.IsHashSet) return TypeSymbol.HashSetOf(typeArguments[0]);
        if (definition.IsKeyValuePair) return TypeSymbol.KeyValuePairOf(typeArguments[0], typeArguments[1]);
        if (definition.IsTask) return TypeSymbol.TaskOf(typeArguments[0]);

        return ConstructUserDefinedType(definition, typeArguments);
    }

    /// <summary>
    /// Array, HashSet and Task take one argument, and Dictionary and KeyValuePair take two,
    /// compared case-insensitively. Other names take the count from their registered generic
    /// definition, or null if they have none.
    /// </summary>
    private int? GetGenericTypeParameterCount(string typeName)
    {
        if (string.Equals(typeName, TypeSymbol.Array.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(typeName, TypeSymbol.HashSet.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(typeName, TypeSymbol.Task.Name, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (string.Equals(typeName, TypeSymbol.Dictionary.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(typeName, TypeSymbol.KeyValuePair.Name, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return _genericTypeDefinitions.TryGetValue(typeName, out var descriptor)
            ? descriptor.Parameters.Count
            : null;
    }

    private void ValidateConstructedTypeConstraints(
        string typeName, IReadOnlyList<TypeSymbol> typeArguments, SourceLocation location)
    {
        // Only user-defined generic types carry constraint lists; built-in containers return
        // immediately.
        if (!_genericTypeDefinitions.TryGetValue(typeName, out var descriptor)) return;
        // Only positions present on both sides are checked, and each failed constraint produces
        // its own error.
        for (var index = 0; index < Math.Min(descriptor.Parameters.Count, typeArguments.Count); index++)
        {
            var parameter = descriptor.Parameters[index];
            foreach (var constraint in parameter.Constraints)
            {
                if (!SatisfiesConstraint(typeArguments[index], constraint))
                {
                    Error($"Type '{typeArguments[index]}' does not satisfy constraint '{constraint}' on type parameter '{parameter.Name}'.", location, "TYP000");
                }
            }
        }
    }

    /// <summary>
    /// When the argument count matches the definition, the parent is rewritten with the same
    /// bindings. For Box(Of T) inheriting Base(Of T), Box(Of Integer) gets Base(Of Integer) as its
    /// parent. On a count mismatch the parent is kept as declared.
    /// </summary>
    private TypeSymbol ConstructUserDefinedType(TypeSymbol definition, IReadOnlyList<TypeSymbol> typeArguments)
    {
        var parent = definition.Parent;
        // Once the generic arguments are known, the parent of the constructed type
        // is specialised with the same bindings so it observes them instead of the
        // raw type parameters.
        if (_genericTypeDefinitions.TryGetValue(definition.Name, out var descriptor)
            && descriptor.Parameters.Count == typeArguments.Count)
        {
            var bindings = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < descriptor.Parameters.Count; index++)
                bindings[descriptor.Parameters[index].Name] = typeArguments[index];
            if (parent != null)
                parent = GenericTypeSpecializer.SubstituteType(parent, bindings);
        }
        return TypeSymbol.Construct(definition, typeArguments, parent);
    }

    /// <summary>
    /// Splits on commas only at parenthesis depth zero: "String, List(Of Integer)" gives ["String",
    /// "List(Of Integer)"]. Input with no top-level comma yields one entry.
    /// </summary>
    private static List<string> SplitTopLevelTypeArguments(string args)
    {
        var result = new List<string>();
        var start = 0;
        var nested = 0;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case '(': nested++; break;
                case ')': nested--; break;
                case ',' when nested == 0:
                    result.Add(args[start..i].Trim());
                    start = i + 1;
                    break;
            }
        }
        result.Add(args[start..].Trim());
        return result;
    }

    /// <summary>
    /// Must be paired with RestoreGenericTypeParameters, as the try/finally blocks in
    /// RegisterMethodsForType do. The returned map holds each name's earlier registry entry, or
    /// null if there was none, so a restore can remove or reinstate it.
    /// </summary>
    private Dictionary<string, TypeSymbol> RegisterGenericTypeParameters(List<GenericTypeParameter>? typeParameters)
    {
        var previous = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        if (typeParameters == null) return previous;
        foreach (var parameter in typeParameters)
        {
            var name = parameter.Name.Lexeme;
            // Only the first occurrence of a name is recorded, so the value restored is the one
            // from before this call.
            if (!previous.ContainsKey(name))
                previous[name] = _classRegistry.TryGetValue(name, out var prior) ? prior : null!;
            _classRegistry[name] = TypeSymbol.TypeParameter(name);
            _activeGenericTypeParameters[name] = _activeGenericTypeParameters.TryGetValue(name, out var depth)
                ? depth + 1
                : 1;
            if (!_activeGenericTypeParameterConstraints.TryGetValue(name, out var constraintLevels))
            {
                constraintLevels = [];
                _activeGenericTypeParameterConstraints[name] = constraintLevels;
            }
            // Pushes this scope's constraint names as raw lexemes; they are resolved only when
            // queried.
            constraintLevels.Add(parameter.Constraints?.Select(constraint => constraint.Lexeme).ToList() ?? []);
        }
        return previous;
    }

    private void RestoreGenericTypeParameters(Dictionary<string, TypeSymbol> previous)
    {
        // Undoes one registration level per name: lowers the depth, pops the newest constraint
        // level, and removes or reinstates the class-registry entry.
        foreach (var (name, priorType) in previous)
        {
            if (_activeGenericTypeParameters.TryGetValue(name, out var depth))
            {
                if (depth > 1) _activeGenericTypeParameters[name] = depth - 1;
                else _activeGenericTypeParameters.Remove(name);
            }
            if (_activeGenericTypeParameterConstraints.TryGetValue(name, out var constraintLevels))
            {
                if (constraintLevels.Count > 0) constraintLevels.RemoveAt(constraintLevels.Count - 1);
                if (constraintLevels.Count == 0) _activeGenericTypeParameterConstraints.Remove(name);
            }

            if (priorType == null) _classRegistry.Remove(name);
            else _classRegistry[name] = priorType;
        }
    }

    private bool IsActiveGenericTypeParameter(string name)
        => _activeGenericTypeParameters.ContainsKey(name);

    /// <summary>
    /// Reads only the innermost constraint level for the parameter. Names are resolved at call
    /// time, and constraints that are unknown or are themselves type parameters are dropped.
    /// </summary>
    private IReadOnlyList<TypeSymbol> GetActiveGenericTypeParameterConstraintTypes(TypeSymbol type)
    {
        if (!type.IsTypeParameter || !_activeGenericTypeParameterConstraints.TryGetValue(type.Name, out var constraintLevels) || constraintLevels.Count == 0)
            return [];
        var result = new List<TypeSymbol>();
        foreach (var constraint in constraintLevels[^1])
        {
            var resolved = ResolveTypeName(constraint);
            if (resolved != TypeSymbol.Unknown && !resolved.IsTypeParameter)
                result.Add(resolved);
        }
        return result;
    }

    /// <summary>
    /// Replaces the type's method tables with two new ones built from its members: name to
    /// caller-visible return type, and name to overload list. Each member is also recorded as a
    /// callable declaration under its exact overload name.
    /// </summary>
    private void RegisterMethodsForType(
        string typeName,
        IEnumerable<Statement> members)
    {
        var methods = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var signatures = new Dictionary<string, List<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
        {
            if (member is ConstructorDeclaration constructor)
            {
                // Constructors enter only the signature table, under "Constructor", and not the
                // return-type map.
                var descriptor = BuildMethodDescriptor("Constructor", constructor.Parameters,
                    TypeSymbol.Void, false, constructor.Access, deprecation: constructor.Deprecation);
                AddSignature(signatures, "Constructor", descriptor);
                RecordCallableDeclaration(
                    constructor,
                    new ResolvedCallableDeclaration(typeName, BuildExactMethodName(descriptor), descriptor),
                    registerExact: true);
            }
            else if (member is SubDeclaration sub)
            {
                // The Sub's own type parameters stay registered while its descriptor is built, so
                // parameter types and constraints that name them resolve. The finally block
                // restores them even if building throws.
                var previousTypeParameters = RegisterGenericTypeParameters(sub.TypeParameters);
                try
                {
                    var methodName = sub.Name.Lexeme;
                    if (methods.TryGetValue(methodName, out var existing))
                    {
                        // A later Sub overload leaves a Void entry unchanged, but any other
                        // existing entry, such as Task from an async Sub or a Function's return
                        // type, becomes Unknown.
                        if (existing != TypeSymbol.Void) methods[methodName] = TypeSymbol.Unknown;
                    }
                    else
                    {
                        methods[methodName] = sub.IsAsync ? TypeSymbol.Task : TypeSymbol.Void;
                    }
                    var descriptor = BuildMethodDescriptor(methodName, sub.Parameters, TypeSymbol.Void, sub.IsShared, sub.Access,
                        sub.IsAbstract, typeParameters: sub.TypeParameters, deprecation: sub.Deprecation, isAsync: sub.IsAsync);
                    AddSignature(signatures, methodName, descriptor);
                    RecordCallableDeclaration(
                        member,
                        new ResolvedCallableDeclaration(typeName, BuildExactMethodName(descriptor), descriptor),
                        registerExact: true);
                    // A first parameter marked Extends also makes the method an extension of that
                    // parameter's type.
                    if (sub.Parameters.Count > 0 && sub.Parameters[0].IsExtends)
                        RegisterExtensionMethod(sub.Parameters[0], descriptor, typeName);
                }
                finally
                {
                    RestoreGenericTypeParameters(previousTypeParameters);
                }
            }
            else if (member is FunctionDeclaration function)
            {
                var previousTypeParameters = RegisterGenericTypeParameters(function.TypeParameters);
                try
                {
                    var methodName = function.Name.Lexeme;
                    var returnType = function.ReturnType.HasValue
                        ? ResolveDeclaredType(function.ReturnType.Value, function.IsArrayReturn) : TypeSymbol.Unknown;
                    if (methods.TryGetValue(methodName, out var existing))
                    {
                        // A Function sharing a name with a Void Sub makes the entry Unknown.
                        // Between Functions, the first one's return type is kept.
                        if (existing == TypeSymbol.Void) methods[methodName] = TypeSymbol.Unknown;
                    }
                    else
                    {
                        // Async functions are stored with their awaited wrapper: As Integer
                        // becomes Task(Of Integer).
                        methods[methodName] = function.IsAsync
                            ? GetCallerVisibleAsyncReturnType(returnType)
                            : returnType;
                    }
                    var descriptor = BuildMethodDescriptor(methodName, function.Parameters, returnType, function.IsShared, function.Access,
                        function.IsAbstract, function.IsArrayReturn, function.TypeParameters, function.ReturnType?.Lexeme, function.Deprecation,
                        function.IsAsync);
                    AddSignature(signatures, methodName, descriptor);
                    RecordCallableDeclaration(
                        member,
                        new ResolvedCallableDeclaration(typeName, BuildExactMethodName(descriptor), descriptor),
                        registerExact: true);
                    if (function.Parameters.Count > 0 && function.Parameters[0].IsExtends)
                        RegisterExtensionMethod(function.Parameters[0], descriptor, typeName);
                }
                finally
                {
                    RestoreGenericTypeParameters(previousTypeParameters);
                }
            }
        }
        _classMethods[typeName] = methods;
        _classMethodSignatures[typeName] = signatures;
    }

    /// <summary>
    /// Replaces the type's event table with one built from its event declarations, keyed
    /// case-insensitively; a later event with the same name overwrites an earlier one.
    /// </summary>
    private void RegisterEventsForType(
        string typeName,
        IEnumerable<Statement> members)
    {
        var events = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
        {
            if (member is not EventDeclaration evt) continue;
            events[evt.Name.Lexeme] = BuildEventDescriptor(evt);
        }

        _classEvents[typeName] = events;
    }

    /// <summary>
    /// Requires typeName to be in the class registry already, since the indexer below throws for a
    /// missing key. Handlers default to a Void return.
    /// </summary>
    private void RegisterEventHandlersForType(
        string typeName,
        IEnumerable<Statement> members)
    {
        var handlers = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var handler in members.OfType<EventHandlerDeclaration>())
        {
            var returnType = handler.ReturnType.HasValue
                ? ResolveDeclaredType(handler.ReturnType.Value, handler.IsArrayReturn) : TypeSymbol.Void;

            // The Run handler of a command-line or worker application is treated as async even when
            // the declaration does not use the keyword.
            var currentType = _classRegistry[typeName];
            // Run counts as async if the type is or derives from CommandLineApplication or
            // WorkerApplication.
            var asyncRun = handler.Name.Lexeme.Equals("Run", StringComparison.OrdinalIgnoreCase)
                && (IsTypeOrSubtype(currentType, TypeSymbol.CommandLineApplication)
                    || IsTypeOrSubtype(currentType, TypeSymbol.WorkerApplication));

            // Store under a mangled name to avoid collision with ordinary methods of the same name
            var key = "$handler_" + handler.Name.Lexeme;
            var descriptor = BuildMethodDescriptor(
                key, handler.Parameters, returnType, isShared: false,
                isArrayReturn: handler.IsArrayReturn, declaredReturnTypeName: handler.ReturnType?.Lexeme,
                isAsync: handler.IsAsync || asyncRun);
            // The table is keyed by the plain handler name, while the descriptor itself carries
            // the mangled name.
            handlers[handler.Name.Lexeme] = descriptor;
            RecordCallableDeclaration(
                handler,
                new ResolvedCallableDeclaration(typeName, BuildExactMethodName(descriptor), descriptor),
                registerExact: true);
        }

        _classEventHandlers[typeName] = handlers;
    }

    /// <summary>
    /// Void becomes Task; any other type T becomes Task(Of T).
    /// </summary>
    private static TypeSymbol GetCallerVisibleAsyncReturnType(TypeSymbol returnType)
        => returnType == TypeSymbol.Void
            ? TypeSymbol.Task
            : TypeSymbol.TaskOf(returnType);

    /// <summary>
    /// Type holds the caller-visible type, so async methods carry the Task wrapper, while
    /// DeclaredReturnTypeName keeps the source spelling.
    /// </summary>
    private MemberDescriptor BuildMethodDescriptor(
        string name,
        List<Parameter> parameters,
        TypeSymbol returnType,
        bool isShared,
        AccessModifier access = AccessModifier.Public,
        bool isAbstract = false,
        bool isArrayReturn = false,
        List<GenericTypeParameter>? typeParameters = null,
        string? declaredReturnTypeName = null,
        DeprecationInfo? deprecation = null,
        bool isAsync = false)
    {
        var descriptors = new List<ParameterDescriptor>();
        foreach (var parameter in parameters)
        {
            var paramType = ResolveParameterSignatureType(parameter);
            descriptors.Add(new ParameterDescriptor
            {
                Name = parameter.Name.Lexeme,
                Type = paramType,
                DeclaredTypeName = parameter.TypeName?.Lexeme,
                IsOptional = parameter.IsOptional,
                IsByRef = parameter.IsByRef,
                IsParamArray = parameter.IsParamArray,
                IsArray = parameter.IsArray,
                IsAssigns = parameter.IsAssigns,
                IsExtends = parameter.IsExtends
            });
        }

        // Constraint names are resolved here, so callers must have the method's type parameters
        // registered already for constraints that name them.
        var descriptor = new MemberDescriptor
        {
            Name = name,
            Kind = MemberDescriptorKind.Method,
            Type = isAsync ? GetCallerVisibleAsyncReturnType(returnType) : returnType,
            DeclaredReturnTypeName = declaredReturnTypeName,
            Parameters = descriptors,
            TypeParameters = typeParameters?.ToList() ?? [],
            TypeParameterConstraints = typeParameters?.Select(parameter => parameter.Constraints?.Select(constraint => ResolveTypeName(constraint.Lexeme)).ToList() ?? []).ToList() ?? [],
            Access = access,
            IsShared = isShared,
            IsAbstract = isAbstract,
            IsArrayReturn = isArrayReturn,
            IsAsync = isAsync,
            Deprecation = deprecation
        };

        return descriptor;
    }

    /// <summary>
    /// Builds an event descriptor from an event declaration.
    /// </summary>
    private MemberDescriptor BuildEventDescriptor(EventDeclaration evt)
    {
        var descriptors = new List<ParameterDescriptor>();
        foreach (var parameter in evt.Parameters)
        {
            var paramType = ResolveParameterSignatureType(parameter);
            descriptors.Add(new ParameterDescriptor
            {
                Name = parameter.Name.Lexeme,
                Type = paramType,
                DeclaredTypeName = parameter.TypeName?.Lexeme,
                IsOptional = parameter.IsOptional,
                IsByRef = parameter.IsByRef,
                IsParamArray = parameter.IsParamArray,
                IsArray = parameter.IsArray,
                IsAssigns = parameter.IsAssigns,
                IsExtends = parameter.IsExtends
            });
        }

        // Events with no declared return type are Void.
        var returnType = evt.ReturnType.HasValue
            ? ResolveDeclaredType(evt.ReturnType.Value, evt.IsArrayReturn) : TypeSymbol.Void;
        return new MemberDescriptor
        {
            Name = evt.Name.Lexeme,
            Kind = MemberDescriptorKind.Event,
            Type = returnType,
            DeclaredReturnTypeName = evt.ReturnType?.Lexeme,
            Parameters = descriptors,
            IsArrayReturn = evt.IsArrayReturn,
            Deprecation = evt.Deprecation
        };
    }

    private static MemberDescriptor BuildPropertyDescriptor(
        string name,
        TypeSymbol type,
        AccessModifier access,
        bool isShared,
        bool isReadonly,
        bool isComputed = false,
        bool isGetterEmpty = false,
        bool isSetterEmpty = false,
        DeprecationInfo? deprecation = null,
        string? declaredTypeName = null)
    {
        return new MemberDescriptor
        {
            Name = name,
            Kind = MemberDescriptorKind.Property,
            Type = type,
            DeclaredReturnTypeName = declaredTypeName,
            Access = access,
            IsShared = isShared,
            IsComputed = isComputed,
            IsGetterEmpty = isGetterEmpty,
            IsSetterEmpty = isSetterEmpty,
            IsReadonly = isReadonly,
            Deprecation = deprecation
        };
    }

    /// <summary>
    /// Keyed by the extends parameter's type name as written, not by a resolved type, and an
    /// untyped extends parameter falls under "Object".
    /// </summary>
    private void RegisterExtensionMethod(Parameter extendsParam, MemberDescriptor descriptor, string owner)
    {
        var typeName = extendsParam.TypeName?.Lexeme ?? "Object";
        if (!_extensionMethods.TryGetValue(typeName, out var list))
        {
            list = [];
            _extensionMethods[typeName] = list;
        }
        list.Add(descriptor);
        // TryAdd keeps the first owner if the same descriptor is registered again.
        _extensionMethodOwners.TryAdd(descriptor, owner);
    }

    /// <summary>
    /// Appends without checking for duplicates, so overloads keep their declaration order.
    /// </summary>
    private static void AddSignature(Dictionary<string, List<MemberDescriptor>> signatures,
        string methodName, MemberDescriptor descriptor)
    {
        if (!signatures.TryGetValue(methodName, out var list))
        {
            list = [];
            signatures[methodName] = list;
        }
        list.Add(descriptor);
    }

    /// <summary>
    /// The same append as AddSignature, applied to the global table.
    /// </summary>
    private void AddGlobalSignature(string methodName, MemberDescriptor descriptor)
    {
        if (!_globalMethodSignatures.TryGetValue(methodName, out var list))
        {
            list = [];
            _globalMethodSignatures[methodName] = list;
        }
        list.Add(descriptor);
    }

}
