using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Telsaren.Runtime;

namespace Telsaren.Compiler;

/// <summary>
/// Performs static type checking by walking the AST and inferring types for expressions.
/// Collects all type errors without stopping at the first one.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Warns when a declaration shadows a built-in or user-declared member with the
    /// same name. Covers properties, constants, fields, and methods, in the current
    /// class, in an inherited base class, or in the Telsaren API.
    /// </summary>
    /// <param name="name">The declared member's name token; its location is where the warning is reported.</param>
    /// <param name="declarationKind">The kind of declaration, used in the message.</param>
    private void WarnIfShadowingMember(Token name, string declarationKind)
    {
        var currentModuleQualifiedName = CurrentModuleQualifiedName;
        // The owner is the current class; outside a class, it is the current module, but only when
        // its qualified name is a known module that also has an entry in _classRegistry.
        var currentOwner = _environment.CurrentClass ?? (currentModuleQualifiedName is not null && _moduleNames.Contains(currentModuleQualifiedName) && _classRegistry.TryGetValue(currentModuleQualifiedName, out var moduleOwner) ? moduleOwner : null);
        // With no owner, or an Unknown owner, there are no members to shadow, so no warning is
        // possible.
        if (currentOwner is null || ReferenceEquals(currentOwner, TypeSymbol.Unknown)) return;
        // Walk the owner, then any ancestors through the class's parent.
        string? memberKind = null;
        // The first level up the Parent chain that declares the name decides the member kind. An
        // inaccessible member found at any level ends the check with no warning, even if an
        // ancestor has an accessible one.
        for (TypeSymbol? current = currentOwner; current != null; current = current.Parent)
        {
            // User-declared properties are checked before methods and built-in members. Constants
            // live in the property descriptors and are told apart only through _constantNames.
            if (_classPropertyDescriptors.TryGetValue(current.Name, out var descriptors) &&
                descriptors.TryGetValue(name.Lexeme, out var descriptor))
            {
                if (!CanAccessMember(current.Name, descriptor.Access)) return;
                memberKind = _constantNames.TryGetValue(current.Name, out var constantNames) && constantNames.Contains(name.Lexeme) ? "constant" :
                    descriptor.IsComputed ? "computed property" : "property";
            }
            else if (_classMethodSignatures.TryGetValue(current.Name, out var signatures) &&
                     signatures.TryGetValue(name.Lexeme, out var overloads))
            {
                // A method name counts as shadowed when at least one of its overloads is
                // accessible from here.
                if (!overloads.Any(overload => CanAccessMember(current.Name, overload.Access))) return;
                memberKind = "method";
            }
            else
            {
                // The built-in API catalog is consulted only when this level has no user property
                // or method by that name. Events and other kinds are ignored, and the first
                // accessible method or property wins.
                var builtInMember = _builtInApiCatalog.GetMemberOverloads(current.Name, name.Lexeme)
                    .FirstOrDefault(member => (member.Kind is MemberDescriptorKind.Method or MemberDescriptorKind.Property) && CanAccessMember(current.Name, member.Access));
                if (builtInMember is not null) memberKind = builtInMember.Kind == MemberDescriptorKind.Method ? "method" : (builtInMember.IsComputed ? "computed property" : "property");
            }

            if (memberKind is not null) break;
        }
        if (memberKind is null) return;
        // Constants get softer wording. For example, declarationKind "Variable" matching a
        // computed property yields "Variable 'Count' shadows a computed property in an enclosing
        // class or module."
        var declarationClause = memberKind == "constant" ? "has the same name as a" : "shadows a";
        Warning(
            $"{declarationKind} '{name.Lexeme}' {declarationClause} {memberKind} in an enclosing class or module.",
            name.Location,
            WarningCategory.ShadowedVariable,
            name.Lexeme.Length);
    }


    /// <summary>
    /// Ensures every declared parameter has an explicit, non-empty type name (for example
    /// <c>Name As String</c>, or a typeless <c>Extends</c>/<c>Assigns</c> sugar binding).
    /// </summary>
    private void ValidateParametersDeclareTypes(IReadOnlyList<Parameter> parameters)
    {
        // An empty list reports nothing; each untyped parameter gets its own error, located at its
        // name token.
        foreach (var parameter in parameters)
        {
            if (!parameter.TypeName.HasValue)
                Error($"Parameter '{parameter.Name.Lexeme}' must declare a type (for example '{parameter.Name.Lexeme} As Integer').", parameter.Name);
        }
    }


    /// <summary>
    /// Checks that a parameter's default value's type is compatible with the parameter's declared type.
    /// Reports no error when either type is <see cref="TypeSymbol.Unknown"/>.
    /// </summary>
    private void CheckParameterDefaultValue(Parameter parameter, TypeSymbol parameterType)
    {
        // Parameters without a default need no check.
        if (parameter.DefaultValue == null) return;
        // While the default is checked, dot shorthand resolves against the parameter's type, or
        // its element type for arrays. The previous expectation is put back afterwards so the
        // enclosing context is not altered. An Unknown type leaves the outer expectation in place.
        var previousDotShorthandType = _environment.ExpectedDotShorthandType;
        var elementType = parameterType.ArrayElementType ?? parameterType;
        if (!ReferenceEquals(elementType, TypeSymbol.Unknown)) _environment.ExpectedDotShorthandType = elementType;
        var defaultType = CheckValueExpression(parameter.DefaultValue);
        _environment.ExpectedDotShorthandType = previousDotShorthandType;
        // Unknown on either side has already been reported or cannot be judged, so further errors
        // would only cascade.
        if (ReferenceEquals(defaultType, TypeSymbol.Unknown) || ReferenceEquals(parameterType, TypeSymbol.Unknown))
            return;
        // Nothing gets its own message for value-type parameters instead of the generic mismatch
        // text.
        if (ReferenceEquals(defaultType, TypeSymbol.Nothing) && parameterType.IsValueType)
        {
            Error(
                $"Cannot use Nothing as the default value for value type parameter '{parameter.Name.Lexeme}'.",
                parameter.DefaultValue);
            return;
        }
        // Besides testing assignability, this call may record an implicit cast on the
        // default-value expression when one is needed.
        if (!IsAssignableAndRecordImplicitCast(parameter.DefaultValue, defaultType, parameterType))
        {
            TypeMismatchError(
                $"Cannot use '{defaultType}' as the default value for parameter '{parameter.Name.Lexeme}' of type '{parameterType}'.",
                defaultType,
                parameterType,
                parameter.DefaultValue.Location,
                parameter.DefaultValue);
        }
    }

    /// <summary>
    /// Resolves a parameter's declared type, wrapping it in an array when the parameter is declared
    /// as one. For example, "Items() As Integer" gives Array(Of Integer). A missing type, or one
    /// that resolves to Unknown, stays Unknown rather than becoming Array(Of Unknown).
    /// </summary>
    private TypeSymbol ResolveParameterSignatureType(Parameter parameter)
    {
        var type = parameter.TypeName.HasValue ? ResolveDeclaredType(parameter.TypeName.Value) : TypeSymbol.Unknown;
        if (parameter.IsArray && !ReferenceEquals(type, TypeSymbol.Unknown)) type = TypeSymbol.ArrayOf(type);
        return type;
    }

    /// <summary>
    /// Unknown types are skipped because their failure is reported elsewhere; the error is placed
    /// at the type-name token.
    /// </summary>
    private void ValidateNoUntypedArrayAnnotation(TypeSymbol type, Token typeNameToken)
    {
        if (ReferenceEquals(type, TypeSymbol.Unknown) || !ContainsUntypedArray(type)) return;
        Error(
            "Array type annotations must specify an element type. Use 'Array(Of T)' or 'name() As T'.",
            typeNameToken
        );
    }

    /// <summary>
    /// Recurses through type arguments, so a bare Array nested inside a type, such as a Dictionary
    /// value type, is also found. A null TypeArguments counts as no nested array.
    /// </summary>
    private static bool ContainsUntypedArray(TypeSymbol type)
    {
        if (type.IsArray && !type.IsParameterized) return true;
        return type.TypeArguments?.Any(ContainsUntypedArray) == true;
    }

    /// <summary>
    /// Builds a same-name constructed type from an internal Telsaren type-name string.
    /// </summary>
    private TypeSymbol? TryResolveParameterizedType(string name, SourceLocation? location = null)
    {
        // The search for "(Of " is case-insensitive and takes the first occurrence, so the
        // outermost type is split off first. A name that is not of this form returns null, which
        // callers can tell apart from a failed construction (Unknown).
        const string openMarker = "(Of ";
        var open = name.IndexOf(openMarker, StringComparison.OrdinalIgnoreCase);
        if (open < 0 || !name.EndsWith(')')) return null;

        // For "Dictionary(Of String, Integer)", open is 10, baseName is "Dictionary" and
        // argumentText is "String, Integer"; the trailing ')' is dropped by ^1.
        var baseName = name[..open];
        var argumentText = name[(open + openMarker.Length)..^1];
        var argumentNames = CallableSignature.SplitTypeNames(argumentText);

        // Passing no location makes the whole method silent: it returns the same results but
        // reports no diagnostics.
        var definition = ResolveTypeName(baseName, location);
        if (ReferenceEquals(definition, TypeSymbol.Unknown))
        {
            if (location is not null)
                ReportUnknownType(baseName, location.Value);
            return TypeSymbol.Unknown;
        }

        var definitionParameterCount = GetGenericTypeParameterCount(definition.Name);
        if (definitionParameterCount is null)
        {
            if (location is not null)
                Error($"'{definition.Name}' is not generic and cannot accept type arguments.", location.Value);
            return TypeSymbol.Unknown;
        }

        // For example, "Dictionary(Of String)" reports "'Dictionary' expects 2 type arguments but
        // got 1." The message uses the definition's own name.
        if (argumentNames.Count != definitionParameterCount.Value)
        {
            if (location is not null)
            {
                var plural = definitionParameterCount.Value == 1 ? "type argument" : "type arguments";
                Error($"'{definition.Name}' expects {definitionParameterCount.Value} {plural} but got {argumentNames.Count}.", location.Value);
            }
            return TypeSymbol.Unknown;
        }

        var typeArguments = new List<TypeSymbol>(argumentNames.Count);
        // Every argument is resolved before the method bails out, so each unknown argument is
        // reported and each deprecated known one draws a warning.
        foreach (var argumentName in argumentNames)
        {
            var argument = ResolveTypeName(argumentName, location);
            if (ReferenceEquals(argument, TypeSymbol.Unknown) && location is not null)
                ReportUnknownType(argumentName, location.Value);
            else if (location is not null)
                WarnIfTypeDeprecated(argument, location.Value, argumentName, argumentName.Length);
            typeArguments.Add(argument);
        }

        // Any unresolved argument makes the whole constructed type Unknown instead of a partly
        // built one.
        if (typeArguments.Any(argument => ReferenceEquals(argument, TypeSymbol.Unknown)))
            return TypeSymbol.Unknown;

        if (location is not null)
            ValidateConstructedTypeConstraints(definition.Name, typeArguments, location.Value);

        // Built-in generics use their dedicated factories. The earlier arity check is what makes
        // typeArguments[0] and [1] valid here.
        if (definition.IsArray)
            return TypeSymbol.ArrayOf(typeArguments[0]);
        if (definition.IsDictionary)
            return TypeSymbol.DictionaryOf(typeArguments[0], typeArguments[1]);
        if (definition.IsHashSet)
            return TypeSymbol.HashSetOf(typeArguments[0]);
        if (definition.IsKeyValuePair)
            return TypeSymbol.KeyValuePairOf(typeArguments[0], typeArguments[1]);
        if (definition.IsTask)
            return TypeSymbol.TaskOf(typeArguments[0]);
        return ConstructUserDefinedType(definition, typeArguments);
    }

    /// <summary>
    /// Returns the fixed type-argument arity for built-ins, or the parameter count
    /// of the generic-definition descriptor for declared generic types.
    /// Non-generic types return null.
    /// </summary>
    private int? GetGenericTypeParameterCount(string typeName)
    {
        // Built-in generic names are matched case-insensitively: Array, HashSet and Task take one
        // argument; Dictionary and KeyValuePair take two.
        if (string.Equals(typeName, TypeSymbol.Array.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(typeName, TypeSymbol.HashSet.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(typeName, TypeSymbol.Task.Name, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (string.Equals(typeName, TypeSymbol.Dictionary.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(typeName, TypeSymbol.KeyValuePair.Name, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        // Declared generic types report the number of parameters on their registered definition;
        // null means the name is not generic at all.
        if (_genericTypeDefinitions.TryGetValue(typeName, out var genericDefinition))
            return genericDefinition.Parameters.Count;
        return null;
    }

    private void ValidateConstructedTypeConstraints(string typeName, IReadOnlyList<TypeSymbol> typeArguments, SourceLocation location)
    {
        // Only user generic definitions carry constraints; built-in generics pass without checks.
        if (!_genericTypeDefinitions.TryGetValue(typeName, out var genericDefinition)) return;
        // Math.Min keeps indexing in range if the argument count differs from the definition's
        // parameter count.
        for (var index = 0; index < Math.Min(genericDefinition.Parameters.Count, typeArguments.Count); index++)
        {
            var parameter = genericDefinition.Parameters[index];
            foreach (var constraint in parameter.Constraints)
            {
                // Each failed constraint is reported separately, all at the same location.
                if (!SatisfiesConstraint(typeArguments[index], constraint))
                {
                    Error($"Type '{typeArguments[index]}' does not satisfy constraint '{constraint}' on type parameter '{parameter.Name}'.", location);
                }
            }
        }
    }

    /// <summary>
    /// Constructs <paramref name="definition"/> and, when every type argument is concrete, substitutes the
    /// arguments through the definition's captured parent. Nested <c>Node(Of Integer)</c> therefore exposes
    /// an inherited <c>Parent As Node(Of Integer)</c> property as Integer, not the raw type parameter.
    /// </summary>
    private TypeSymbol ConstructUserDefinedType(TypeSymbol definition, IReadOnlyList<TypeSymbol> typeArguments)
    {
        // The parent is substituted only when the argument count matches the definition. Otherwise
        // it is passed on unchanged. For definition parameters (K, V) and arguments (String,
        // Integer), the map is {K: String, V: Integer}, matched case-insensitively.
        var parent = definition.Parent;
        if (_genericTypeDefinitions.TryGetValue(definition.Name, out var genericDefinition) &&
            genericDefinition.Parameters.Count == typeArguments.Count)
        {
            var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < genericDefinition.Parameters.Count; index++)
                substitutions[genericDefinition.Parameters[index].Name] = typeArguments[index];
            if (parent is not null) parent = GenericTypeSpecializer.SubstituteType(parent, substitutions);
        }
        return TypeSymbol.Construct(definition, typeArguments, parent);
    }

    /// <summary>Registers declared type parameters as shadow entries.</summary>
    private Dictionary<string, TypeSymbol?> RegisterGenericTypeParameters(List<GenericTypeParameter>? typeParameters)
    {
        // The returned map records, for each declared name, the _classRegistry entry it hides, or
        // null when there was none.
        var previous = new Dictionary<string, TypeSymbol?>(StringComparer.OrdinalIgnoreCase);
        if (typeParameters is null) return previous;

        foreach (var typeParameter in typeParameters)
        {
            var name = typeParameter.Name.Lexeme;
            // Only the first occurrence of a name is recorded. A repeated name in the same list
            // therefore still restores the real original entry and not the type parameter pushed
            // by the earlier occurrence.
            if (!previous.ContainsKey(name)) previous[name] = _classRegistry.TryGetValue(name, out var existing) ? existing : null;

            // Inside the generic scope, the type parameter replaces any class of the same name, so
            // type names like "T" resolve to the parameter.
            _classRegistry[name] = TypeSymbol.TypeParameter(name);
            // Counts nesting depth per name. For example, an outer class parameter T plus a method
            // parameter T gives a count of 2.
            _activeGenericTypeParameters[name] = _activeGenericTypeParameters.TryGetValue(name, out var count)
                ? count + 1
                : 1;
            // Constraint frames act as a stack per name; the innermost scope's constraints are the
            // last frame.
            if (!_activeGenericTypeParameterConstraints.TryGetValue(name, out var constraintFrames))
            {
                constraintFrames = [];
                _activeGenericTypeParameterConstraints[name] = constraintFrames;
            }
            // Constraints are stored as raw lexemes and resolved to types only when
            // GetActiveGenericTypeParameterConstraintTypes or BuildMethodDescriptor needs them.
            IReadOnlyList<string> constraints = typeParameter.Constraints is null
                ? Array.Empty<string>()
                : typeParameter.Constraints.Select(constraint => constraint.Lexeme).ToList();
            constraintFrames.Add(constraints);
        }

        // The caller must hand this back to RestoreGenericTypeParameters, ideally in a finally
        // block as RegisterMethodsForType does, or the parameters leak into later lookups.
        return previous;
    }

    private void RestoreGenericTypeParameters(Dictionary<string, TypeSymbol?> previous)
    {
        // Undoes one level per recorded name: the depth count drops by one, the innermost
        // constraint frame is popped, and the hidden registry entry is put back.
        foreach (var (name, existing) in previous)
        {
            if (_activeGenericTypeParameters.TryGetValue(name, out var count))
            {
                if (count <= 1) _activeGenericTypeParameters.Remove(name);
                else _activeGenericTypeParameters[name] = count - 1;
            }
            if (_activeGenericTypeParameterConstraints.TryGetValue(name, out var constraintFrames))
            {
                if (constraintFrames.Count > 0) constraintFrames.RemoveAt(constraintFrames.Count - 1);
                if (constraintFrames.Count == 0) _activeGenericTypeParameterConstraints.Remove(name);
            }
            // A null entry means the name was not registered before the scope opened, so it is
            // removed.
            if (existing is null) _classRegistry.Remove(name);
            else _classRegistry[name] = existing;
        }
    }

    private bool IsActiveGenericTypeParameter(string name) => _activeGenericTypeParameters.ContainsKey(name);

    /// <summary>
    /// Only the innermost frame's constraints apply. Names are resolved on every call, and
    /// constraints that resolve to Unknown or to another type parameter are dropped.
    /// Non-type-parameter types get an empty list.
    /// </summary>
    private IReadOnlyList<TypeSymbol> GetActiveGenericTypeParameterConstraintTypes(TypeSymbol type)
    {
        if (!type.IsTypeParameter || !_activeGenericTypeParameterConstraints.TryGetValue(type.Name, out var constraintFrames) || constraintFrames.Count == 0)
            return Array.Empty<TypeSymbol>();

        var constraints = new List<TypeSymbol>();
        foreach (var constraintName in constraintFrames[^1])
        {
            var constraint = ResolveTypeName(constraintName);
            if (!ReferenceEquals(constraint, TypeSymbol.Unknown) && !constraint.IsTypeParameter)
                constraints.Add(constraint);
        }
        return constraints;
    }

    /// <summary>
    /// Populates the method signature dictionaries for a user type (class or enum)
    /// based on its members' <see cref="SubDeclaration"/> and <see cref="FunctionDeclaration"/> AST nodes.
    /// Overloads with the same method name accumulate into the
    /// same list; each overload carries its own per-parameter metadata so
    /// <c>CheckInvocationExpression</c> can match arguments to the correct signature and
    /// flag unmatched ones with a "no matching overload" diagnostic.
    /// </summary>
    /// <param name="typeName">Name of the class or enum being registered.</param>
    /// <param name="members">The type's member declarations.</param>
    private void RegisterMethodsForType(string typeName, IEnumerable<Statement> members)
    {
        // methods keeps one summary return type per name; methodSignatures keeps the full overload
        // list per name.
        var methods = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var methodSignatures = new Dictionary<string, List<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in members)
        {
            // Constructors are stored only as signatures under the key "Constructor" and never
            // enter the methods summary map.
            if (member is ConstructorDeclaration constructor)
            {
                var constructorDescriptor = BuildMethodDescriptor(
                    "Constructor", constructor.Parameters, TypeSymbol.Void, false, constructor.Access,
                    declaredReturnTypeName: null, deprecation: constructor.Deprecation);
                AddSignature(methodSignatures, "Constructor", constructorDescriptor);
                RecordCallableDeclaration(constructor, new ResolvedCallableDeclaration(
                    typeName, BuildExactMethodName(constructorDescriptor, false), constructorDescriptor), true);
                continue;
            }

            if (member is SubDeclaration sub)
            {
                // The method's own type parameters are in scope while its parameter and return
                // types are resolved. The finally block closes that scope even if resolution
                // throws.
                var previousGenericTypeParameters = RegisterGenericTypeParameters(sub.TypeParameters);
                try
                {
                var methodName = sub.Name.Lexeme;

                // When a Sub shares a name with an earlier non-Void entry, such as a Function or
                // an async Sub's Task, the summary collapses to Unknown.
                if (methods.TryGetValue(methodName, out var existing))
                {
                    if (!ReferenceEquals(existing, TypeSymbol.Void))
                        methods[methodName] = TypeSymbol.Unknown;
                }
                else
                {
                    // An async Sub is seen by callers as returning Task.
                    methods[methodName] = sub.IsAsync ? TypeSymbol.Task : TypeSymbol.Void;
                }

                var subDescriptor = BuildMethodDescriptor(
                    methodName, sub.Parameters, TypeSymbol.Void, sub.IsShared, sub.Access, sub.IsAbstract,
                    typeParameters: sub.TypeParameters, declaredReturnTypeName: null, deprecation: sub.Deprecation, isAsync: sub.IsAsync);
                AddSignature(methodSignatures, methodName, subDescriptor);
                RecordCallableDeclaration(member, new ResolvedCallableDeclaration(
                    typeName, BuildExactMethodName(subDescriptor, false), subDescriptor), true);
                // Track Extends methods for object extension
                if (sub.Parameters.Count > 0 && sub.Parameters[0].IsExtends)
                    RegisterExtensionMethod(sub.Parameters[0], subDescriptor, typeName);
                }
                finally { RestoreGenericTypeParameters(previousGenericTypeParameters); }
            }
            else if (member is FunctionDeclaration func)
            {
                var previousGenericTypeParameters = RegisterGenericTypeParameters(func.TypeParameters);
                try
                {
                var methodName = func.Name.Lexeme;
                // A Function without a declared return type gets Unknown.
                var returnType = func.ReturnType.HasValue ? ResolveDeclaredType(func.ReturnType.Value, func.IsArrayReturn) : TypeSymbol.Unknown;

                // A Function collapses the summary to Unknown only when an earlier overload was
                // Void. Otherwise the first overload's type is kept; for example, Integer then
                // String stays Integer.
                if (methods.TryGetValue(methodName, out var existing))
                {
                    if (ReferenceEquals(existing, TypeSymbol.Void))
                        methods[methodName] = TypeSymbol.Unknown;
                }
                else
                {
                    // An async Function's summary is the caller-visible Task or Task(Of T).
                    methods[methodName] = func.IsAsync ? GetCallerVisibleAsyncReturnType(returnType) : returnType;
                }

                var funcDescriptor = BuildMethodDescriptor(
                    methodName, func.Parameters, returnType, func.IsShared, func.Access, func.IsAbstract, func.IsArrayReturn,
                    func.TypeParameters, func.ReturnType?.Lexeme, func.Deprecation, func.IsAsync);
                AddSignature(methodSignatures, methodName, funcDescriptor);
                RecordCallableDeclaration(member, new ResolvedCallableDeclaration(
                    typeName, BuildExactMethodName(funcDescriptor, false), funcDescriptor), true);
                // Track Extends methods for object extension
                if (func.Parameters.Count > 0 && func.Parameters[0].IsExtends)
                    RegisterExtensionMethod(func.Parameters[0], funcDescriptor, typeName);
                }
                finally { RestoreGenericTypeParameters(previousGenericTypeParameters); }
            }
        }

        // Assignment replaces any earlier registration for this type name rather than merging with
        // it.
        _classMethods[typeName] = methods;
        _classMethodSignatures[typeName] = methodSignatures;
    }

    private void RegisterEventsForType(string typeName, IEnumerable<Statement> members)
    {
        var events = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in members)
        {
            if (member is not EventDeclaration evt)
            {
                continue;
            }

            // A repeated event name overwrites the earlier descriptor, so the last declaration
            // wins.
            events[evt.Name.Lexeme] = BuildEventDescriptor(evt);
        }

        _classEvents[typeName] = events;
    }

    private void RegisterEventHandlersForType(string typeName, IEnumerable<Statement> members)
    {
        var handlers = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);

        foreach (var handler in members.OfType<EventHandlerDeclaration>())
        {
            // A handler without a declared return type returns Void.
            var returnType = handler.ReturnType.HasValue ? ResolveDeclaredType(handler.ReturnType.Value, handler.IsArrayReturn) : TypeSymbol.Void;
            // This is an indexer lookup, so typeName must already be in _classRegistry before
            // handlers are registered.
            var owningType = _classRegistry[typeName];
            // A handler named Run on a CommandLineApplication or WorkerApplication subtype is
            // treated as async, so its descriptor type becomes Task or Task(Of T).
            var commandLineRunHandlerShouldPersistLoop = handler.Name.Lexeme.Equals("Run", StringComparison.OrdinalIgnoreCase) &&
                (IsTypeOrSubtype(owningType, TypeSymbol.CommandLineApplication) || IsTypeOrSubtype(owningType, TypeSymbol.WorkerApplication));
            // The descriptor name carries a prefix (Run becomes "$handler_Run"), while the
            // dictionary key stays the bare handler name. Handlers are always private and
            // instance-level.
            var descriptor = BuildMethodDescriptor(
                "$handler_" + handler.Name.Lexeme,
                handler.Parameters,
                returnType,
                isShared: false,
                access: AccessModifier.Private,
                isAbstract: false,
                isArrayReturn: handler.IsArrayReturn,
                typeParameters: null,
                declaredReturnTypeName: handler.ReturnType?.Lexeme,
                deprecation: null,
                isAsync: handler.IsAsync || commandLineRunHandlerShouldPersistLoop);

            handlers[handler.Name.Lexeme] = descriptor;
            RecordCallableDeclaration(handler, new ResolvedCallableDeclaration(
                typeName, BuildExactMethodName(descriptor, false), descriptor), true);
        }

        _classEventHandlers[typeName] = handlers;
    }

    /// <summary>
    /// Void becomes Task; any other type T becomes Task(Of T), so Integer becomes Task(Of Integer).
    /// </summary>
    private static TypeSymbol GetCallerVisibleAsyncReturnType(TypeSymbol returnType) =>
        ReferenceEquals(returnType, TypeSymbol.Void) ? TypeSymbol.Task : TypeSymbol.TaskOf(returnType);

    /// <summary>
    /// Type holds the caller-visible type, wrapped in Task when async, while DeclaredReturnTypeName
    /// keeps the source spelling. TypeParameterConstraints runs parallel to TypeParameters and is
    /// resolved now, so the method's type parameters must already be registered. A type parameter
    /// without constraints gets an empty list.
    /// </summary>
    private MemberDescriptor BuildMethodDescriptor(string name, List<Parameter> parameters, TypeSymbol returnType, bool isShared, AccessModifier access = AccessModifier.Public, bool isAbstract = false, bool isArrayReturn = false, List<GenericTypeParameter>? typeParameters = null, string? declaredReturnTypeName = null, DeprecationInfo? deprecation = null, bool isAsync = false)
    {
        var paramDescriptors = new List<ParameterDescriptor>();
        foreach (var p in parameters)
        {
            var pType = ResolveParameterSignatureType(p);
            paramDescriptors.Add(new ParameterDescriptor
            {
                Name = p.Name.Lexeme,
                Type = pType,
                DeclaredTypeName = p.TypeName?.Lexeme,
                IsOptional = p.IsOptional,
                IsByRef = p.IsByRef,
                IsParamArray = p.IsParamArray,
                IsArray = p.IsArray,
                IsAssigns = p.IsAssigns,
                IsExtends = p.IsExtends
            });
        }
        return new MemberDescriptor
        {
            Name = name,
            Kind = MemberDescriptorKind.Method,
            Type = isAsync ? GetCallerVisibleAsyncReturnType(returnType) : returnType,
            DeclaredReturnTypeName = declaredReturnTypeName,
            Parameters = paramDescriptors,
            TypeParameters = typeParameters != null ? [.. typeParameters] : [],
            TypeParameterConstraints = typeParameters?.Select(parameter => parameter.Constraints?.Select(constraint => ResolveTypeName(constraint.Lexeme)).ToList() ?? [])
                .ToList() ?? [],
            Access = access,
            IsShared = isShared,
            IsAbstract = isAbstract,
            IsArrayReturn = isArrayReturn,
            IsAsync = isAsync,
            Deprecation = deprecation
        };
    }

    /// <summary>
    /// Maps event parameters exactly as method parameters are mapped. The descriptor sets no
    /// access, shared or async flags, and an event without a return type is Void.
    /// </summary>
    private MemberDescriptor BuildEventDescriptor(EventDeclaration evt)
    {
        var paramDescriptors = new List<ParameterDescriptor>();
        foreach (var p in evt.Parameters)
        {
            var pType = ResolveParameterSignatureType(p);
            paramDescriptors.Add(new ParameterDescriptor
            {
                Name = p.Name.Lexeme,
                Type = pType,
                DeclaredTypeName = p.TypeName?.Lexeme,
                IsOptional = p.IsOptional,
                IsByRef = p.IsByRef,
                IsParamArray = p.IsParamArray,
                IsArray = p.IsArray,
                IsAssigns = p.IsAssigns,
                IsExtends = p.IsExtends
            });
        }

        var returnType = evt.ReturnType.HasValue
            ? ResolveDeclaredType(evt.ReturnType.Value, evt.IsArrayReturn)
            : TypeSymbol.Void;

        return new MemberDescriptor
        {
            Name = evt.Name.Lexeme,
            Kind = MemberDescriptorKind.Event,
            Type = returnType,
            DeclaredReturnTypeName = evt.ReturnType?.Lexeme,
            Parameters = paramDescriptors,
            IsArrayReturn = evt.IsArrayReturn,
            Deprecation = evt.Deprecation
        };
    }

    /// <summary>
    /// Only assembles a property descriptor from already-resolved values; no type resolution or
    /// validation happens here.
    /// </summary>
    private static MemberDescriptor BuildPropertyDescriptor(string name, TypeSymbol type, AccessModifier access, bool isShared, bool isReadonly, bool isComputed = false, bool isGetterEmpty = false, bool isSetterEmpty = false, DeprecationInfo? deprecation = null, string? declaredTypeName = null)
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

    private void RegisterExtensionMethod(Parameter extendsParam, MemberDescriptor descriptor, string owner)
    {
        // Register under the raw declared type name.
        var key = extendsParam.TypeName.HasValue ? extendsParam.TypeName.Value.Lexeme : "Object";
        if (!_extensionMethods.TryGetValue(key, out var list))
        {
            list = [];
            _extensionMethods[key] = list;
        }
        list.Add(descriptor);
        // Record the (first-declaring) owning type by reference so entries that
        // share `key` can never overwrite each other's owner.
        _extensionMethodOwners.TryAdd(descriptor, owner);
    }


    /// <summary>
    /// Overloads are appended in declaration order, with the list created on first use; duplicates
    /// are not filtered.
    /// </summary>
    private static void AddSignature(Dictionary<string, List<MemberDescriptor>> signatures, string methodName, MemberDescriptor descriptor)
    {
        if (!signatures.TryGetValue(methodName, out var list))
        {
            list = [];
            signatures[methodName] = list;
        }
        list.Add(descriptor);
    }


    /// <summary>
    /// Same accumulation as AddSignature, but into the shared global signature table.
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

    /// <summary>
    /// Names are compared case-insensitively. Var declarations join the check only when
    /// includeVarDeclarations is true; other member kinds are ignored.
    /// </summary>
    private void ValidateUniquePropertyNames(
        string typeKind,
        string typeName,
        IEnumerable<Statement> members,
        bool includeVarDeclarations = false)
    {
        var properties = new Dictionary<string, SourceLocation>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in members)
        {
            switch (member)
            {
                case PropertyDeclaration property:
                    ValidateUniqueName(property.Name.Lexeme, property.Name.Location);
                    break;
                case VarDeclaration variable when includeVarDeclarations:
                    ValidateUniqueName(variable.Name.Lexeme, variable.Name.Location);
                    break;
            }
        }

        void ValidateUniqueName(string name, SourceLocation location)
        {
            // The first declaration keeps its place, and each later duplicate is reported at its
            // own location with code TELSAREN3007. For example, Property Name followed by Var NAME
            // reports on NAME when Vars are included.
            if (properties.TryAdd(name, location)) return;

            Error(
                $"{typeKind} '{typeName}' already declares a member named '{name}'. Property, constant, and Var names in the same type must be unique.",
                location,
                "TELSAREN3007"
            );
        }
    }
}
