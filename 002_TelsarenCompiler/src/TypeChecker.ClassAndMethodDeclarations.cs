/*
 * Type-checks Sub, Function, Class and constructor declarations for the TypeChecker visitor. The
 * two callable visitors first check special names (extension methods, Operator_Convert,
 * Operator_Subscript, generated event handlers) and return early for abstract members or for
 * callables nested in a member body. Otherwise they open a child scope on _environment, swap in
 * the generic-parameter state, check the parameters and body, and emit warnings. They then restore
 * the saved state in reverse order and may bind the callable's name in the enclosing scope. The
 * class visitor resolves the qualified name and superclass, records private members for
 * unused-member warnings, checks every member inside a class scope that defines "me" and "super",
 * then runs the cross-member validations. Every visitor returns Void and reports problems through
 * Error and Warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

/// <summary>
/// Performs semantic analysis by walking the AST and type-checking every
/// statement.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    public TypeSymbol VisitSubDeclaration(SubDeclaration stmt)
    {
        // The using declaration disposes the catalog scope when the method exits, so the early
        // returns below release it too.
        using var memberCatalogScope = EnterMemberCatalog(stmt.Name.Lexeme);
        ValidateExtensionMethodContainer(stmt.Parameters, stmt.Location);
        ValidateOperatorConvertSub(stmt);
        ValidateOperatorSubscriptSub(stmt);
        string eventTypeName = "Method";
        string memberName = stmt.Name.Lexeme;
        // For a generated event handler, the complexity and Async warnings name the event member
        // rather than the sub. The return type is validated as Void because a Sub yields nothing.
        bool isGeneratedEventHandler = TryGetGeneratedEventHandlerInfo(stmt.Name.Lexeme, out var generatedMemberName, out _, out MemberDescriptor generatedEventInvokeDescriptor);
        if (isGeneratedEventHandler)
        {
            eventTypeName = "Event";
            memberName = generatedMemberName;
            ValidateGeneratedEventHandlerReturnType(memberName, TypeSymbol.Void, stmt.Name.Location, generatedEventInvokeDescriptor);
        }

        // Abstract members have no body, so only the parameter declarations are checked, and no
        // scope is opened.
        if (stmt.IsAbstract)
        {
            ValidateParametersDeclareTypes(stmt.Parameters);
            foreach (var param in stmt.Parameters) WarnIfShadowingMember(param.Name, "Parameter");
            return TypeSymbol.Void;
        }

        // This runs against the enclosing environment, before any new scope exists. It fails only
        // when the Sub sits inside a class member that already has a method name or an expected
        // return type.
        if (IsCallableDeclaredInsideTypeMemberBody(_environment))
        {
            Error("Sub declarations are not allowed inside methods, constructors, properties, or event handlers. Move this handler to the class or module body.", stmt);
            return TypeSymbol.Void;
        }

        var outerEnvironment = _environment;
        // This must be computed from the outer environment, before BeginScope replaces
        // _environment.
        var defineInOuterScope = ShouldDefineCallableNameInEnclosingScope(outerEnvironment, stmt);
        // Parameters and locals live in this child scope and disappear when outerEnvironment is
        // restored below.
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = TypeSymbol.Void;
        _environment.ExpectedReturnIsArray = false;
        _environment.CurrentMethodName = stmt.Name.Lexeme;
        _environment.CurrentMethodIsShared = stmt.IsShared;
        _environment.IsInAsyncMethod = stmt.IsAsync;
        _environment.StartCallableAnalysis();
        ApplyGeneratedEventHandlerMeType(stmt.Name.Lexeme);
        var typeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);
        // The previous mapping is saved so a callable checked inside another generic callable gets
        // its own entries, and the outer ones come back afterwards.
        var runtimeGenericMethodParameters = _runtimeGenericMethodParameters;
        // Distinct with a case-insensitive comparer keeps ToDictionary from seeing a duplicate
        // key: type parameters T and t become one entry. A null TypeParameters list yields an
        // empty dictionary.
        _runtimeGenericMethodParameters = stmt.TypeParameters?
            .Select(p => p.Name.Lexeme)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(name => name, name => _classRegistry[name], StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        // Parameters are defined after the generic parameters are registered, so parameter types
        // can name them.
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex(eventTypeName, memberName, stmt.Body, stmt.Name.Location, stmt.Name.Lexeme.Length);
        // HasAwaitExpression reflects the body check just performed. For generated handlers the
        // message reads "event Name" instead of "sub 'Name'".
        if (stmt.IsAsync && !_environment.HasAwaitExpression) Warning($"Async {(string.Equals(eventTypeName, "Event", StringComparison.OrdinalIgnoreCase) ? $"event {memberName}" : $"sub '{stmt.Name.Lexeme}'")} has no Await expressions.", stmt.Location, WarningCategory.AsyncWithoutAwait, stmt.Name.Lexeme.Length);
        // Both unused warnings run while the callable's scope is still current, so they see its
        // parameters and locals.
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        // A callable nested in a non-root scope that has no resolved declaration yet is recorded
        // as a local with a null declaring type. The ContainsKey guard keeps an earlier record
        // from being replaced.
        if (defineInOuterScope && !outerEnvironment.IsRootScope && !_resolvedCallableDeclarations.ContainsKey(stmt))
        {
            var invokeDescriptor = BuildMethodDescriptor(stmt.Name.Lexeme, stmt.Parameters, TypeSymbol.Void, stmt.IsShared, isAsync: stmt.IsAsync, typeParameters: stmt.TypeParameters);
            RecordCallableDeclaration(stmt, new ResolvedCallableDeclaration(null, BuildExactMethodName(invokeDescriptor), invokeDescriptor) { IsLocal = true });
        }
        // State is restored in the reverse order it was set up. After this point _environment is
        // the outer scope again.
        RestoreGenericTypeParameters(typeParameters);
        _runtimeGenericMethodParameters = runtimeGenericMethodParameters;
        _environment = outerEnvironment;
        if (defineInOuterScope)
        {
            // This runs after the restore, so the name is bound in the enclosing scope, where
            // later statements can call it.
            DefineCallableNameInEnclosingScope(stmt.Name.Lexeme, stmt);
        }
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitFunctionDeclaration(FunctionDeclaration stmt)
    {
        using var memberCatalogScope = EnterMemberCatalog(stmt.Name.Lexeme);
        ValidateExtensionMethodContainer(stmt.Parameters, stmt.Location);
        string eventTypeName = "Method";
        string memberName = stmt.Name.Lexeme;
        bool isGeneratedEventHandler = TryGetGeneratedEventHandlerInfo(stmt.Name.Lexeme, out var generatedMemberName, out _, out MemberDescriptor generatedEventInvokeDescriptor);
        if (isGeneratedEventHandler)
        {
            eventTypeName = "Event";
            memberName = generatedMemberName;
        }

        if (stmt.IsAbstract)
        {
            ValidateParametersDeclareTypes(stmt.Parameters);
            foreach (var param in stmt.Parameters) WarnIfShadowingMember(param.Name, "Parameter");
            return TypeSymbol.Void;
        }

        if (IsCallableDeclaredInsideTypeMemberBody(_environment))
        {
            Error("Function declarations are not allowed inside methods, constructors, properties, or event handlers. Move this function to the class or module body.", stmt);
            return TypeSymbol.Void;
        }

        var outerEnvironment = _environment;
        var defineInOuterScope = ShouldDefineCallableNameInEnclosingScope(outerEnvironment, stmt);
        _environment = _environment.BeginScope();
        // Unlike the Sub path, generic parameters are registered before the return type is
        // resolved, so Function F(Of T)() As T resolves T.
        var typeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);
        var runtimeGenericMethodParameters = _runtimeGenericMethodParameters;
        _runtimeGenericMethodParameters = stmt.TypeParameters?
            .Select(p => p.Name.Lexeme)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(name => name, name => _classRegistry[name], StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        // A missing return type resolves to Unknown rather than failing.
        var returnType = stmt.ReturnType.HasValue
            ? ResolveDeclaredType(stmt.ReturnType.Value, stmt.IsArrayReturn)
            : TypeSymbol.Unknown;
        ValidateOperatorConvertFunction(stmt, returnType);
        ValidateOperatorSubscriptFunction(stmt);
        // Generated handlers are checked against the resolved return type, not against Void as in
        // the Sub path.
        if (isGeneratedEventHandler) ValidateGeneratedEventHandlerReturnType(memberName, returnType, stmt.Name.Location, generatedEventInvokeDescriptor);

        _environment.ExpectedReturnType = returnType;
        _environment.ExpectedReturnIsArray = stmt.IsArrayReturn;
        _environment.CurrentMethodName = stmt.Name.Lexeme;
        _environment.CurrentMethodIsShared = stmt.IsShared;
        _environment.IsInAsyncMethod = stmt.IsAsync;
        _environment.StartCallableAnalysis();
        // The flag is cleared before the body is checked and read afterwards to decide the
        // missing-return warning.
        _currentMethodHasValueReturn = false;
        ApplyGeneratedEventHandlerMeType(stmt.Name.Lexeme);
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex(eventTypeName, memberName, stmt.Body, stmt.Name.Location, stmt.Name.Lexeme.Length);

        if (stmt.IsAsync && !_environment.HasAwaitExpression) Warning($"Async function '{stmt.Name.Lexeme}' has no Await expressions.", stmt.Location, WarningCategory.AsyncWithoutAwait, stmt.Name.Lexeme.Length);

        // Warn if a value-returning function has a body that never returns a value.
        // Skip for abstract/overridden methods and generated event handlers (body is external).
        if (!_currentMethodHasValueReturn && !stmt.IsAbstract && !stmt.IsOverride && !isGeneratedEventHandler)
        {
            // For Function F() As Integer() the text becomes " a value of type 'Integer()'".
            // Without a declared type it is just " a value".
            var returnTypeDesc = stmt.ReturnType is not null
                ? $" a value of type '{stmt.ReturnType.Value.Lexeme}{(stmt.IsArrayReturn ? "()" : "")}'"
                : " a value";
            var recommend = stmt.ReturnType is not null
                ? $"Either return a value of that type or change the method so it has no return value."
                : $"Either return a value or change the method so it has no return value.";
            Warning($"Function '{stmt.Name.Lexeme}' is declared to return{returnTypeDesc}, but no value is returned. {recommend}", stmt.Name.Location, WarningCategory.MethodCanBeSub, stmt.Name.Lexeme.Length);
        }
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        if (defineInOuterScope && !outerEnvironment.IsRootScope && !_resolvedCallableDeclarations.ContainsKey(stmt))
        {
            // Unlike the Sub record, this descriptor carries the resolved return type, the array
            // flag and the declared return type name.
            var invokeDescriptor = BuildMethodDescriptor(stmt.Name.Lexeme, stmt.Parameters, returnType, stmt.IsShared, isArrayReturn: stmt.IsArrayReturn, isAsync: stmt.IsAsync, typeParameters: stmt.TypeParameters, declaredReturnTypeName: stmt.ReturnType?.Lexeme);
            RecordCallableDeclaration(stmt, new ResolvedCallableDeclaration(null, BuildExactMethodName(invokeDescriptor), invokeDescriptor) { IsLocal = true });
        }
        RestoreGenericTypeParameters(typeParameters);
        _runtimeGenericMethodParameters = runtimeGenericMethodParameters;
        _environment = outerEnvironment;
        if (defineInOuterScope)
        {
            DefineCallableNameInEnclosingScope(stmt.Name.Lexeme, stmt);
        }
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Called with _environment already restored to the enclosing scope. A name at the root scope
    /// is bound as a top-level function; anywhere else it is bound as a nested closure.
    /// </summary>
    private void DefineCallableNameInEnclosingScope(string name, Statement declaration)
    {
        var callableKind = _environment.IsRootScope ? CallableBindingKind.TopLevelFunction : CallableBindingKind.NestedClosure;
        _environment.DefineCallableName(name, callableKind);
        // The declaration is also recorded as a value, so later uses of the name resolve back to
        // this statement.
        _environment.RecordValueDeclaration(name, new ResolvedValueDeclaration(declaration));
    }

    /// <summary>
    /// Returns false for a callable already resolved as a member of a type. It returns true outside
    /// any class. Inside a class it returns true only within a method body, where a method name or
    /// expected return type is set.
    /// </summary>
    private bool ShouldDefineCallableNameInEnclosingScope(TypeEnvironment environment, Statement declaration)
    {
        if (_resolvedCallableDeclarations.GetValueOrDefault(declaration)?.DeclaringTypeName is not null)
            return false;
        if (environment.CurrentClass is null)
            return true;

        return environment.CurrentMethodName is not null || environment.ExpectedReturnType is not null;
    }

    /// <summary>
    /// Same test as the last step above, without the resolved-declaration lookup. A Sub directly in
    /// a class body passes, but one inside that class's method fails.
    /// </summary>
    private static bool IsCallableDeclaredInsideTypeMemberBody(TypeEnvironment environment)
    {
        if (environment.CurrentClass is null)
            return false;

        return environment.CurrentMethodName is not null || environment.ExpectedReturnType is not null;
    }

    /// <summary>
    /// A callable counts as an extension only when its first parameter is marked Extends. It is
    /// accepted only when there is no current class and a module is active.
    /// </summary>
    private void ValidateExtensionMethodContainer(IReadOnlyList<Parameter> parameters, SourceLocation location)
    {
        if (parameters.Count == 0 || !parameters[0].IsExtends)
            return;
        if (_environment.CurrentClass is null && CurrentModuleQualifiedName is not null)
            return;
        Error("Extension methods must be declared inside a Module.", location);
    }

    /// <summary>
    /// Each rule reports separately, so one declaration can produce several errors.
    /// </summary>
    private void ValidateOperatorConvertFunction(FunctionDeclaration stmt, TypeSymbol returnType)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Convert", StringComparison.OrdinalIgnoreCase))
            return;

        var currentClass = _environment.CurrentClass;
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
            Error("Operator_Convert must be declared inside a class.", stmt.Name);
        if (!stmt.IsShared)
            Error("Operator_Convert must be declared as a Shared Function.", stmt.Name);
        if (stmt.TypeParameters != null && stmt.TypeParameters.Count > 0)
            Error("Operator_Convert cannot be generic.", stmt.Name);
        if (stmt.Parameters.Count != 1)
        {
            Error("Operator_Convert must have exactly one parameter.", stmt.Name);
        }
        else if (!IsPlainConversionParameter(stmt.Parameters[0]))
        {
            Error("Operator_Convert's parameter cannot be Optional, ByRef, ParamArray, Assigns, Extends, or an array parameter.", stmt.Parameters[0].Name);
        }

        if (stmt.ReturnType is null)
        {
            Error("Operator_Convert must declare a return type.", stmt.Name);
        }
        else if (currentClass is not null && currentClass != TypeSymbol.Unknown && returnType != TypeSymbol.Unknown && !returnType.Equals(currentClass))
        {
            Error($"Operator_Convert must return '{currentClass.Name}'.", stmt.ReturnType.Value);
        }

    }

    /// <summary>
    /// A Sub named Operator_Convert is always an error, because conversions must return a value.
    /// </summary>
    private void ValidateOperatorConvertSub(SubDeclaration stmt)
    {
        if (string.Equals(stmt.Name.Lexeme, "Operator_Convert", StringComparison.OrdinalIgnoreCase))
            Error("Operator_Convert must be declared as a Shared Function.", stmt.Name);
    }

    /// <summary>
    /// This is the getter form: an instance Function with at least one index parameter, none of
    /// them Assigns, and a declared return type.
    /// </summary>
    private void ValidateOperatorSubscriptFunction(FunctionDeclaration stmt)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Subscript", StringComparison.OrdinalIgnoreCase))
            return;
        var currentClass = _environment.CurrentClass;
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
            Error("Operator_Subscript must be declared inside a class.", stmt.Name);
        if (stmt.IsShared)
            Error("Operator_Subscript must be an instance method.", stmt.Name);
        if (stmt.IsAsync)
            Error("Operator_Subscript cannot be Async.", stmt.Name);
        if (stmt.TypeParameters != null && stmt.TypeParameters.Count > 0)
            Error("Operator_Subscript cannot be generic.", stmt.Name);
        if (stmt.Parameters.Count == 0)
            Error("Operator_Subscript must have at least one index parameter.", stmt.Name);
        if (stmt.Parameters.Any(p => p.IsAssigns))
            Error("Operator_Subscript getter parameters cannot use Assigns.", stmt.Name);
        if (stmt.ReturnType is null)
            Error("Operator_Subscript getter must declare a return type.", stmt.Name);
    }

    /// <summary>
    /// This is the setter form and needs at least two parameters, for example Sub
    /// Operator_Subscript(index As Integer, Assigns value As String).
    /// </summary>
    private void ValidateOperatorSubscriptSub(SubDeclaration stmt)
    {
        if (!string.Equals(stmt.Name.Lexeme, "Operator_Subscript", StringComparison.OrdinalIgnoreCase))
            return;
        var currentClass = _environment.CurrentClass;
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
            Error("Operator_Subscript must be declared inside a class.", stmt.Name);
        if (stmt.IsShared)
            Error("Operator_Subscript must be an instance method.", stmt.Name);
        if (stmt.IsAsync)
            Error("Operator_Subscript cannot be Async.", stmt.Name);
        if (stmt.TypeParameters != null && stmt.TypeParameters.Count > 0)
            Error("Operator_Subscript cannot be generic.", stmt.Name);
        if (stmt.Parameters.Count < 2)
            Error("Operator_Subscript setter must have at least one index parameter and a final Assigns value parameter.", stmt.Name);
        else if (!stmt.Parameters[^1].IsAssigns)
            Error("Operator_Subscript setter must use Assigns on the final value parameter.", stmt.Parameters[^1].Name);
    }

    /// <summary>
    /// True only when none of the six parameter modifiers is set.
    /// </summary>
    private static bool IsPlainConversionParameter(Parameter parameter)
    {
        return !parameter.IsOptional && !parameter.IsByRef && !parameter.IsParamArray
            && !parameter.IsAssigns && !parameter.IsExtends && !parameter.IsArray;
    }
    // ---- Declarations ----

    public TypeSymbol VisitClassDeclaration(ClassDeclaration stmt)
    {
        // A name cached in _classTypeNames takes precedence. Otherwise the name is qualified with
        // the current module.
        var resolvedTypeName = _classTypeNames.TryGetValue(stmt, out var cachedTypeName)
            ? cachedTypeName
            : QualifyTypeName(stmt.Name.Lexeme, this.CurrentModuleQualifiedName);
        string declaredTypeName = stmt.Name.Lexeme;
        // An unregistered class leaves classType as Unknown, which turns off the self-inheritance
        // and generic construction steps below.
        TypeSymbol classType = _classRegistry.TryGetValue(resolvedTypeName, out var registeredSymbol)
            ? registeredSymbol
            : TypeSymbol.Unknown;
        // Generic class parameters are registered before the superclass is resolved, so the
        // superclass can refer to them.
        var typeParameters = RegisterGenericTypeParameters(stmt.TypeParameters);

        TypeSymbol? superClass = null;
        if (stmt.SuperClass is not null)
        {
            superClass = ResolveType(stmt.SuperClass.Value);
            if (!_builtInApiCatalog.CanInheritType(superClass.Name))
                Error($"Type '{superClass.Name}' cannot be inherited.", stmt.SuperClass.Value);
            if (superClass == TypeSymbol.Unknown)
            {
                Error($"Unknown superclass '{stmt.SuperClass.Value.Lexeme}'.", stmt.SuperClass.Value);
            }
            else if (superClass == TypeSymbol.URL)
            {
                Error("Classes cannot inherit from immutable URL values.", stmt.SuperClass.Value);
            }
            else if (classType != TypeSymbol.Unknown && superClass == classType)
            {
                Error($"Class '{resolvedTypeName}' cannot inherit from itself.", stmt.SuperClass.Value);
                // After a self-inheritance error, checking continues with the registered parent,
                // or Object when there is none.
                superClass = classType.Parent ?? TypeSymbol.Object;
            }
        }

        var runtimeClassType = classType;
        // A generic class is constructed over its own type parameters. Its parent then replaces
        // the resolved superclass, including the fallback above.
        if (classType != TypeSymbol.Unknown && stmt.TypeParameters?.Count > 0)
        {
            var typeArguments = stmt.TypeParameters.Select(parameter => ResolveTypeName(parameter.Name.Lexeme)).ToList();
            runtimeClassType = ConstructUserDefinedType(classType, typeArguments);
            superClass = runtimeClassType.Parent;
        }
        CheckExceptionSubclassName(resolvedTypeName, declaredTypeName, superClass, stmt.Name.Location, stmt.Name.Lexeme.Length);
        CheckRedundantInterfaceImplementations(stmt, resolvedTypeName, superClass);

        ValidateUniquePropertyNames("Class", resolvedTypeName, stmt.Members, includeVarDeclarations: true);
        ValidateNoPropertyMethodNameConflicts("Class", resolvedTypeName, stmt.Members, includeVarDeclarations: true);
        // Private methods, non-computed private properties (as fields) and all constants are
        // recorded by case-insensitive name before members are checked. A later duplicate
        // overwrites the earlier location.
        foreach (var member in stmt.Members)
        {
            if (member is SubDeclaration { Access: AccessModifier.Private } sub)
            {
                if (!_privateMethodDeclarations.ContainsKey(resolvedTypeName))
                    _privateMethodDeclarations[resolvedTypeName] = new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateMethodDeclarations[resolvedTypeName][sub.Name.Lexeme] = (sub.Name.Location, sub.Name.Lexeme.Length);
            }
            else if (member is FunctionDeclaration { Access: AccessModifier.Private } func)
            {
                if (!_privateMethodDeclarations.ContainsKey(resolvedTypeName))
                    _privateMethodDeclarations[resolvedTypeName] = new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateMethodDeclarations[resolvedTypeName][func.Name.Lexeme] = (func.Name.Location, func.Name.Lexeme.Length);
            }
            else if (member is PropertyDeclaration { Access: AccessModifier.Private, IsComputed: false } prop)
            {
                if (!_privateFieldDeclarations.ContainsKey(resolvedTypeName))
                    _privateFieldDeclarations[resolvedTypeName] = new Dictionary<string, (SourceLocation, int)>(StringComparer.OrdinalIgnoreCase);
                _privateFieldDeclarations[resolvedTypeName][prop.Name.Lexeme] = (prop.Name.Location, prop.Name.Lexeme.Length);
            }
            else if (member is ConstDeclaration constant)
            {
                RegisterPrivateConstantDeclaration(resolvedTypeName, declaredTypeName, constant);
            }
        }

        var outerEnv = _environment;
        _environment = _environment.BeginScope();
        _environment.CurrentClass = runtimeClassType;
        _environment.CurrentSuperclass = superClass;
        // "me" is bound to the constructed type for generic classes, so member access inside sees
        // the type parameters. "super" is bound only when a superclass exists.
        _environment.Define("me", runtimeClassType);
        if (superClass is not null) _environment.Define("super", superClass);

        PushClassTypeContext(resolvedTypeName);
        var classRegion = RecordScopeRegion(stmt.Span);
        _currentScopeRegionId = classRegion.Id;
        // The finally block restores the scope region and class type context even if a member
        // check throws. Generic parameters and _environment are restored only after it.
        try
        {
            RegisterJoinedHandlerMeTypes(stmt, runtimeClassType);
            foreach (var member in stmt.Members)
            {
                CheckStatement(member);
            }
            // These validations run after every member has been checked.
            ValidateInterfaceImplementations(stmt);
            ValidateOverrideDeclarations(stmt);
            ValidateNoShadowingWithoutOverride(stmt);
        }
        finally
        {
            _currentScopeRegionId = classRegion.ParentId;
            PopClassTypeContext();
        }

        RestoreGenericTypeParameters(typeParameters);
        _environment = outerEnv;
        // Unused-member warnings come after all members are checked, so every use inside the class
        // has been seen.
        EmitUnusedPrivateMethodWarnings(resolvedTypeName);
        EmitUnusedFieldWarnings(resolvedTypeName);
        EmitUnusedConstantWarnings(resolvedTypeName);
        // The type is bound in the outer scope under its unqualified declared name, using the
        // registered symbol rather than the constructed generic one.
        _environment.DefineType(declaredTypeName, classType);
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitConstructorDeclaration(ConstructorDeclaration stmt)
    {
        // Constructors use the fixed catalog name "Constructor" and set no method name.
        using var memberCatalogScope = EnterMemberCatalog("Constructor");
        var outerEnv = _environment;
        _environment = _environment.BeginScope();
        // Constructors don't return a value; use Void so `Return` with a value triggers an error.
        _environment.ExpectedReturnType = TypeSymbol.Void;
        _environment.ExpectedReturnIsArray = false;
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        // An empty member name and zero length are passed because a constructor has no name token.
        WarnIfMethodTooComplex("Constructor", "", stmt.Body, stmt.Location, 0);
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        _environment = outerEnv;
        return TypeSymbol.Void;
    }
}
