/*
 * Fills the shared _enumValues and _globalValueNames tables in pre-passes over the statement tree,
 * and emits bytecode for enum dot-shorthand, event declarations and handlers, RaiseEvent,
 * AddHandler/RemoveHandler and AddressOf. The default-value resolvers and VisitDotShorthand read
 * _enumValues through TryLookupEnumMemberValue, so they only see enums that a PreRegister pass has
 * already stored. Every event opcode apart from DeclareEvent names its target by a field name from
 * EventRuntimeNames.EventField. That declaring type is taken from the type checker's results when
 * present. Otherwise it is inferred from the current class, the event source's declared field type
 * and the superclass chain, which covers both user classes and built-in types.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Walks a type-checked Telsaren AST and emits <see cref="Chunk"/> bytecode. Implements
/// the <see cref="IExpressionVisitor{VoidReturn}"/> and <see cref="IStatementVisitor{VoidReturn}"/>
/// surfaces.
/// </summary>
public partial class BytecodeEmitter
    : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    //================
    // ENUM DECLARATIONS

    /// <summary>
    /// Extracts literal long values from enum member declarations and registers them
    /// in <see cref="_enumValues"/> so forward references resolve without a separate
    /// execution pass.
    /// </summary>
    private void PreRegisterEnumValues(
        EnumDeclaration enumDecl,
        string? containingTypeName = null)
    {
        long memberValue = 0;
        string enumName = enumDecl.Name.Lexeme;
        string qualifiedEnumName = QualifyTypeName(enumName, containingTypeName);
        // Member names are matched case-insensitively, so a later lookup of ".left" finds "Left".
        var prop = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Running implicit value. A literal or negated literal resets it, and every member then
        // takes the current value and bumps it by one. For A, B = 10, C, D = -3, E this gives A=0,
        // B=10, C=11, D=-3, E=-2. Any other initializer expression is ignored and the member just
        // takes the running count.
        long counter = 0;
        foreach (var (memberName, expr) in enumDecl.Members)
        {
            if (expr is LiteralExpression { Value: long v })
                counter = memberValue = v;
            else if (expr is UnaryExpression
            {
                Operator.Type: TokenType.Minus,
                Operand: LiteralExpression { Value: long lv }
            })
                counter = memberValue = -lv;

            // A repeated member name overwrites the earlier entry with the later value.
            prop[memberName.Lexeme] = counter;
            counter++;
        }

        // The qualified entry always overwrites any earlier registration of the same qualified
        // name.
        _enumValues[qualifiedEnumName] = prop;

        // The enum is also exposed under its bare name when it is nested. That needs either no
        // type-check result, or a class registry that maps the bare name to this same qualified
        // enum. TryAdd keeps whichever enum claimed the bare name first.
        if (!string.Equals(qualifiedEnumName, enumName, StringComparison.OrdinalIgnoreCase) &&
            (_typeCheckResult is null ||
             (_typeCheckResult.ClassRegistry.TryGetValue(enumName, out var existingEnum) &&
              string.Equals(existingEnum.Name, qualifiedEnumName, StringComparison.OrdinalIgnoreCase))))
        {
            _enumValues.TryAdd(enumName, prop);
        }
    }
    /// <summary>
    /// Walks the AST top-level statements and pre-registers all enum member values
    /// so forward references resolve without a separate execution pass.
    /// </summary>
    private void PreRegisterAllEnumValues(List<Statement> statements)
    {
        // A null container means names are registered exactly as declared at the top level.
        PreRegisterAllEnumValues(statements, null);
    }

    private void PreRegisterAllEnumValues(List<Statement> statements, string? containingModuleName)
    {
        foreach (var stmt in statements)
        {
            if (stmt is EnumDeclaration enumDecl)
            {
                //  PreRegister enum declaration
                PreRegisterEnumValues(enumDecl, containingModuleName);
            }
            else if (stmt is ClassDeclaration classDecl)
            {
                // Only enums declared directly in the class body are registered, qualified by the
                // class name; classes nested inside a class are not walked.
                var qualifiedContainingTypeName = QualifyTypeName(classDecl.Name.Lexeme, containingModuleName);
                foreach (var member in classDecl.Members)
                {
                    //  PreRegister enum values within the class (e.g., nested enums within the class)
                    if (member is EnumDeclaration memberEnumDecl)
                        PreRegisterEnumValues(memberEnumDecl, qualifiedContainingTypeName);
                }
            }
            else if (stmt is ModuleDeclaration moduleDecl) {
                // Modules recurse with their own qualified name as the container for everything
                // inside them.
                var qualifiedModuleName = QualifyTypeName(moduleDecl.Name.Lexeme, containingModuleName);
                PreRegisterAllEnumValues(moduleDecl.Members, qualifiedModuleName);
            }
            else if (stmt is NamespaceDeclaration nsDecl)
            {
                // Namespaces are recorded through AddNamespaceName before recursing, so their
                // members are registered under the qualified namespace path.
                var qualifiedFullPath = QualifyNamespaceName(nsDecl.FullPath, containingModuleName);
                AddNamespaceName(qualifiedFullPath);
                PreRegisterAllEnumValues(nsDecl.Members, qualifiedFullPath);
            }
        }
    }

    /// <summary>
    /// Walks the AST top-level statements and collects all global variable names
    /// (declared with <c>var</c> or <c>const</c>) so nested methods can correctly
    /// resolve them as module-level variables rather than treating them as local identifiers.
    /// </summary>
    private void PreRegisterGlobalValueNames(List<Statement> statements)
    {
        PreRegisterGlobalValueNames(statements, null);
    }

    /// <summary>
    /// Only var and const declarations at the top level or inside namespaces are recorded, each
    /// qualified by the enclosing namespace path. Module bodies are skipped entirely, and class
    /// members are never visited.
    /// </summary>
    private void PreRegisterGlobalValueNames(List<Statement> statements, string? containingModuleName)
    {
        foreach (var stmt in statements)
        {
            switch (stmt)
            {
                case VarDeclaration v:
                    _globalValueNames.Add(QualifyTypeName(v.Name.Lexeme, containingModuleName));
                    break;
                case ConstDeclaration c:
                    _globalValueNames.Add(QualifyTypeName(c.Name.Lexeme, containingModuleName));
                    break;
                case ModuleDeclaration m:
                    // Declarations inside a module are not added to the global name set.
                    continue;
                case NamespaceDeclaration nsDecl:
                    var qualifiedFullPath = QualifyNamespaceName(nsDecl.FullPath, containingModuleName);
                    AddNamespaceName(qualifiedFullPath);
                    PreRegisterGlobalValueNames(nsDecl.Members, qualifiedFullPath);
                    break;
            }
        }
    }
    //================
    // DEFAULT VALUE RESOLVERS

    private static bool TryResolveColourDefault(Expression expr, out long value)
    {
        // Matches either an explicit Colour.X member access or a dot-shorthand the type checker
        // resolved to the Colour shared property. Both comparisons ignore case.
        value = 0;
        string? name;
        if (expr is GetExpression { Object: VariableExpression ve } ge
            && string.Equals(ve.Name.Lexeme, "Colour", StringComparison.OrdinalIgnoreCase))
        {
            name = ge.Name.Lexeme;
        }
        else if (TryGetResolvedSharedProperty(expr, "Colour", out var resolvedColourName))
        {
            name = resolvedColourName;
        }
        else
        {
            // Any other expression shape is not a colour default; value stays 0.
            return false;
        }

        // Map Colour.X names to their packed ARGB values
        var colourValues = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
        {
            ["Black"]       = PackArgb(255, 0, 0, 0),
            ["White"]       = PackArgb(255, 255, 255, 255),
            ["Red"]         = PackArgb(255, 255, 0, 0),
            ["Green"]       = PackArgb(255, 0, 128, 0),
            ["Blue"]        = PackArgb(255, 0, 0, 255),
            ["Yellow"]      = PackArgb(255, 255, 255, 0),
            ["Cyan"]        = PackArgb(255, 0, 255, 255),
            ["Magenta"]     = PackArgb(255, 255, 0, 255),
            ["Orange"]      = PackArgb(255, 255, 165, 0),
            ["Purple"]      = PackArgb(255, 128, 0, 128),
            ["Brown"]       = PackArgb(255, 139, 69, 19),
            ["Pink"]        = PackArgb(255, 255, 192, 203),
            ["Grey"]        = PackArgb(255, 128, 128, 128),
            ["LightGrey"]   = PackArgb(255, 211, 211, 211),
            ["DarkGrey"]    = PackArgb(255, 64, 64, 64),
            ["Transparent"] = 0,
        };

        // Unknown colour names return false. The first PackArgb argument is 255 for every named
        // colour, and Transparent is stored as plain 0.
        return colourValues.TryGetValue(name, out value);
    }
    /// <summary>
    /// Only reports whether the expression is a recognised Currency default (Zero, MinValue or
    /// MaxValue). No value is produced.
    /// </summary>
    private static bool TryResolveCurrencyDefault(Expression expr)
    {
        string? memberName;

        if (expr is GetExpression { Object: VariableExpression ve } getExpr &&
            string.Equals(ve.Name.Lexeme, "Currency", StringComparison.OrdinalIgnoreCase))
        {
            memberName = getExpr.Name.Lexeme;
        }
        else if (TryGetResolvedSharedProperty(expr, "Currency", out var resolvedCurrencyName))
        {
            memberName = resolvedCurrencyName;
        }
        else
        {
            return false;
        }

        return string.Equals(memberName, "Zero", StringComparison.OrdinalIgnoreCase)
            || string.Equals(memberName, "MinValue", StringComparison.OrdinalIgnoreCase)
            || string.Equals(memberName, "MaxValue", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Recognises only Duration.Zero and Duration.Infinite, either written out or as a resolved
    /// dot-shorthand, and produces no value.
    /// </summary>
    private static bool TryResolveDurationDefault(Expression expr)
    {
        string? memberName;

        if (expr is GetExpression { Object: VariableExpression ve } getExpr &&
            string.Equals(ve.Name.Lexeme, "Duration", StringComparison.OrdinalIgnoreCase))
        {
            memberName = getExpr.Name.Lexeme;
        }
        else if (TryGetResolvedSharedProperty(expr, "Duration", out var resolvedDurationName))
        {
            memberName = resolvedDurationName;
        }
        else
        {
            return false;
        }

        return string.Equals(memberName, "Zero", StringComparison.OrdinalIgnoreCase)
            || string.Equals(memberName, "Infinite", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Succeeds only for a dot-shorthand whose resolved shared-property type equals
    /// expectedTypeName ignoring case; on failure memberName is empty.
    /// </summary>
    private static bool TryGetResolvedSharedProperty(Expression expr, string expectedTypeName, out string memberName)
    {
        memberName = "";
        if (expr is DotShorthandExpression shorthand &&
            shorthand.ResolvedSharedPropertyTypeName is not null &&
            string.Equals(shorthand.ResolvedSharedPropertyTypeName, expectedTypeName, StringComparison.OrdinalIgnoreCase))
        {
            memberName = shorthand.MemberName.Lexeme;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries sources in a fixed order and stops at the first enum lookup that succeeds. For
    /// dot-shorthand it uses the checker's resolved enum type, then the property's declared type.
    /// For a member access it uses the checker's ResolvedEnumMemberGets entry, then the dotted
    /// receiver name.
    /// </summary>
    private bool TryResolveEnumDefault(Expression expr, Token propertyTypeName, out long value)
    {
        value = 0;

        // e.g., .Left — resolved against the enum type or the property's type
        if (expr is DotShorthandExpression shorthand)
        {
            if (shorthand.ResolvedEnumTypeName is not null &&
                TryLookupEnumMemberValue(shorthand.ResolvedEnumTypeName, shorthand.MemberName.Lexeme, out value))
            {
                return true;
            }

            // Fallback for shorthand like .Left assigned to a property typed HorizontalAlign: the
            // member is looked up in that property type's enum.
            return TryLookupEnumMemberValue(propertyTypeName.Lexeme, shorthand.MemberName.Lexeme, out value);
        }

        // e.g., HorizontalAlign.Left — in AST these are GetExpression nodes
        if (expr is GetExpression getExpr)
        {
            var memberName = getExpr.Name.Lexeme;

            if (_typeCheckResult?.ResolvedEnumMemberGets.TryGetValue(getExpr, out var resolvedEnumTypeName) == true &&
                TryLookupEnumMemberValue(resolvedEnumTypeName, memberName, out value))
            {
                return true;
            }

            // For Layout.HorizontalAlign.Left the receiver chain gives "Layout.HorizontalAlign"
            // and the member "Left".
            var qualifiedTypeName = ExtractQualifiedName(getExpr.Object);
            if (qualifiedTypeName != null)
                return TryLookupEnumMemberValue(qualifiedTypeName, memberName, out value);
        }

        return false;
    }
    /// <summary>
    /// A built-in enum property defaults to the first member the registry lists. It fails when the
    /// catalog lacks the type or the registry has no members for it.
    /// </summary>
    private bool TryGetBuiltInEnumDefaultValue(Token typeName, out long value)
    {
        value = 0;
        if (!_builtInApiCatalog.ContainsType(typeName.Lexeme))
            return false;

        if (!BuiltInEnumRegistry.TryGetMembers(typeName.Lexeme, out var members) || members.Count == 0)
            return false;

        value = members[0].Value;
        return true;
    }

    
    /// <summary>
    /// Rebuilds a dotted name from nested variable and member-access nodes. Any other node in the
    /// chain, such as a call, makes the whole result null.
    /// </summary>
    private static string? ExtractQualifiedName(Expression expr)
    {
        if (expr is VariableExpression ve) return ve.Name.Lexeme;
        if (expr is GetExpression ge)
        {
            var left = ExtractQualifiedName(ge.Object);
            return left != null ? $"{left}.{ge.Name.Lexeme}" : null;
        }
        return null;
    }

    /// <summary>
    /// Looks up the canonicalized enum name first. Only when canonicalization changed the name does
    /// it retry with the name as given.
    /// </summary>
    private bool TryLookupEnumMemberValue(string enumName, string memberName, out long value)
    {
        value = 0;
        var canonicalEnumName = CanonicalizeTypeName(enumName);
        if (_enumValues.TryGetValue(canonicalEnumName, out var members) &&
            members.TryGetValue(memberName, out value))
        {
            return true;
        }

        return !string.Equals(canonicalEnumName, enumName, StringComparison.OrdinalIgnoreCase) &&
            _enumValues.TryGetValue(enumName, out members) &&
            members.TryGetValue(memberName, out value);
    }

    //================
    // EXPRESSION VISITOR METHODS — DOT SHORTHAND

    public VoidReturn VisitDotShorthand(DotShorthandExpression expr)
    {
        // A type-checker-resolved enum member compiles to its constant value with no runtime
        // lookup.
        if (expr.ResolvedEnumTypeName is not null &&
            TryLookupEnumMemberValue(expr.ResolvedEnumTypeName, expr.MemberName.Lexeme, out var resolvedEnumValue))
        {
            EmitConstant(resolvedEnumValue, expr.Location);
            return VoidReturn.Instance;
        }

        // Shared-property shorthand is read at run time: the global holding the type is fetched,
        // then the member property is read from it.
        if (expr.ResolvedSharedPropertyTypeName is not null)
        {
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(expr.ResolvedSharedPropertyTypeName, expr.Location), expr.Location);
            EmitOpCode(OpCode.GetProperty, expr.Location);
            EmitUInt16(MakeConstant(expr.MemberName.Lexeme, expr.Location), expr.Location);
            return VoidReturn.Instance;
        }

        // Evaluate dot shorthand like .Left where the type name is implicit: search every
        // known enum for the member. When more than one enum defines a member with the
        // same name, report an ambiguity error.
        var propertyName = expr.MemberName.Lexeme;
        string? resolvedEnumName = null;
        long resolvedValue = 0;

        // Every registered enum is scanned. Because nested enums may be stored under both their
        // qualified and bare names, the same enum can appear twice here; its second entry, one
        // name ending in the other with the same value, is skipped.
        foreach (var (enumName, members) in _enumValues)
        {
            if (!members.TryGetValue(propertyName, out var val)) continue;
            // Skips a match only when the two names differ by a dotted prefix and carry the same
            // value. A same-named member in an unrelated enum, or one with a different value, is
            // treated as a real ambiguity.
            if (resolvedEnumName != null && val == resolvedValue &&
                (resolvedEnumName.EndsWith("." + enumName, StringComparison.OrdinalIgnoreCase) ||
                 enumName.EndsWith("." + resolvedEnumName, StringComparison.OrdinalIgnoreCase))) continue;
            if (resolvedEnumName != null)
            {
                Error($"Ambiguous dot-shorthand '.{propertyName}' — found in both '{resolvedEnumName}' and '{enumName}'.", expr);
                // Emits Nothing in place of the value so code generation can continue after
                // reporting the error.
                EmitOpCode(OpCode.Nothing, expr.Location);
                return VoidReturn.Instance;
            }
            resolvedEnumName = enumName;
            resolvedValue = val;
        }

        if (resolvedEnumName != null)
        {
            EmitConstant(resolvedValue, expr.Location);
            return VoidReturn.Instance;
        }

        Error("Dot-shorthand syntax requires a known type from context.", expr);
        EmitOpCode(OpCode.Nothing, expr.Location);
        return VoidReturn.Instance;
    }

    // ---- Event Statement Visitors ----

    public VoidReturn VisitEventHandlerDeclaration(EventHandlerDeclaration stmt)
    {
        // Handlers need an enclosing class; outside one, only the error is reported and nothing is
        // emitted.
        if (_currentClass == null)
        {
            Error("Event handler can only be declared inside a class.", stmt);
            return VoidReturn.Instance;
        }
        // A handler is compiled as async when it is declared async or when it is named Run in any
        // letter case.
        var isEntrypointRun = stmt.IsAsync || stmt.Name.Lexeme.Equals("Run", StringComparison.OrdinalIgnoreCase);

        // Emit the handler as a regular method (the "$handler_" name is internal —
        // it's not a legal user-callable name, so there's no conflict)
        var methodName = $"$handler_{stmt.Name.Lexeme}";
        EmitMethod(methodName, stmt.Parameters, stmt.Body, FunctionType.Method, stmt.Location,
                   returnType: stmt.ReturnType, isAsync: isEntrypointRun,
                   isArrayReturn: stmt.IsArrayReturn, runtimeName: OverrideRuntimeName(stmt));

        // Uses the type checker's resolved declaring type if available, otherwise the current
        // class or the superclass that declares the event.
        var fieldName = ResolveEventFieldName(stmt);
        // The same runtime-name override passed to EmitMethod is reused here. Without one, the
        // name is the $handler_ method name followed by a slash and the parameter type signature.
        var runtimeHandlerName = OverrideRuntimeName(stmt) ?? $"{methodName}/{BuildTypeSignature(stmt.Parameters)}";

        // Wire the method into the event so RaiseEvent can find it
        EmitOpCode(OpCode.BindEventHandler, stmt.Location);
        // BindEventHandler takes two constant operands in this order: the event field name, then
        // the handler's runtime name.
        EmitUInt16(MakeConstant(fieldName, stmt.Location), stmt.Location);
        EmitUInt16(MakeConstant(runtimeHandlerName, stmt.Location), stmt.Location);

        return VoidReturn.Instance;
    }

    public VoidReturn VisitEventDeclaration(EventDeclaration stmt)
    {
        if (_currentClass == null)
        {
            Error("Event can only be declared inside a class.", stmt);
            return VoidReturn.Instance;
        }

        // DeclareEvent's operand is the event's bare name rather than an EventField-style name.
        EmitOpCode(OpCode.DeclareEvent, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitRaiseEvent(RaiseEventStatement stmt)
    {
        // RaiseEvent outside a class reports an error and emits no code.
        if (_currentClass == null)
        {
            Error("RaiseEvent can only be used inside a class.", stmt);
            return VoidReturn.Instance;
        }

        var eventName = stmt.Name.Lexeme;
        var eventField = ResolveEventFieldName(stmt);
        var location = stmt.Location;

        // The hidden locals $eventArg_N, $handlers, $count and $i all live in this scope and are
        // released by EndScope at the end.
        BeginScope();

        // By-ref temps are only created when the event's parameter list is known and has at least
        // one by-ref parameter. Otherwise the map is empty and every argument is evaluated
        // directly.
        var hasByRefParameters = TryGetRaiseEventParameters(stmt, out var parameters) &&
                                 parameters.Any(p => p.IsByRef);
        var byRefTemps = hasByRefParameters
            ? EmitByRefArgumentLocals(stmt.Arguments, parameters!)
            : new Dictionary<int, ByRefLocalTemp>();

        // Emit and store args in locals
        for (int i = 0; i < stmt.Arguments.Count; i++)
        {
            // Arguments are evaluated once, before the loop, so side effects happen once and every
            // handler receives the same values.
            if (byRefTemps.TryGetValue(i, out var temp))
                EmitGetLocal(temp.Slot, stmt.Arguments[i].Location);
            else
                EmitExpression(stmt.Arguments[i]);

            // Each argument value left on the stack is bound to a hidden local named by its
            // position.
            DeclareLocal($"$eventArg_{i}", location);
        }

        // Fetch the event handler list via the instance member path.
        EmitSelfValue(location);
        // The handler list is read from the event field property on the current instance.
        EmitOpCode(OpCode.GetProperty, location);
        EmitUInt16(MakeConstant(eventField, location), location);

        DeclareLocal("$handlers", location);

        // Count the handlers
        EmitNamedVariable("$handlers", location);
        EmitOpCode(OpCode.Count, location);

        DeclareLocal("$count", location);

        // i = 0
        EmitConstant(0L, location);

        DeclareLocal("$i", location);

        // Loop over the handlers
        int loopStart = CurrentChunk.Count;

        EmitNamedVariable("$i", location);
        EmitNamedVariable("$count", location);
        EmitOpCode(OpCode.Less, location);

        // Jump if false
        int exitJump = EmitJump(OpCode.And, location);

        // handlers[i](args...)
        EmitSelfValue(location);
        EmitNamedVariable("$handlers", location);
        EmitNamedVariable("$i", location);

        EmitOpCode(OpCode.IndexGetN, location);

        // The event context is pushed just before the call and popped right after its result is
        // discarded, so each handler call is bracketed by one push and one pop.
        EmitOpCode(OpCode.PushEventContext, location);

        // method(args...)
        for (int i = 0; i < stmt.Arguments.Count; i++)
        {
            EmitNamedVariable($"$eventArg_{i}", location);
        }

        EmitOpCode(OpCode.Call, location);
        // The argument count always equals the number of arguments in the RaiseEvent statement.
        EmitArgCount(stmt.Arguments.Count, location);

        // Any value a handler returns is discarded.
        EmitOpCode(OpCode.Pop, location);

        // i++
        EmitOpCode(OpCode.PopEventContext, location);

        EmitNamedVariable("$i", location);
        EmitConstant(1L, location);
        EmitOpCode(OpCode.Add, location);
        EmitSetNamedVariable("$i", location);

        // Drops the value that the assignment to $i leaves on the stack.
        EmitOpCode(OpCode.Pop, location);

        EmitLoop(loopStart, location);

        // The exit jump lands here, after the back-jump, once all handlers have run or when there
        // are none.
        PatchJump(exitJump);

        // Runs once after the whole loop, so by-ref targets receive the temps' final values after
        // every handler has run.
        EmitByRefLocalWritebacks(stmt.Arguments.Count, byRefTemps, location);

        EndScope(location);

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Checker result first. Otherwise the current class name is used, or an empty string outside a
    /// class. That name is replaced by the nearest superclass that declares the event.
    /// </summary>
    private string ResolveEventFieldName(EventHandlerDeclaration stmt)
    {
        if (_typeCheckResult?.ResolvedEventHandlers.TryGetValue(stmt, out var resolved) == true)
            return EventRuntimeNames.EventField(resolved.DeclaringTypeName, resolved.Descriptor.Name);

        var typeName = _currentClass?.Name ?? "";
        if (TryResolveInheritedEventDeclaringTypeName(typeName, stmt.Name.Lexeme, out var inheritedTypeName))
            typeName = inheritedTypeName;

        return EventRuntimeNames.EventField(typeName, stmt.Name.Lexeme);
    }

    /// <summary>
    /// Unlike the handler overload, the fallback never walks the superclass chain; it always names
    /// the current class.
    /// </summary>
    private string ResolveEventFieldName(RaiseEventStatement stmt)
    {
        if (_typeCheckResult?.ResolvedRaiseEvents.TryGetValue(stmt, out var resolved) == true)
            return EventRuntimeNames.EventField(resolved.DeclaringTypeName, resolved.Descriptor.Name);

        var typeName = _currentClass?.Name ?? "";
        return EventRuntimeNames.EventField(typeName, stmt.Name.Lexeme);
    }

    /// <summary>
    /// Falls back in three steps: checker result, then the inferred source type or its nearest
    /// declaring ancestor, then the current class.
    /// </summary>
    private string ResolveEventFieldName(AddHandlerStatement stmt)
    {
        if (_typeCheckResult?.ResolvedAddHandlers.TryGetValue(stmt, out var resolved) == true)
            return EventRuntimeNames.EventField(resolved.DeclaringTypeName, resolved.Descriptor.Name);

        if (TryInferEventSourceTypeName(stmt.EventSource, out var sourceTypeName))
        {
            var declaringTypeName = TryResolveVisibleEventDeclaringTypeName(sourceTypeName, stmt.EventName.Lexeme, out var foundTypeName)
                ? foundTypeName
                : sourceTypeName;

            return EventRuntimeNames.EventField(declaringTypeName, stmt.EventName.Lexeme);
        }

        var typeName = _currentClass?.Name ?? "";
        return EventRuntimeNames.EventField(typeName, stmt.EventName.Lexeme);
    }

    /// <summary>
    /// Same resolution order as the AddHandler overload, applied to the RemoveHandler statement's
    /// source and event name.
    /// </summary>
    private string ResolveEventFieldName(RemoveHandlerStatement stmt)
    {
        if (_typeCheckResult?.ResolvedRemoveHandlers.TryGetValue(stmt, out var resolved) == true)
            return EventRuntimeNames.EventField(resolved.DeclaringTypeName, resolved.Descriptor.Name);

        if (TryInferEventSourceTypeName(stmt.EventSource, out var sourceTypeName))
        {
            var declaringTypeName = TryResolveVisibleEventDeclaringTypeName(sourceTypeName, stmt.EventName.Lexeme, out var foundTypeName)
                ? foundTypeName
                : sourceTypeName;

            return EventRuntimeNames.EventField(declaringTypeName, stmt.EventName.Lexeme);
        }

        var typeName = _currentClass?.Name ?? "";
        return EventRuntimeNames.EventField(typeName, stmt.EventName.Lexeme);
    }

    /// <summary>
    /// The search starts at the superclass, so an event declared on the class itself yields false
    /// here and the caller keeps the class's own name.
    /// </summary>
    private bool TryResolveInheritedEventDeclaringTypeName(string typeName, string eventName, out string declaringTypeName)
    {
        declaringTypeName = "";

        if (!TryGetSuperclassName(typeName, out var superclassName))
            return false;

        return TryResolveVisibleEventDeclaringTypeName(superclassName, eventName, out declaringTypeName);
    }

    /// <summary>
    /// Walks from typeName up the superclass chain and returns the first type that declares the
    /// event. It stops with false at a blank name or when no superclass is known.
    /// </summary>
    private bool TryResolveVisibleEventDeclaringTypeName(string typeName, string eventName, out string declaringTypeName)
    {
        declaringTypeName = "";
        var current = typeName;

        while (!string.IsNullOrWhiteSpace(current))
        {
            if (HasEventDeclaredOnType(current, eventName))
            {
                declaringTypeName = current;
                return true;
            }

            if (!TryGetSuperclassName(current, out current))
                break;
        }

        return false;
    }

    /// <summary>
    /// An event counts as declared when any of three sources has it: user event parameters keyed by
    /// type and event, a catalog member of Event kind, or the fallback event table for catalog
    /// types.
    /// </summary>
    private bool HasEventDeclaredOnType(string typeName, string eventName)
    {
        if (_eventCallableParameters.ContainsKey(MakeCallableKey(typeName, eventName)))
            return true;

        if (_builtInApiCatalog.GetMemberOverloads(typeName, eventName).Any(member => member.Kind == MemberDescriptorKind.Event))
            return true;

        return _builtInApiCatalog.ContainsType(typeName) &&
               FallbackBuiltInEvents.TryGetValue(typeName, out var events) &&
               events.Contains(eventName);
    }

    /// <summary>
    /// The user class superclass map takes precedence, then the built-in type symbol's parent;
    /// neither yields false with an empty name.
    /// </summary>
    private bool TryGetSuperclassName(string typeName, out string superclassName)
    {
        if (_classSuperclassNames.TryGetValue(typeName, out var userSuperclassName) &&
            !string.IsNullOrWhiteSpace(userSuperclassName))
        {
            superclassName = userSuperclassName;
            return true;
        }

        var builtinSuperclassName = TypeSymbol.FromBuiltInName(typeName)?.Parent;
        if (builtinSuperclassName == null)
        {
            superclassName = "";
            return false;
        }

        superclassName = builtinSuperclassName.Name;
        return true;
    }

    /// <summary>
    /// Inference needs an enclosing class. Me/Self gives the current class, and a bare variable
    /// naming a declared field gives that field's type.
    /// </summary>
    private bool TryInferEventSourceTypeName(Expression eventSource, out string typeName)
    {
        typeName = "";
        if (_currentClass == null)
            return false;

        if (eventSource is MeExpression or SelfExpression)
        {
            typeName = _currentClass.Name;
            return true;
        }

        // Fallback path to attempt to infer the type from the AST structure when type checking is missing
        // or incomplete for the event source expression — e.g. for simple variable or member access cases.
        if (eventSource is VariableExpression variable &&
            _currentClass.DeclaredFieldTypes.TryGetValue(variable.Name.Lexeme, out var localFieldType))
        {
            typeName = localFieldType;
            return true;
        }

        // Fallback path to attempt to infer the type from the AST structure when type checking is missing
        // or incomplete for the event source expression — e.g. for simple variable or member access cases.
        if (eventSource is GetExpression memberGet)
        {
            // For Me.x or Self.x the result is the declared type of field x.
            if (memberGet.Object is MeExpression or SelfExpression &&
                _currentClass.DeclaredFieldTypes.TryGetValue(memberGet.Name.Lexeme, out var selfFieldType))
            {
                typeName = selfFieldType;
                return true;
            }

            // For v.x where v is a declared field, the result is v's declared type rather than
            // x's.
            if (memberGet.Object is VariableExpression ownerVariable &&
                _currentClass.DeclaredFieldTypes.TryGetValue(ownerVariable.Name.Lexeme, out var ownerFieldType))
            {
                typeName = ownerFieldType;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parameters come from the type checker's declaring type when the statement was resolved,
    /// otherwise from the current class; an empty list means none were found.
    /// </summary>
    private bool TryGetRaiseEventParameters(
        RaiseEventStatement stmt,
        out IReadOnlyList<Parameter> parameters)
    {
        parameters = Array.Empty<Parameter>();
        if (_currentClass == null)
            return false;

        if (_typeCheckResult?.ResolvedRaiseEvents.TryGetValue(stmt, out var resolved) == true)
        {
            return TryGetEventParametersForType(resolved.DeclaringTypeName, stmt.Name.Lexeme, out parameters);
        }

        return TryGetEventParametersForType(_currentClass.Name, stmt.Name.Lexeme, out parameters);
    }

    private bool TryGetEventParametersForType(
        string typeName,
        string eventName,
        out IReadOnlyList<Parameter> parameters)
    {
        // Only user-declared events, registered by type and event name, have parameter lists here.
        if (_eventCallableParameters.TryGetValue(MakeCallableKey(typeName, eventName), out parameters!))
            return true;

        parameters = Array.Empty<Parameter>();
        return false;
    }

    /// <summary>
    /// Pushes the event source, then the handler, then AddHandler with the resolved event field
    /// name as its constant operand.
    /// </summary>
    public VoidReturn VisitAddHandler(AddHandlerStatement stmt)
    {
        // Evaluate the event source
        EmitExpression(stmt.EventSource);

        // Evaluate the handler (the closure)
        EmitExpression(stmt.Handler);

        EmitOpCode(OpCode.AddHandler, stmt.Location);
        EmitUInt16(MakeConstant(ResolveEventFieldName(stmt), stmt.Location), stmt.Location);

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Same stack order as AddHandler: source first, then the handler, then the field-name operand.
    /// </summary>
    public VoidReturn VisitRemoveHandler(RemoveHandlerStatement stmt)
    {
        // Evaluate the event source
        EmitExpression(stmt.EventSource);

        // Evaluate the handler (the closure)
        EmitExpression(stmt.Handler);

        EmitOpCode(OpCode.RemoveHandler, stmt.Location);
        EmitUInt16(MakeConstant(ResolveEventFieldName(stmt), stmt.Location), stmt.Location);

        return VoidReturn.Instance;
    }

    public VoidReturn VisitAddressOf(AddressOfExpression expr)
    {
        // A bare name inside a class is always read as a property of the current instance; outside
        // any class it is read as a named variable.
        if (expr.Method is VariableExpression variable)
        {
            // If we're in method context, this is a class member.
            if (_currentClass != null)
            {
                EmitSelfValue(expr.Location);
                EmitOpCode(OpCode.GetProperty, expr.Location);
                EmitUInt16(MakeConstant(variable.Name.Lexeme, expr.Location), expr.Location);
            }
            // Module-level: emit as a plain variable.
            else
            {
                EmitNamedVariable(variable.Name.Lexeme, expr.Location);
            }
        }
        else if (expr.Method is GetExpression get)
        {
            // Evaluate the receiver object and extract the member as a closure
            EmitExpression(get.Object);
            EmitOpCode(OpCode.GetProperty, expr.Location);
            EmitUInt16(MakeConstant(get.Name.Lexeme, expr.Location), expr.Location);
        }
        else
        {
            // Any other target shape only reports an error and pushes nothing.
            Error("Invalid AddressOf target.", expr);
        }

        return VoidReturn.Instance;
    }
}
