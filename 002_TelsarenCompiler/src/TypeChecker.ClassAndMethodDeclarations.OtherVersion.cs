/*
 * Type-checks sub, function, class and constructor declarations, plus the shape rules for
 * Operator_Convert, Operator_Subscript and extension methods. Each callable visitor saves
 * `_environment`, opens a child scope and records there the expected return type, method name,
 * Shared and Async flags. It then binds generic type parameters and parameters, checks the body
 * and emits warnings, and restores the saved state in reverse order. The class visitor records
 * private members for unused-member warnings, then checks every member in a scope where `me` is
 * the class and `super` its superclass. Errors use code "TYP000", and most checks keep going after
 * reporting one.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Always returns Void. The validators and the nested-declaration test run before `BeginScope`,
    /// so they see the enclosing scope's `CurrentClass` rather than the sub's own scope.
    /// </summary>
    public TypeSymbol VisitSubDeclaration(SubDeclaration stmt)
    {
        // A `using` declaration, so the catalog entry is disposed when the method exits on any
        // path, including the two early returns.
        using var memberCatalog = EnterMemberCatalog(stmt.Name.Lexeme);
        // These three only report errors. A sub named Operator_Convert, or a malformed setter, is
        // still checked in full afterwards.
        ValidateExtensionMethodContainer(stmt.Parameters, stmt.Location);
        ValidateOperatorConvertSub(stmt);
        ValidateOperatorSubscriptSub(stmt);
        var callableKind = "Method";
        var callableDisplayName = stmt.Name.Lexeme;
        // For a generated event handler, diagnostics say "Event" and use the event's name, not the
        // handler's lexeme. A sub's return type is always passed as Void to the return-type check.
        var isGeneratedEventHandler = TryGetGeneratedEventHandlerInfo(
            stmt.Name.Lexeme,
            out var generatedEventName,
            out _,
            out var generatedEventDescriptor);
        if (isGeneratedEventHandler)
        {
            callableKind = "Event";
            callableDisplayName = generatedEventName!;
            ValidateGeneratedEventHandlerReturnType(
                callableDisplayName,
                TypeSymbol.Void,
                stmt.Name.Location,
                generatedEventDescriptor);
        }

        // Abstract subs open no scope and bind no name in the enclosing scope. Only the parameter
        // declarations are examined.
        if (stmt.IsAbstract)
        {
            ValidateParametersDeclareTypes(stmt.Parameters);

            foreach (var parameter in stmt.Parameters)
                WarnIfShadowingMember(parameter.Name, "Parameter");

            // Abstract subs have no body, so there is nothing further to check.
            return TypeSymbol.Void;
        }

        // Returns before any scope is opened, so there is no environment or generic state to
        // restore on this path.
        if (IsCallableDeclaredInsideTypeMemberBody(_environment))
        {
            Error("Sub declarations are not allowed inside methods, constructors, properties, or event handlers. " +
                  "Move this handler to the class or module body.",
                stmt, "TYP000");
            return TypeSymbol.Void;
        }

        // The enclosing scope is saved here and restored below. It is later the target for binding
        // the sub's own name.
        var outerEnvironment = _environment;
        // Evaluated against the enclosing scope before `BeginScope` replaces `_environment`. After
        // that, the fields it inspects would describe the sub itself.
        var shouldDefineName = ShouldDefineCallableNameInEnclosingScope(outerEnvironment, stmt);
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = TypeSymbol.Void;
        _environment.ExpectedReturnIsArray = false;
        _environment.CurrentMethodName = stmt.Name.Lexeme;
        _environment.CurrentMethodIsShared = stmt.IsShared;
        _environment.IsInAsyncMethod = stmt.IsAsync;
        // Called after the scope's return, name, Shared and Async fields are set, and before
        // parameters are defined or the body is checked.
        _environment.StartCallableAnalysis();

        ApplyGeneratedEventHandlerMeType(stmt.Name.Lexeme);
        // The previous bindings are kept so that the class's or outer method's type parameters
        // come back after this sub.
        var previousTypeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);
        var previousRuntimeGenericMethodParameters = _runtimeGenericMethodParameters;
        // Maps each type-parameter name case-insensitively to its `_classRegistry` entry; e.g.
        // `(Of T, U)` gives {T, U}. `Distinct` keeps `T` and `t` from reaching `ToDictionary` as
        // one key twice. A null list yields an empty map.
        _runtimeGenericMethodParameters = stmt.TypeParameters
            ?.Select(parameter => parameter.Name.Lexeme)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(name => name, name => _classRegistry[name], StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);

        // Parameters are bound before the body is checked, so references to them in the body
        // resolve in this scope.
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex(callableKind, callableDisplayName, stmt.Body, stmt.Name.Location,
            stmt.Name.Lexeme.Length);

        // `HasAwaitExpression` reflects the body just checked. An event handler is worded "Async
        // event Click ..."; any other sub is worded "Async sub 'Foo' ...".
        if (stmt.IsAsync && !_environment.HasAwaitExpression)
        {
            var asyncKind = string.Equals(callableKind, "Event", StringComparison.OrdinalIgnoreCase)
                ? $"event {callableDisplayName}"
                : $"sub '{stmt.Name.Lexeme}'";
            Warning(
                $"Async {asyncKind} has no Await expressions.",
                stmt.Location,
                WarningCategory.AsyncWithoutAwait,
                stmt.Name.Lexeme.Length);
        }

        // Emitted while the sub's own scope is still current, before the outer environment is put
        // back.
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        // Only a callable bound by name inside a non-root scope, and not already resolved, is
        // recorded as local. Its descriptor is Public and non-Shared, has no declaring type, and
        // is named by `BuildExactMethodName`.
        if (shouldDefineName && !outerEnvironment.IsRootScope &&
            !_resolvedCallableDeclarations.ContainsKey(stmt))
        {
            var localDescriptor = BuildMethodDescriptor(
                stmt.Name.Lexeme,
                stmt.Parameters,
                TypeSymbol.Void,
                stmt.IsShared,
                AccessModifier.Public,
                false,
                false,
                stmt.TypeParameters,
                null,
                isAsync: stmt.IsAsync);
            RecordCallableDeclaration(
                stmt,
                new ResolvedCallableDeclaration(
                    null,
                    BuildExactMethodName(localDescriptor, false),
                    localDescriptor)
                {
                    IsLocal = true,
                });
        }

        // Restores in reverse of setup: generic parameters, runtime generic map, then the
        // environment.
        RestoreGenericTypeParameters(previousTypeParameters);
        _runtimeGenericMethodParameters = previousRuntimeGenericMethodParameters;
        _environment = outerEnvironment;
        // Runs after `_environment` is restored, so the name lands in the enclosing scope and not
        // in the sub's discarded scope.
        if (shouldDefineName)
        {
            DefineCallableNameInEnclosingScope(stmt.Name.Lexeme, stmt);
        }

        return TypeSymbol.Void;
    }

    /// <summary>
    /// Follows the same flow as `VisitSubDeclaration`. The return type is resolved only after the
    /// scope and generic parameters exist, so `Function F(Of T)() As T` resolves `T`. The operator
    /// validators run after that point, because they need the resolved type.
    /// </summary>
    public TypeSymbol VisitFunctionDeclaration(FunctionDeclaration stmt)
    {
        using var memberCatalog = EnterMemberCatalog(stmt.Name.Lexeme);
        ValidateExtensionMethodContainer(stmt.Parameters, stmt.Location);
        var callableKind = "Method";
        var callableDisplayName = stmt.Name.Lexeme;
        var isGeneratedEventHandler = TryGetGeneratedEventHandlerInfo(
            stmt.Name.Lexeme,
            out var generatedEventName,
            out _,
            out var generatedEventDescriptor);
        // Unlike subs, the event-handler return-type check waits until the declared return type is
        // resolved.
        if (isGeneratedEventHandler)
        {
            callableKind = "Event";
            callableDisplayName = generatedEventName!;
        }

        if (stmt.IsAbstract)
        {
            ValidateParametersDeclareTypes(stmt.Parameters);

            foreach (var parameter in stmt.Parameters)
                WarnIfShadowingMember(parameter.Name, "Parameter");

            // Abstract functions have no body, so there is nothing further to check.
            return TypeSymbol.Void;
        }

        if (IsCallableDeclaredInsideTypeMemberBody(_environment))
        {
            Error("Function declarations are not allowed inside methods, constructors, properties, or event handlers. " +
                  "Move this function to the class or module body.",
                stmt, "TYP000");
            return TypeSymbol.Void;
        }

        var outerEnvironment = _environment;
        var shouldDefineName = ShouldDefineCallableNameInEnclosingScope(outerEnvironment, stmt);
        _environment = _environment.BeginScope();
        var previousTypeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);
        var previousRuntimeGenericMethodParameters = _runtimeGenericMethodParameters;
        _runtimeGenericMethodParameters = stmt.TypeParameters
            ?.Select(parameter => parameter.Name.Lexeme)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(name => name, name => _classRegistry[name], StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);

        // With no `As` clause the return type is Unknown. That value is stored as the expected
        // type and used in the local descriptor.
        var returnType = stmt.ReturnType == null ? TypeSymbol.Unknown : ResolveDeclaredType(stmt.ReturnType.Value, stmt.IsArrayReturn);
        ValidateOperatorConvertFunction(stmt, returnType);
        ValidateOperatorSubscriptFunction(stmt);
        if (isGeneratedEventHandler)
            ValidateGeneratedEventHandlerReturnType(
                callableDisplayName,
                returnType,
                stmt.Name.Location,
                generatedEventDescriptor);
        _environment.ExpectedReturnType = returnType;
        _environment.ExpectedReturnIsArray = stmt.IsArrayReturn;
        _environment.CurrentMethodName = stmt.Name.Lexeme;
        _environment.CurrentMethodIsShared = stmt.IsShared;
        _environment.IsInAsyncMethod = stmt.IsAsync;
        _environment.StartCallableAnalysis();

        // Cleared before the body is checked. The test below reads it to decide whether any
        // statement returned a value.
        _currentMethodHasValueReturn = false;
        ApplyGeneratedEventHandlerMeType(stmt.Name.Lexeme);
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex(callableKind, callableDisplayName, stmt.Body, stmt.Name.Location,
            stmt.Name.Lexeme.Length);

        // Functions use the one wording "Async function 'Name'" whether or not they are generated
        // event handlers.
        if (stmt.IsAsync && !_environment.HasAwaitExpression)
            Warning($"Async function '{stmt.Name.Lexeme}' has no Await expressions.",
                stmt.Location, WarningCategory.AsyncWithoutAwait, stmt.Name.Lexeme.Length);

        // Overrides and generated event handlers are exempt. An example message is "Function
        // 'Total' is declared to return a value of type 'Integer()', but no value is returned."
        // The "()" is added for an array return.
        if (!_currentMethodHasValueReturn && !stmt.IsAbstract && !stmt.IsOverride && !isGeneratedEventHandler)
        {
            var typeDescription = stmt.ReturnType != null
                ? $" a value of type '{stmt.ReturnType.Value.Lexeme}{(stmt.IsArrayReturn ? "()" : "")}'"
                : " a value";
            var advice = stmt.ReturnType != null
                ? "Either return a value of that type or change the method so it has no return value."
                : "Either return a value or change the method so it has no return value.";
            Warning($"Function '{stmt.Name.Lexeme}' is declared to return{typeDescription}, but no value is returned. {advice}",
                stmt.Name.Location, WarningCategory.MethodCanBeSub, stmt.Name.Lexeme.Length);
        }

        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        if (shouldDefineName && !outerEnvironment.IsRootScope &&
            !_resolvedCallableDeclarations.ContainsKey(stmt))
        {
            // Unlike the sub case, the descriptor carries the resolved return type, the
            // array-return flag and the return type's lexeme.
            var localDescriptor = BuildMethodDescriptor(
                stmt.Name.Lexeme,
                stmt.Parameters,
                returnType,
                stmt.IsShared,
                AccessModifier.Public,
                false,
                stmt.IsArrayReturn,
                stmt.TypeParameters,
                stmt.ReturnType?.Lexeme,
                isAsync: stmt.IsAsync);
            RecordCallableDeclaration(
                stmt,
                new ResolvedCallableDeclaration(
                    null,
                    BuildExactMethodName(localDescriptor, false),
                    localDescriptor)
                {
                    IsLocal = true,
                });
        }

        RestoreGenericTypeParameters(previousTypeParameters);
        _runtimeGenericMethodParameters = previousRuntimeGenericMethodParameters;
        _environment = outerEnvironment;
        if (shouldDefineName)
        {
            DefineCallableNameInEnclosingScope(stmt.Name.Lexeme, stmt);
        }

        return TypeSymbol.Void;
    }

    /// <summary>
    /// Called after the caller restored `_environment`, so `IsRootScope` describes the enclosing
    /// scope. Root-scope names bind at file level; others bind at module level. Both cases also
    /// record the declaration for value lookup.
    /// </summary>
    private void DefineCallableNameInEnclosingScope(string name, Statement declaration)
    {
        // A root-scope declaration binds at file scope; any other enclosing scope binds it at
        // module scope.
        var bindingKind = _environment.IsRootScope
            ? CallableBindingKind.File
            : CallableBindingKind.Module;
        _environment.DefineCallableName(name, bindingKind);
        _environment.RecordValueDeclaration(name, new ResolvedValueDeclaration(declaration));
    }

    /// <summary>
    /// Returns false when the declaration was already resolved as a member of a type. Outside any
    /// class it returns true. Inside a class it returns true only when the enclosing scope is a
    /// member body.
    /// </summary>
    private bool ShouldDefineCallableNameInEnclosingScope(TypeEnvironment environment, Statement declaration)
    {
        if (_resolvedCallableDeclarations.GetValueOrDefault(declaration)?.DeclaringTypeName != null)
            return false;
        if (environment.CurrentClass == null)
            return true;

        // Nested callables should never become part of the enclosing type's member surface.
        return environment.CurrentMethodName != null || environment.ExpectedReturnType != null;
    }

    /// <summary>
    /// Gives the same member-body test as above, but is always false outside a class. A constructor
    /// scope counts too, since its expected return type is Void and so not null.
    /// </summary>
    private static bool IsCallableDeclaredInsideTypeMemberBody(TypeEnvironment environment)
    {
        if (environment.CurrentClass == null)
            return false;

        // Inside a class, a scope with a current method name or an expected return type is the
        // body of a method, constructor, event handler, or property accessor.
        return environment.CurrentMethodName != null || environment.ExpectedReturnType != null;
    }

    /// <summary>
    /// Applies only when the first parameter is marked Extends. It is accepted when there is no
    /// current class and a module name is set.
    /// </summary>
    private void ValidateExtensionMethodContainer(IReadOnlyList<Parameter> parameters, SourceLocation location)
    {
        if (parameters.Count == 0 || !parameters[0].IsExtends) return;
        if (_environment.CurrentClass == null && CurrentModuleQualifiedName != null) return;
        Error("Extension methods must be declared inside a Module.", location, "TYP000");
    }

    /// <summary>
    /// Does nothing unless the name is Operator_Convert, compared case-insensitively. Several
    /// errors can be reported for one declaration, since most checks do not return.
    /// </summary>
    private void ValidateOperatorConvertFunction(FunctionDeclaration stmt, TypeSymbol returnType)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Convert", StringComparison.OrdinalIgnoreCase))
            return;

        var containingClass = _environment.CurrentClass;
        if (containingClass == null || ReferenceEquals(containingClass, TypeSymbol.Unknown))
            Error("Operator_Convert must be declared inside a class.",
                stmt.Name, "TYP000");

        if (!stmt.IsShared)
            Error("Operator_Convert must be declared as a Shared Function.",
                stmt.Name, "TYP000");

        if (stmt.TypeParameters?.Count > 0)
            Error("Operator_Convert cannot be generic.",
                stmt.Name, "TYP000");

        // The per-parameter check runs only when there is exactly one parameter, so
        // `Parameters[0]` always exists there.
        if (stmt.Parameters.Count != 1)
        {
            Error("Operator_Convert must have exactly one parameter.",
                stmt.Name, "TYP000");
        }
        else if (!IsPlainConversionParameter(stmt.Parameters[0]))
        {
            Error("Operator_Convert's parameter cannot be Optional, ByRef, ParamArray, Assigns, Extends, or an array parameter.",
                stmt.Parameters[0].Name, "TYP000");
        }

        if (stmt.ReturnType == null)
        {
            Error("Operator_Convert must declare a return type.",
                stmt.Name, "TYP000");
            // Returns here because there is no return-type token to compare or to attach an error
            // to.
            return;
        }

        // A missing containing class was already reported above, so there is nothing to compare
        // the return type against.
        if (containingClass == null || ReferenceEquals(containingClass, TypeSymbol.Unknown))
            return;

        // An Unknown return type skips the comparison. Otherwise the function must return exactly
        // the containing class's type.
        if (!ReferenceEquals(returnType, TypeSymbol.Unknown) && !returnType.Equals(containingClass))
            Error($"Operator_Convert must return '{containingClass.Name}'.",
                stmt.ReturnType.Value, "TYP000");
    }

    /// <summary>
    /// Any sub with this name is rejected outright, because conversion operators must produce a
    /// value.
    /// </summary>
    private void ValidateOperatorConvertSub(SubDeclaration stmt)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Convert", StringComparison.OrdinalIgnoreCase))
            return;

        Error("Operator_Convert must be declared as a Shared Function.",
            stmt.Name, "TYP000");
    }

    /// <summary>
    /// Getter form: an instance, non-Async, non-generic function with at least one index parameter,
    /// none marked Assigns, and a declared return type.
    /// </summary>
    private void ValidateOperatorSubscriptFunction(FunctionDeclaration stmt)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Subscript", StringComparison.OrdinalIgnoreCase))
            return;

        var containingClass = _environment.CurrentClass;
        if (containingClass == null || ReferenceEquals(containingClass, TypeSymbol.Unknown))
            Error("Operator_Subscript must be declared inside a class.",
                stmt.Name, "TYP000");

        if (stmt.IsShared)
            Error("Operator_Subscript must be an instance method.",
                stmt.Name, "TYP000");

        if (stmt.IsAsync)
            Error("Operator_Subscript cannot be Async.",
                stmt.Name, "TYP000");

        if (stmt.TypeParameters is { Count: > 0 })
            Error("Operator_Subscript cannot be generic.",
                stmt.Name, "TYP000");

        if (stmt.Parameters.Count == 0)
            Error("Operator_Subscript must have at least one index parameter.",
                stmt.Name, "TYP000");

        if (stmt.Parameters.Any(p => p.IsAssigns))
            Error("Operator_Subscript getter parameters cannot use Assigns.",
                stmt.Name, "TYP000");

        if (stmt.ReturnType == null)
            Error("Operator_Subscript getter must declare a return type.",
                stmt.Name, "TYP000");
    }

    /// <summary>
    /// Setter form: the same instance, Async and generic rules as the getter, plus a parameter list
    /// of the shape `(index, ..., Assigns value)`.
    /// </summary>
    private void ValidateOperatorSubscriptSub(SubDeclaration stmt)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Subscript", StringComparison.OrdinalIgnoreCase))
            return;

        var containingClass = _environment.CurrentClass;
        if (containingClass == null || ReferenceEquals(containingClass, TypeSymbol.Unknown))
            Error("Operator_Subscript must be declared inside a class.",
                stmt.Name, "TYP000");

        if (stmt.IsShared)
            Error("Operator_Subscript must be an instance method.",
                stmt.Name, "TYP000");

        if (stmt.IsAsync)
            Error("Operator_Subscript cannot be Async.",
                stmt.Name, "TYP000");

        if (stmt.TypeParameters is { Count: > 0 })
            Error("Operator_Subscript cannot be generic.",
                stmt.Name, "TYP000");

        if (stmt.Parameters.Count < 2)
        {
            Error("Operator_Subscript setter must have at least one index parameter and a final Assigns value parameter.",
                stmt.Name, "TYP000");
            // Returning here means `Parameters[^1]` below is only read when at least two
            // parameters exist.
            return;
        }

        if (!stmt.Parameters[^1].IsAssigns)
            Error("Operator_Subscript setter must use Assigns on the final value parameter.",
                stmt.Parameters[^1].Name, "TYP000");
    }

    /// <summary>
    /// True only when all six modifiers are absent, so the parameter is a single by-value scalar.
    /// </summary>
    private static bool IsPlainConversionParameter(Parameter parameter)
    {
        return !parameter.IsOptional
               && !parameter.IsByRef
               && !parameter.IsParamArray
               && !parameter.IsAssigns
               && !parameter.IsExtends
               && !parameter.IsArray;
    }

    /// <summary>
    /// Always returns Void. A name already resolved in `_classTypeNames` takes priority; otherwise
    /// the declared name is qualified with the current module. A class missing from
    /// `_classRegistry` is checked as Unknown.
    /// </summary>
    public TypeSymbol VisitClassDeclaration(ClassDeclaration stmt)
    {
        var qualifiedClassName = _classTypeNames.TryGetValue(stmt, out var resolvedName)
            ? resolvedName
            : QualifyTypeName(stmt.Name.Lexeme, CurrentModuleQualifiedName);
        // The simple declared name, bound to the class type in the enclosing scope once checking ends.
        var classScopeName = stmt.Name.Lexeme;
        var classType = _classRegistry.TryGetValue(qualifiedClassName, out var registered)
            ? registered
            : TypeSymbol.Unknown;

        var previousTypeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);

        TypeSymbol? superclassType = null;
        if (stmt.SuperClass.HasValue)
        {
            // The inheritability check runs first, then exactly one of the Unknown, URL or
            // self-inheritance errors is reported.
            superclassType = ResolveType(stmt.SuperClass.Value);
            if (!_builtInApiCatalog.CanInheritType(superclassType.Name))
                Error($"Type '{superclassType.Name}' cannot be inherited.", stmt.SuperClass.Value, "TYP000");

            if (ReferenceEquals(superclassType, TypeSymbol.Unknown))
            {
                Error($"Unknown superclass '{stmt.SuperClass.Value.Lexeme}'.", stmt.SuperClass.Value, "TYP000");
            }
            else if (ReferenceEquals(superclassType, TypeSymbol.URL))
            {
                Error("Classes cannot inherit from immutable URL values.", stmt.SuperClass.Value, "TYP000");
            }
            else if (!ReferenceEquals(classType, TypeSymbol.Unknown) &&
                     ReferenceEquals(superclassType, classType))
            {
                Error($"Class '{qualifiedClassName}' cannot inherit from itself.", stmt.SuperClass.Value, "TYP000");
                // After the self-inheritance error, `super` falls back to the class's recorded
                // parent, or Object, so member checking can go on.
                superclassType = classType.Parent ?? TypeSymbol.Object;
            }
        }

        // A generic class instantiated at its own type arguments — the declared type used as the
        // enclosing scope for member bodies. Equal to `classType` for a non-generic class.
        var definedClassType = classType;
        // For `Class Box(Of T)` this builds Box(Of T) from the class's own parameters. The
        // superclass is then taken from that constructed type's parent, which replaces any value
        // set above.
        if (!ReferenceEquals(classType, TypeSymbol.Unknown) && stmt.TypeParameters is { Count: > 0 })
        {
            var typeParameterSymbols = stmt.TypeParameters
                .Select(parameter => ResolveTypeName(parameter.Name.Lexeme))
                .ToList();
            definedClassType = ConstructUserDefinedType(classType, typeParameterSymbols);
            superclassType = definedClassType.Parent;
        }

        CheckExceptionSubclassName(
            qualifiedClassName,
            stmt.Name.Lexeme,
            superclassType,
            stmt.Name.Location,
            stmt.Name.Lexeme.Length);
        CheckRedundantInterfaceImplementations(stmt, qualifiedClassName, superclassType);

        ValidateUniquePropertyNames("Class", qualifiedClassName, stmt.Members);
        ValidateNoPropertyMethodNameConflicts("Class", qualifiedClassName, stmt.Members);

        // Private members are gathered before any member is checked, and the unused warnings at
        // the end read these tables. A repeated name overwrites the earlier entry. Only
        // non-computed private properties count as fields.
        foreach (var member in stmt.Members)
        {
            if (member is SubDeclaration { Access: AccessModifier.Private } priv)
            {
                if (!_privateMethodDeclarations.ContainsKey(qualifiedClassName))
                    _privateMethodDeclarations[qualifiedClassName] =
                        new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateMethodDeclarations[qualifiedClassName][priv.Name.Lexeme] =
                    (priv.Name.Location, priv.Name.Lexeme.Length);
            }
            else if (member is FunctionDeclaration { Access: AccessModifier.Private } privFunc)
            {
                if (!_privateMethodDeclarations.ContainsKey(qualifiedClassName))
                    _privateMethodDeclarations[qualifiedClassName] =
                        new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateMethodDeclarations[qualifiedClassName][privFunc.Name.Lexeme] =
                    (privFunc.Name.Location, privFunc.Name.Lexeme.Length);
            }
            else if (member is PropertyDeclaration { Access: AccessModifier.Private, IsComputed: false } privProp)
            {
                if (!_privateFieldDeclarations.ContainsKey(qualifiedClassName))
                    _privateFieldDeclarations[qualifiedClassName] =
                        new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateFieldDeclarations[qualifiedClassName][privProp.Name.Lexeme] =
                    (privProp.Name.Location, privProp.Name.Lexeme.Length);
            }
            else if (member is ConstDeclaration privateConst)
            {
                // Every constant member is passed here, whatever its access modifier.
                RegisterPrivateConstantDeclaration(
                    qualifiedClassName,
                    stmt.Name.Lexeme,
                    privateConst);
            }
        }

        var outerEnvironment = _environment;
        _environment = _environment.BeginScope();
        _environment.CurrentClass = definedClassType;
        _environment.CurrentSuperclass = superclassType;

        // `me` is bound to the constructed type for generics, and `super` is bound only when a
        // superclass was resolved.
        _environment.Define("me", definedClassType);
        if (superclassType != null)
        {
            _environment.Define("super", superclassType);
        }

        PushClassTypeContext(qualifiedClassName);
        var scopeRegion = RecordScopeRegion(stmt.Span);
        _currentScopeRegionId = scopeRegion.Id;
        // The `finally` restores the scope-region id and class type context even if a member check
        // throws. The environment and generic parameters are restored only after a normal exit.
        try
        {
            foreach (var member in stmt.Members)
            {
                CheckStatement(member);
            }

            ValidateInterfaceImplementations(stmt);
            ValidateOverrideDeclarations(stmt);
            ValidateNoShadowingWithoutOverride(stmt);
        }
        finally
        {
            _currentScopeRegionId = scopeRegion.ParentId;
            PopClassTypeContext();
        }

        RestoreGenericTypeParameters(previousTypeParameters);

        _environment = outerEnvironment;

        // Runs after every member body is checked and the outer scope is back in place.
        EmitUnusedPrivateMethodWarnings(qualifiedClassName);
        EmitUnusedFieldWarnings(qualifiedClassName);
        EmitUnusedConstantWarnings(qualifiedClassName);

        // Binds the simple name to the registered, unconstructed class type, or to Unknown if the
        // class was never registered.
        _environment.DefineType(classScopeName, classType);

        return TypeSymbol.Void;
    }

    /// <summary>
    /// Always returns Void. The scope gets expected return type Void but no method name, and the
    /// catalog entry is named "Constructor". The complexity warning gets an empty display name and
    /// a zero length.
    /// </summary>
    public TypeSymbol VisitConstructorDeclaration(ConstructorDeclaration stmt)
    {
        using var memberCatalog = EnterMemberCatalog("Constructor");
        var outerEnvironment = _environment;
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = TypeSymbol.Void;
        _environment.ExpectedReturnIsArray = false;

        DefineParametersAndCheckDefaultValues(stmt.Parameters);

        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex("Constructor", "", stmt.Body, stmt.Location, 0);
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        _environment = outerEnvironment;
        return TypeSymbol.Void;
    }
}
