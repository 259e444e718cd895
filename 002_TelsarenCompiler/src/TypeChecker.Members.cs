/*
 * Type-checks the bodies of member-holding declarations and the event statements, and runs the
 * class-level checks that need every member registered. Each body visitor saves the checker's
 * shared state (the environment, the scope region id, the value-return flag), opens a fresh scope
 * with the callable's expected return type and other settings, checks the statements, emits
 * unused-item warnings, then puts the saved state back. Event statements resolve their event
 * through LookupEvent and record the result in per-statement maps keyed by the syntax node. The
 * class checks compare the signature tables (_classMethodSignatures, _classPropertyDescriptors)
 * against base classes and interfaces. BindOverrideDispatchNames then rewrites override
 * descriptors in both those tables and _resolvedCallableDeclarations.
 */
namespace Telsaren.Compiler;

/// <summary>
/// The body pass over the declarations that hold members (modules, namespaces, interfaces,
/// enums, properties, events and their handlers), the event statements, and the checks a class
/// gets once all its members are known.
/// </summary>
public partial class TypeChecker
{
    // ---- Containers ----

    public TypeSymbol VisitModuleDeclaration(ModuleDeclaration stmt)
    {
        // A name recorded for this node in _moduleTypeNames wins; otherwise the bare name is
        // qualified under the enclosing module, so nested modules get dotted names.
        var moduleName = _moduleTypeNames.TryGetValue(stmt, out var qualified)
            ? qualified
            : QualifyTypeName(stmt.Name.Lexeme, CurrentModuleQualifiedName);
        // The module context and scope region must both be in place before any member is checked,
        // because members look up names relative to them.
        PushModuleContext(moduleName);
        var region = RecordScopeRegion(stmt.Span);
        var parentRegion = _currentScopeRegionId;
        _currentScopeRegionId = region.Id;
        try
        {
            // Every member is checked before the unused warnings, so a use from any member of the
            // module counts.
            foreach (var member in stmt.Members)
                CheckStatement(member);
            EmitUnusedPrivateMethodWarnings(moduleName);
            EmitUnusedFieldWarnings(moduleName);
            EmitUnusedConstantWarnings(moduleName);
        }
        finally
        {
            // The finally block restores the parent region and pops the module even when a member
            // check throws, keeping nested modules balanced.
            _currentScopeRegionId = parentRegion;
            PopModuleContext();
        }
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Namespaces open no scope or context of their own; their members are checked in the
    /// surrounding one.
    /// </summary>
    public TypeSymbol VisitNamespaceDeclaration(NamespaceDeclaration stmt)
    {
        foreach (var member in stmt.Members)
            CheckStatement(member);
        return TypeSymbol.Void;
    }

    /// <summary>Interface members have no bodies; their signatures were registered in the member pass.</summary>
    public TypeSymbol VisitInterfaceDeclaration(InterfaceDeclaration stmt)
    {
        // Only Sub and Function members have their parameters checked for declared types; any
        // other member kind falls through the switch unchecked.
        foreach (var method in stmt.Methods)
        {
            switch (method)
            {
                case SubDeclaration sub:
                    ValidateParametersDeclareTypes(sub.Parameters);
                    break;
                case FunctionDeclaration function:
                    ValidateParametersDeclareTypes(function.Parameters);
                    break;
            }
        }
        return TypeSymbol.Void;
    }

    /// <summary>Enums are complete after the name pass, which registered their members and values.</summary>
    public TypeSymbol VisitEnumDeclaration(EnumDeclaration stmt) => TypeSymbol.Void;

    /// <summary>Imports were collected for the scope that holds them before its statements are checked.</summary>
    public TypeSymbol VisitImport(ImportStatement stmt) => TypeSymbol.Void;

    /// <summary>
    /// The destructor body runs in its own child scope with a Void return and no array return, so a
    /// Return with a value is checked against Void.
    /// </summary>
    public TypeSymbol VisitDestructorDeclaration(DestructorDeclaration stmt)
    {
        var outerEnv = _environment;
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = TypeSymbol.Void;
        _environment.ExpectedReturnIsArray = false;
        // StartCallableAnalysis is called after the return settings and before the body, so the
        // unused-variable warnings below cover only this body.
        _environment.StartCallableAnalysis();
        CheckStatementList(stmt.Body, stmt.Span);
        EmitUnusedVariableWarnings();
        _environment = outerEnv;
        return TypeSymbol.Void;
    }

    // ---- Properties ----

    /// <summary>
    /// A stored property checks its initializer against its type; a computed one checks its Get
    /// body as a function returning the type and its Set body with a Value parameter of the type.
    /// </summary>
    public TypeSymbol VisitPropertyDeclaration(PropertyDeclaration stmt)
    {
        // The catalog scope is a using declaration, so it stays open for the whole method and is
        // disposed on every exit.
        using var memberCatalogScope = EnterMemberCatalog(stmt.Name.Lexeme);
        var propertyType = ResolveDeclaredType(stmt.TypeName, stmt.IsArray);
        // The resolved type is stored per declaration, even when it is Unknown, for later passes
        // to read.
        _declaredValueTypes[stmt] = propertyType;

        if (stmt.Initializer != null)
        {
            var initializerType = CheckContextualShorthandExpression(stmt.Initializer, propertyType);
            // An Unknown on either side skips the check, so only two resolved types are compared;
            // IsAssignableAndRecordImplicitCast also records any implicit cast the initializer
            // needs.
            if (!ReferenceEquals(propertyType, TypeSymbol.Unknown) && !ReferenceEquals(initializerType, TypeSymbol.Unknown) &&
                !IsAssignableAndRecordImplicitCast(stmt.Initializer, initializerType, propertyType))
            {
                TypeMismatchError($"Cannot assign '{initializerType}' to property '{stmt.Name.Lexeme}' of type '{propertyType}'.",
                    initializerType, propertyType, stmt.Initializer.Location, stmt.Initializer);
            }
        }

        // The Get body is checked as returning the property type; an empty Get is still checked,
        // then draws the EmptyComputedPropertyAccessor warning.
        if (stmt.GetBody != null)
        {
            CheckPropertyAccessor(stmt, stmt.GetBody, propertyType, propertyType, null);
            if (stmt.GetBody.Count == 0)
                Warning($"The Get accessor of property '{stmt.Name.Lexeme}' is empty.", stmt.Name.Location,
                    WarningCategory.EmptyComputedPropertyAccessor, stmt.Name.Lexeme.Length);
        }
        // The Set body returns Void and receives the property type as its Value parameter.
        if (stmt.SetBody != null)
            CheckPropertyAccessor(stmt, stmt.SetBody, TypeSymbol.Void, TypeSymbol.Void, propertyType);
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Checks one accessor body in a child scope and restores both the environment and
    /// _currentMethodHasValueReturn afterwards, so an accessor never leaks state into the enclosing
    /// class check. A null valueType marks a Get accessor.
    /// </summary>
    private void CheckPropertyAccessor(PropertyDeclaration property, List<Statement> body, TypeSymbol returnType, TypeSymbol expected, TypeSymbol? valueType)
    {
        var outerEnv = _environment;
        var hadValueReturn = _currentMethodHasValueReturn;
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = expected;
        // Only a Get of an array property expects an array return: for an array property, Get
        // gives IsArray && true = true, while Set gives false because valueType is set.
        _environment.ExpectedReturnIsArray = property.IsArray && valueType == null;
        _environment.CurrentMethodName = property.Name.Lexeme;
        _environment.CurrentMethodIsShared = property.IsShared;
        // Accessors are never async, whatever the enclosing callable was.
        _environment.IsInAsyncMethod = false;
        _environment.StartCallableAnalysis();
        if (valueType != null)
        {
            // The setter's Value is stored under the property declaration itself.
            _environment.Define("Value", valueType);
            // Recording the property as Value's declaration lets later lookups of Value resolve to
            // the property.
            _environment.RecordValueDeclaration("Value", new ResolvedValueDeclaration(property));
        }
        // The flag is cleared for this body and the outer value is put back at the end, so each
        // accessor tracks its own value returns.
        _currentMethodHasValueReturn = false;
        CheckStatementList(body, property.Span);
        EmitUnusedVariableWarnings();
        _currentMethodHasValueReturn = hadValueReturn;
        _environment = outerEnv;
    }

    // ---- Events ----

    /// <summary>The event's signature was registered in the member pass; only its parameters are checked here.</summary>
    public TypeSymbol VisitEventDeclaration(EventDeclaration stmt)
    {
        // Default values are checked here as well, since the member pass registered only the
        // signature.
        ValidateParametersDeclareTypes(stmt.Parameters);
        CheckParameterDefaultValuesForSignature(stmt.Parameters);
        return TypeSymbol.Void;
    }

    /// <summary>
    /// A handler block for an event of the class or one it inherits: it must match the event's
    /// signature, and its body is checked as the event's callable.
    /// </summary>
    public TypeSymbol VisitEventHandlerDeclaration(EventHandlerDeclaration stmt)
    {
        // Handlers outside a class, or in a class whose type is Unknown, report the error and skip
        // the body entirely.
        var currentClass = _environment.CurrentClass;
        if (currentClass == null || ReferenceEquals(currentClass, TypeSymbol.Unknown))
        {
            Error($"Event handler '{stmt.Name.Lexeme}' must be declared inside a class.", stmt.Name);
            return TypeSymbol.Void;
        }

        // LookupEvent searches the class and its ancestors; the handler's return type defaults to
        // Void when none is written.
        var inheritedEvent = LookupEvent(currentClass, stmt.Name.Lexeme);
        var declaredReturnType = stmt.ReturnType.HasValue ? ResolveDeclaredType(stmt.ReturnType.Value, stmt.IsArrayReturn) : TypeSymbol.Void;
        if (inheritedEvent is { } resolved)
        {
            ValidateEventHandlerBlockSignature(stmt, resolved, declaredReturnType, "event");
            // Only a found event is recorded for the emitters; a missing one reports an error but
            // the body is still checked below, so errors inside it are reported too.
            _resolvedEventHandlers[stmt] = new ResolvedEventInfo(resolved.DeclaringTypeName, resolved.Descriptor);
        }
        else
        {
            Error($"Class '{currentClass.Name}' has no event '{stmt.Name.Lexeme}' to handle.", stmt.Name);
        }

        using var memberCatalogScope = EnterMemberCatalog(stmt.Name.Lexeme);
        var outerEnv = _environment;
        var hadValueReturn = _currentMethodHasValueReturn;
        _environment = _environment.BeginScope();
        _environment.ExpectedReturnType = declaredReturnType;
        _environment.ExpectedReturnIsArray = stmt.IsArrayReturn;
        _environment.CurrentMethodName = stmt.Name.Lexeme;
        _environment.CurrentMethodIsShared = false;
        _environment.IsInAsyncMethod = stmt.IsAsync;
        // The found event (or null) is exposed to the body, and the inherited-block flag is true
        // only when an event was found.
        _environment.CurrentInheritedEventHandler = inheritedEvent;
        _environment.CurrentCallableIsInheritedEventBlock = inheritedEvent != null;
        _environment.StartCallableAnalysis();
        _currentMethodHasValueReturn = false;
        // Parameters are defined after StartCallableAnalysis so they take part in the
        // unused-parameter warnings emitted below.
        DefineParametersAndCheckDefaultValues(stmt.Parameters);
        CheckStatementList(stmt.Body, stmt.Span);
        WarnIfMethodTooComplex("Event", stmt.Name.Lexeme, stmt.Body, stmt.Name.Location, stmt.Name.Lexeme.Length);
        // HasAwaitExpression reflects only this body, because the scope was started fresh for it.
        if (stmt.IsAsync && !_environment.HasAwaitExpression)
            Warning($"Async event {stmt.Name.Lexeme} has no Await expressions.", stmt.Location, WarningCategory.AsyncWithoutAwait, stmt.Name.Lexeme.Length);
        EmitUnusedParameterWarnings();
        EmitUnusedVariableWarnings();
        _currentMethodHasValueReturn = hadValueReturn;
        _environment = outerEnv;
        return TypeSymbol.Void;
    }

    /// <summary>RaiseEvent names an event of the current class (or an ancestor) and passes its arguments.</summary>
    public TypeSymbol VisitRaiseEvent(RaiseEventStatement stmt)
    {
        // Arguments are checked first, so their own errors are reported even when the class or
        // event check below fails.
        var argTypes = stmt.Arguments.Select(CheckValueExpression).ToList();
        var currentClass = _environment.CurrentClass;
        if (currentClass == null || ReferenceEquals(currentClass, TypeSymbol.Unknown))
        {
            Error("RaiseEvent can only be used inside a class.", stmt.Name);
            return TypeSymbol.Void;
        }
        // An event that isn't found stops the check; argument matching needs the event's
        // descriptor.
        if (LookupEvent(currentClass, stmt.Name.Lexeme) is not { } found)
        {
            Error($"Class '{currentClass.Name}' has no event '{stmt.Name.Lexeme}'.", stmt.Name);
            return TypeSymbol.Void;
        }
        // The event's descriptor is matched as a single-overload candidate list, so arguments
        // follow the same rules as a method call.
        CheckArgumentTypes(argTypes, stmt.Arguments, [found.Descriptor], false, stmt.Name.Lexeme, stmt.Location, null,
            found.DeclaringTypeName, DurationMigrationMemberKind.Method);
        RecordArgumentImplicitCasts(argTypes, stmt.Arguments, found.Descriptor, false, null, stmt.Name.Lexeme);
        WarnIfMemberDeprecated(found.Descriptor, stmt.Name.Location, found.DeclaringTypeName, stmt.Name.Lexeme.Length);
        // The resolution is recorded only after every check has run, and only for a found event.
        _resolvedRaiseEvents[stmt] = new ResolvedEventInfo(found.DeclaringTypeName, found.Descriptor);
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Only a resolved event is stored; when resolution fails the statement gets no entry in
    /// _resolvedAddHandlers.
    /// </summary>
    public TypeSymbol VisitAddHandler(AddHandlerStatement stmt)
    {
        if (ResolveHandlerEvent(stmt.EventSource, stmt.EventName, stmt.Handler, "AddHandler") is { } resolved)
            _resolvedAddHandlers[stmt] = resolved;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitRemoveHandler(RemoveHandlerStatement stmt)
    {
        if (ResolveHandlerEvent(stmt.EventSource, stmt.EventName, stmt.Handler, "RemoveHandler") is { } resolved)
            _resolvedRemoveHandlers[stmt] = resolved;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// The event an AddHandler or RemoveHandler names on its source, with the handler checked as
    /// a callable whose parameter count matches the event's.
    /// </summary>
    private ResolvedEventInfo? ResolveHandlerEvent(Expression eventSource, Token eventName, Expression handler, string statementName)
    {
        // The source and the handler are both checked before any early return, so errors in either
        // are always reported.
        var sourceType = CheckValueExpression(eventSource);
        CheckExpression(handler);
        // An Unknown or Object source ends the check with no error and no resolution, because no
        // event can be looked up on it.
        if (ReferenceEquals(sourceType, TypeSymbol.Unknown) || ReferenceEquals(sourceType, TypeSymbol.Object))
            return null;
        if (LookupEvent(sourceType, eventName.Lexeme) is not { } found)
        {
            Error($"{statementName}: type '{sourceType}' has no event '{eventName.Lexeme}'.", eventName);
            return null;
        }
        // The parameter count is compared only for an AddressOf handler whose target resolves; for
        // example, a two-parameter event with a one-parameter method reports that the handler must
        // take two arguments.
        if (handler is AddressOfExpression
            && TryResolveAddressOfHandlerDescriptor(handler, out var handlerDescriptor, out var handlerLocation)
            && handlerDescriptor.Parameters.Count != found.Descriptor.Parameters.Count)
        {
            Error($"The handler '{handlerDescriptor.Name}' must take {FormatArgumentCount(found.Descriptor.Parameters.Count)} to handle '{sourceType}.{eventName.Lexeme}'.",
                handlerLocation);
        }
        WarnIfMemberDeprecated(found.Descriptor, eventName.Location, found.DeclaringTypeName, eventName.Lexeme.Length);
        return new ResolvedEventInfo(found.DeclaringTypeName, found.Descriptor);
    }

    // ---- Handlers configured by the host ----

    /// <summary>
    /// True when the current class's method of this name is a configured handler of an event of
    /// one of its members: the member-qualified event name, its source and the event's descriptor.
    /// </summary>
    private bool TryGetGeneratedEventHandlerInfo(string methodName, out string memberName, out EventHandlerSourceInfo source, out MemberDescriptor eventDescriptor)
    {
        // The out values are filled before any return, so on failure memberName is the plain
        // method name and the others are null.
        memberName = methodName;
        source = null!;
        eventDescriptor = null!;
        // Each step must succeed in turn: a current class, configured handlers for that class, an
        // entry for this method, and an event of that name on the configured source type.
        if (_environment.CurrentClass is not { } currentClass
            || !_eventHandlerSources.TryGetValue(currentClass.Name, out var methods)
            || !methods.TryGetValue(methodName, out var configured)
            || LookupEvent(ResolveTypeName(configured.EventSourceTypeName, null), configured.EventName) is not { } found)
        {
            return false;
        }
        // For a source named Button1 and an event Click, memberName becomes Button1.Click.
        memberName = configured.EventSourceName + "." + configured.EventName;
        source = configured;
        eventDescriptor = found.Descriptor;
        return true;
    }

    private void ValidateGeneratedEventHandlerReturnType(string memberName, TypeSymbol returnType, SourceLocation location, MemberDescriptor eventDescriptor)
    {
        // An Unknown on either side, or an exact type match, passes without an error.
        if (ReferenceEquals(returnType, TypeSymbol.Unknown) || ReferenceEquals(eventDescriptor.Type, TypeSymbol.Unknown) || returnType.Equals(eventDescriptor.Type))
            return;
        // A Void event asks for a Sub; any other event type is named as the required return type.
        Error(ReferenceEquals(eventDescriptor.Type, TypeSymbol.Void)
                ? $"The handler of event {memberName} must be a Sub, because the event returns no value."
                : $"The handler of event {memberName} must return '{eventDescriptor.Type}'.",
            location);
    }

    /// <summary>Inside a configured handler, Me is the event source the handler runs on.</summary>
    private void ApplyGeneratedEventHandlerMeType(string methodName)
    {
        // A configured source whose type resolves sets Me; otherwise a joined handler's source is
        // used; if neither applies, Me keeps the type it had.
        if (TryGetGeneratedEventHandlerInfo(methodName, out _, out var source, out _)
            && ResolveTypeName(source.EventSourceTypeName, null) is var sourceType
            && !ReferenceEquals(sourceType, TypeSymbol.Unknown))
        {
            _environment.CurrentMeType = sourceType;
        }
        else if (JoinedHandlerMeType(methodName) is { } joinedSourceType)
        {
            _environment.CurrentMeType = joinedSourceType;
        }
    }

    // ---- Class checks once all members are known ----

    /// <summary>A concrete class must declare, or inherit, every method and property of the interfaces it implements.</summary>
    private void ValidateInterfaceImplementations(ClassDeclaration stmt)
    {
        // Abstract classes are skipped, as are classes with no registered name, type or interface
        // list.
        if (stmt.IsAbstract || !_classTypeNames.TryGetValue(stmt, out var className) || !_classRegistry.TryGetValue(className, out var classType)
            || !_classInterfaces.TryGetValue(className, out var interfaces))
            return;
        foreach (var interfaceName in interfaces)
        {
            if (_classMethodSignatures.TryGetValue(interfaceName, out var methods))
            {
                foreach (var (methodName, overloads) in methods)
                {
                    var implemented = LookupMethodOverloads(classType, methodName);
                    foreach (var required in overloads)
                    {
                        // Overloads are compared by their exact names, case-insensitively, so one
                        // missing overload raises its own error even when other overloads share
                        // the method name.
                        var exact = BuildExactMethodName(required);
                        // A null lookup result makes the comparison null, which also counts as not
                        // implemented.
                        if (implemented?.Overloads.Any(o => string.Equals(BuildExactMethodName(o), exact, StringComparison.OrdinalIgnoreCase)) != true)
                            Error($"Class '{className}' does not implement '{interfaceName}.{methodName}'.", stmt.Name);
                    }
                }
            }
            if (_classPropertyDescriptors.TryGetValue(interfaceName, out var properties))
            {
                // A property counts as implemented only when the lookup finds it and the declaring
                // type it reports is not the interface itself.
                foreach (var propertyName in properties.Keys)
                    if (LookupPropertyDescriptor(classType, propertyName) is not { } found || TypeNamesMatch(found.DeclaringTypeName, interfaceName))
                        Error($"Class '{className}' does not implement '{interfaceName}.{propertyName}'.", stmt.Name);
            }
        }
    }

    /// <summary>An Override method must override a method of the same name in a base class.</summary>
    private void ValidateOverrideDeclarations(ClassDeclaration stmt)
    {
        // Each Sub or Function flagged Override must find a base method by name, either declared
        // in source or in the built-in catalog.
        foreach (var (name, token, isOverride) in DeclaredMethods(stmt))
        {
            if (isOverride && FindBaseMethod(stmt, name) is null)
                Error($"Method '{name}' is marked Override, but no base class declares '{name}'.", token);
        }
    }

    /// <summary>A method that has the name of a method of a source base class must say Override.</summary>
    private void ValidateNoShadowingWithoutOverride(ClassDeclaration stmt)
    {
        foreach (var (name, token, isOverride) in DeclaredMethods(stmt))
        {
            // Constructors are exempt, and the catalog is excluded, so only a source base method
            // demands Override; reusing a built-in member's name does not.
            if (!isOverride && !name.Equals("Constructor", StringComparison.OrdinalIgnoreCase)
                && FindBaseMethod(stmt, name, includeCatalog: false) is { } baseMethod)
                Error($"Method '{name}' hides '{baseMethod.DeclaringTypeName}.{name}'; mark it Override.", token);
        }
    }

    /// <summary>
    /// Yields only Subs and Functions, in declaration order; other members are ignored.
    /// </summary>
    private static IEnumerable<(string Name, Token Token, bool IsOverride)> DeclaredMethods(ClassDeclaration stmt)
    {
        foreach (var member in stmt.Members)
        {
            if (member is SubDeclaration sub)
                yield return (sub.Name.Lexeme, sub.Name, sub.IsOverride);
            else if (member is FunctionDeclaration function)
                yield return (function.Name.Lexeme, function.Name, function.IsOverride);
        }
    }

    /// <summary>
    /// Returns null when the class has no registered type or no parent. Declared overloads on the
    /// parent and its ancestors come first; catalog members are consulted only when includeCatalog
    /// is true.
    /// </summary>
    private MethodLookupResult? FindBaseMethod(ClassDeclaration stmt, string methodName, bool includeCatalog = true)
    {
        if (!_classTypeNames.TryGetValue(stmt, out var className) || !_classRegistry.TryGetValue(className, out var classType) || classType.Parent is not { } parent)
            return null;
        // A lookup with zero overloads counts as not found, so the search goes on to the catalog.
        if (LookupMethodOverloads(parent, methodName) is { Overloads.Count: > 0 } declared)
            return declared;
        if (!includeCatalog)
            return null;
        var builtIn = CollectBuiltInMembersForReceiver(parent, methodName, false).Where(m => m.Kind == MemberDescriptorKind.Method).ToList();
        // The catalog result is attributed to the nearest built-in type in the parent chain, or to
        // the parent when there is none.
        return builtIn.Count > 0 ? new MethodLookupResult(NearestBuiltInType(parent)?.Name ?? parent.Name, builtIn) : null;
    }

    /// <summary>
    /// Binds each class method that overrides a base method of another runtime name to that name,
    /// so a call through the base dispatches to the override.
    /// </summary>
    private void BindOverrideDispatchNames()
    {
        // Covers every class with a registered parent; classes without one keep their own names.
        foreach (var (className, methods) in _classMethodSignatures)
        {
            if (!_classRegistry.TryGetValue(className, out var classType) || classType.Parent is not { } parent)
                continue;
            foreach (var methodName in methods.Keys.ToList())
            {
                if (LookupMethodOverloads(parent, methodName) is not { } baseMethods)
                    continue;
                // Overloads are replaced in place in the list, so the table keeps its shape and
                // only the descriptors change.
                var overloads = methods[methodName];
                for (var i = 0; i < overloads.Count; i++)
                {
                    var overload = overloads[i];
                    // A base overload matches when it has the same parameter count, a different
                    // exact name, and each override parameter type assignable to the base one;
                    // overloads already sharing the exact name need no binding.
                    var baseMatch = baseMethods.Overloads.FirstOrDefault(b => b.Parameters.Count == overload.Parameters.Count
                        && !string.Equals(BuildExactMethodName(b), BuildExactMethodName(overload), StringComparison.OrdinalIgnoreCase)
                        && b.Parameters.Zip(overload.Parameters).All(p => p.Second.Type.IsAssignableTo(p.First.Type)));
                    if (baseMatch == null)
                        continue;
                    // The base's own OverrideRuntimeName and declaring type are used when present,
                    // so an override of an override binds to the name the base was already bound
                    // to.
                    var bound = CopyDescriptor(overload, overload.Parameters, baseMatch.OverrideRuntimeName ?? BuildExactMethodName(baseMatch),
                        baseMatch.OverrideDeclaringTypeName ?? baseMethods.DeclaringTypeName);
                    // The matching declaration pairs are collected first and then rewritten,
                    // replacing only records whose descriptor is the old object.
                    overloads[i] = bound;
                    // The declaration's recorded descriptor carries the dispatch name to the emitters.
                    foreach (var (statement, declaration) in _resolvedCallableDeclarations.Where(pair => ReferenceEquals(pair.Value.Descriptor, overload)).ToList())
                        _resolvedCallableDeclarations[statement] = declaration with { Descriptor = bound };
                }
            }
        }
    }
}
