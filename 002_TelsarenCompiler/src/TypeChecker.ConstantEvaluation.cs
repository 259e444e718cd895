/*
 * Part of the type checker that scores expression complexity, warns about exception subclass names
 * and redundant interfaces, and records method calls and field reads per class. It also walks
 * statement lists to track reachability and import scopes, and folds constant Duration expressions
 * into tick counts. CheckExpression runs the visitor, stores the type, then hands Duration-typed
 * results to RecordDurationConstant. That method evaluates them through EvaluateDurationConstant,
 * which branches into the call, binary and numeric evaluators. Folded values are cached in
 * _durationConstantValues, and expressions already reported as invalid are kept in
 * _reportedDurationConstantErrors, so each error surfaces once and does not cascade to enclosing
 * expressions.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Adds up complexity over the expression tree; only a logical expression contributes its own
    /// point and contributor, while every other node just sums its children and leaves score 0. For
    /// example, `a and b or c` holds two nested logical expressions, so the score is 2.
    /// </summary>
    private static ComplexityAnalysis CalculateExpressionComplexity(Expression expression) => expression switch
    {
        LogicalExpression logical => CombineExpressionComplexity(
            1,
            new ComplexityContributor(logical.Location, 1, "logical expression", 1),
            CalculateExpressionComplexity(logical.Left),
            CalculateExpressionComplexity(logical.Right)),
        BinaryExpression binary => CombineExpressionComplexity(
            0,
            null,
            CalculateExpressionComplexity(binary.Left),
            CalculateExpressionComplexity(binary.Right)),
        UnaryExpression unary => CalculateExpressionComplexity(unary.Operand),
        GroupingExpression grouping => CalculateExpressionComplexity(grouping.Inner),
        CallExpression call => CombineExpressionComplexity(
            0,
            null,
            [CalculateExpressionComplexity(call.Callee), ..call.Arguments.Select(CalculateExpressionComplexity)]),
        GetExpression get => CalculateExpressionComplexity(get.Object),
        SetExpression set => CombineExpressionComplexity(
            0,
            null,
            CalculateExpressionComplexity(set.Object),
            CalculateExpressionComplexity(set.Value)),
        IndexExpression index => CombineExpressionComplexity(
            0,
            null,
            [CalculateExpressionComplexity(index.Object), ..index.Indices.Select(CalculateExpressionComplexity)]),
        IndexSetExpression indexSet => CombineExpressionComplexity(
            0,
            null,
            [
                CalculateExpressionComplexity(indexSet.Object),
                ..indexSet.Indices.Select(CalculateExpressionComplexity),
                CalculateExpressionComplexity(indexSet.Value)
            ]),
        ArrayLiteralExpression array => CombineExpressionComplexity(
            0,
            null,
            array.Elements.Select(CalculateExpressionComplexity)),
        DictionaryLiteralExpression dictionary => CombineExpressionComplexity(
            0,
            null,
            dictionary.Entries.SelectMany(entry => new[]
            {
                CalculateExpressionComplexity(entry.Key),
                CalculateExpressionComplexity(entry.Value)
            })),
        InterpolatedStringExpression interpolated => CombineExpressionComplexity(
            0,
            null,
            interpolated.Parts.Select(CalculateExpressionComplexity)),
        _ => new ComplexityAnalysis(0, null)
    };

    /// <summary>
    /// Lets callers pass child analyses inline or as a collection expression; it forwards to the
    /// enumerable overload.
    /// </summary>
    private static ComplexityAnalysis CombineExpressionComplexity(
        int localScore,
        ComplexityContributor? localContributor,
        params ComplexityAnalysis[] children) =>
        CombineExpressionComplexity(localScore, localContributor, children.AsEnumerable());

    /// <summary>
    /// Starts from the node's own score and contributor, then folds in each child. With no
    /// children, the result is just the local values.
    /// </summary>
    private static ComplexityAnalysis CombineExpressionComplexity(
        int localScore,
        ComplexityContributor? localContributor,
        IEnumerable<ComplexityAnalysis> children)
    {
        var score = localScore;
        var contributor = localContributor;
        foreach (var child in children)
        {
            score += child.Score;
            // ChooseLargestContributor decides which contributor survives, so the reported
            // contributor may come from any depth of the tree.
            contributor = ChooseLargestContributor(contributor, child.LargestContributor);
        }

        return new ComplexityAnalysis(score, contributor);
    }

    /// <summary>
    /// Warns only when the class derives, directly or indirectly, from Exception and its short name
    /// lacks "Exception" in any letter case. For example, a subclass named MyError is flagged,
    /// while MyEXCEPTIONHandler is not.
    /// </summary>
    private void CheckExceptionSubclassName(
        string className,
        string shortName,
        TypeSymbol? superType,
        SourceLocation location,
        int length)
    {
        // A class with no superclass, or one outside the Exception hierarchy, needs no naming
        // check.
        if (superType is null || !IsTypeOrSubtype(superType, TypeSymbol.Exception))
            return;

        if (shortName.Contains("Exception", StringComparison.OrdinalIgnoreCase))
            return;

        Warning(
            $"Exception subclass '{className}' should include 'Exception' in its name.",
            location,
            WarningCategory.ExceptionSubclassName,
            length);
    }

    /// <summary>
    /// Flags each listed interface that a superclass already implements. A class without a
    /// superclass or without an interface list is skipped.
    /// </summary>
    private void CheckRedundantInterfaceImplementations(
        ClassDeclaration stmt,
        string className,
        TypeSymbol? superType)
    {
        if (superType is null || stmt.Interfaces is null)
            return;

        var seenInterfaceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var interfaceToken in stmt.Interfaces)
        {
            var resolvedInterface = ResolveType(interfaceToken);
            // Uses the resolved type's name when resolution succeeds and falls back to the written
            // lexeme otherwise, so unresolved interfaces are still compared by name.
            var interfaceName = resolvedInterface != TypeSymbol.Unknown
                ? resolvedInterface.Name
                : interfaceToken.Lexeme;
            // Names are compared case-insensitively, so an interface listed twice is checked and
            // warned about only for its first occurrence.
            if (!seenInterfaceNames.Add(interfaceName))
                continue;

            if (!TypeImplementsInterface(superType, interfaceName))
                continue;

            // The warning spans the interface token as written in the source, using its lexeme
            // length.
            Warning(
                $"Interface '{interfaceName}' is already implemented by a superclass of '{className}'.",
                interfaceToken.Location,
                WarningCategory.RedundantInterfaceImplementation,
                interfaceToken.Lexeme.Length);
        }
    }

    /// <summary>
    /// Lazily creates a case-insensitive set of method names per class, so repeated calls to the
    /// same method are recorded once.
    /// </summary>
    private void TrackMethodCall(string className, string methodName)
    {
        if (!_calledMethods.TryGetValue(className, out var methods))
        {
            methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _calledMethods[className] = methods;
        }

        methods.Add(methodName);
    }

    /// <summary>
    /// Counts a method reference as a call to the current class's method, so taking its address
    /// marks it as used. Outside a class, or while the class is Unknown, nothing is recorded.
    /// </summary>
    private void TrackAddressOfMethodReference(Expression method)
    {
        var currentClass = _environment.CurrentClass;
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
            return;

        switch (method)
        {
            // A bare name such as `Foo` is recorded against the current class.
            case VariableExpression variable:
                TrackMethodCall(currentClass.Name, variable.Name.Lexeme);
                break;
            // A member access on Me or Self is also recorded against the current class; member
            // accesses on any other object, and every other expression shape, are ignored.
            case GetExpression { Object: MeExpression or SelfExpression } get:
                TrackMethodCall(currentClass.Name, get.Name.Lexeme);
                break;
        }
    }

    /// <summary>
    /// Same lazy, case-insensitive per-class set as TrackMethodCall, but for fields that are read.
    /// </summary>
    private void TrackFieldRead(string className, string fieldName)
    {
        if (!_readFields.TryGetValue(className, out var fields))
        {
            fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _readFields[className] = fields;
        }

        fields.Add(fieldName);
    }
    /// <summary>
    /// Checks each statement in order and returns the combined flow of the list. It also pushes an
    /// import scope for the list's imports and emits at most one unreachable-code warning.
    /// </summary>
    private StatementFlow CheckStatementList(
        List<Statement> statements,
        SourceSpan? regionSpanHint = null)
    {
        // Imports declared anywhere in the list apply to the whole list, so they are collected
        // before any statement is checked.
        var activeImports = CollectImports(statements);
        var pushedScope = activeImports.Count > 0;
        ImportScopeRegion? region = null;
        if (pushedScope)
        {
            PushImportScope(activeImports);
            if (TryGetStatementListSpan(statements, regionSpanHint, out var regionSpan))
            {
                // The region stores the imports sorted case-insensitively, and it becomes the
                // current region until the finally block restores its parent.
                region = RecordScopeRegion(regionSpan, activeImports.OrderBy(import => import, StringComparer.OrdinalIgnoreCase).ToList());
                _currentScopeRegionId = region.Id;
            }
        }

        // The field is saved because CheckStatement writes _statementFlow and nested lists reuse
        // it; the finally block puts the outer value back.
        var previousStatementFlow = _statementFlow;
        var flow = StatementFlow.FallThrough;
        var warnedUnreachable = false;

        try
        {
            foreach (var statement in statements)
            {
                if (!flow.HasFlag(StatementFlow.FallThrough) && !warnedUnreachable && statement is not PragmaStatement)
                {
                    Warning(
                        "Unreachable code detected.",
                        statement.Location,
                        WarningCategory.UnreachableCode);
                    warnedUnreachable = true;
                }

                // Each statement starts as FallThrough, so a statement that never sets
                // _statementFlow counts as falling through.
                _statementFlow = StatementFlow.FallThrough;
                CheckStatement(statement);
                // Only statements that can still be reached shape the result: the FallThrough bit
                // is replaced by the statement's own flags. For example, after a return the bit is
                // cleared, and later statements leave flow unchanged.
                if (flow.HasFlag(StatementFlow.FallThrough))
                    flow = (flow & ~StatementFlow.FallThrough) | _statementFlow;
            }
            return flow;
        }
        finally
        {
            // The finally block runs on return and on exceptions, keeping the region id, the
            // import scope stack and _statementFlow balanced with the pushes above.
            if (region != null)
                _currentScopeRegionId = region.ParentId;

            if (pushedScope)
                PopImportScope();

            _statementFlow = previousStatementFlow;
        }
    }

    /// <summary>
    /// Runs a statement list inside a fresh child environment. Unused-variable warnings are emitted
    /// before the outer environment is restored, while the scope's variables are still visible.
    /// </summary>
    private StatementFlow CheckScopedStatementList(
        List<Statement> statements,
        Action? configureScope = null)
    {
        var previousEnv = _environment;
        _environment = _environment.BeginScope();
        // The hook runs after BeginScope, so anything it declares lands in the new inner scope
        // rather than the enclosing one.
        configureScope?.Invoke();

        var result = CheckStatementList(statements);
        EmitUnusedVariableWarnings();
        _environment = previousEnv;

        return result;
    }

    /// <summary>
    /// Every checked expression gets its type recorded in _expressionTypes before any constant
    /// folding is attempted.
    /// </summary>
    private TypeSymbol CheckExpression(Expression expr)
    {
        var t = expr.Accept(this);
        _expressionTypes[expr] = t;
        RecordDurationConstant(expr, t);
        return t;
    }

    /// <summary>
    /// Folds Duration-typed expressions into ticks and caches successes. Invalid constants are
    /// reported once per expression, and non-constant ones are ignored without a diagnostic.
    /// </summary>
    private void RecordDurationConstant(Expression expr, TypeSymbol type)
    {
        if (type == TypeSymbol.Duration)
        {
            var status = EvaluateDurationConstant(expr, out var ticks, out var error);
            if (status == ConstantEvaluationStatus.Success)
            {
                _durationConstantValues[expr] = ticks;
                return;
            }

            // HashSet.Add returns false for an expression already reported, so re-checking the
            // same node does not duplicate the error.
            if (status == ConstantEvaluationStatus.Invalid && _reportedDurationConstantErrors.Add(expr))
                Error($"Invalid constant Duration expression: {error}", expr);

            return;
        }

        // A Double-typed division of two already-folded Durations is a ratio. The result is
        // discarded; the call only serves to surface arithmetic errors as diagnostics.
        if (type == TypeSymbol.Double &&
            expr is BinaryExpression { Operator.Type: TokenType.Slash } division &&
            _durationConstantValues.TryGetValue(division.Left, out var left) &&
            _durationConstantValues.TryGetValue(division.Right, out var right))
        {
            try
            {
                DurationMath.Ratio(left, right);
            }
            catch (Exception error) when (error is ArithmeticException or InvalidOperationException)
            {
                if (_reportedDurationConstantErrors.Add(expr))
                    Error($"Invalid constant Duration expression: {error.Message}", expr);
            }
        }
    }

    /// <summary>
    /// Returns Success with ticks, Invalid with a message, or NotConstant. A cached value
    /// short-circuits the recursion, and unsupported expression shapes return NotConstant.
    /// </summary>
    private ConstantEvaluationStatus EvaluateDurationConstant(
        Expression expr,
        out long ticks,
        out string? error)
    {
        ticks = 0;
        error = null;

        if (_durationConstantValues.TryGetValue(expr, out ticks))
            return ConstantEvaluationStatus.Success;

        // An expression whose error was already reported counts as NotConstant. Enclosing
        // expressions then stop folding instead of reporting the same error again.
        if (_reportedDurationConstantErrors.Contains(expr))
            return ConstantEvaluationStatus.NotConstant;

        switch (expr)
        {
            case GroupingExpression grouping:
                return EvaluateDurationConstant(grouping.Inner, out ticks, out error);
            // Member access counts only when the receiver resolved to the Duration type, with
            // names matched case-insensitively.
            case GetExpression get when IsResolvedTypeAccess(get.Object, TypeSymbol.Duration.Name):
                if (string.Equals(get.Name.Lexeme, nameof(TimeSpan.Zero), StringComparison.OrdinalIgnoreCase))
                {
                    ticks = 0L;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(get.Name.Lexeme, "Infinite", StringComparison.OrdinalIgnoreCase))
                {
                    ticks = long.MaxValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(get.Name.Lexeme, nameof(TimeSpan.MinValue), StringComparison.OrdinalIgnoreCase))
                {
                    ticks = long.MinValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(get.Name.Lexeme, nameof(TimeSpan.MaxValue), StringComparison.OrdinalIgnoreCase))
                {
                    // This is one below the long.MaxValue used for Infinite, so MaxValue and
                    // Infinite fold to different tick counts.
                    ticks = 9223372036854775806L;
                    return ConstantEvaluationStatus.Success;
                }

                return ConstantEvaluationStatus.NotConstant;
            case CallExpression call:
                return EvaluateDurationCall(call, out ticks, out error);
            // Only unary minus is folded; any other unary operator reaches the default branch and
            // returns NotConstant.
            case UnaryExpression { Operator.Type: TokenType.Minus } unary:
                var operandStatus = EvaluateDurationConstant(unary.Operand, out var operandTicks, out error);
                if (operandStatus != ConstantEvaluationStatus.Success)
                    return operandStatus;

                try
                {
                    ticks = DurationMath.Negate(operandTicks);
                    return ConstantEvaluationStatus.Success;
                }
                catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException)
                {
                    error = exception.Message;
                    return ConstantEvaluationStatus.Invalid;
                }
            case BinaryExpression binary:
                return EvaluateDurationBinary(binary, out ticks, out error);
            default:
                return ConstantEvaluationStatus.NotConstant;
        }
    }

    /// <summary>
    /// Folds two call forms: a built-in Duration factory with one numeric argument, or a built-in
    /// zero-argument unit method on an Integer or Double receiver. Calls without a recorded
    /// built-in overload return NotConstant.
    /// </summary>
    private ConstantEvaluationStatus EvaluateDurationCall(
        CallExpression call,
        out long ticks,
        out string? error)
    {
        ticks = 0;
        error = null;

        if (!_resolvedOverloads.TryGetValue(call, out var resolved) || !resolved.IsBuiltIn)
            return ConstantEvaluationStatus.NotConstant;

        var typeName = resolved.DeclaringTypeName;
        var methodName = resolved.CallableName;
        if (string.Equals(typeName, TypeSymbol.Duration.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Factories taking any number of arguments other than one are not folded.
            if (call.Arguments.Count != 1)
                return ConstantEvaluationStatus.NotConstant;

            var argStatus = EvaluateNumericConstant(call.Arguments[0], out var value, out error);
            if (argStatus != ConstantEvaluationStatus.Success)
                return argStatus;

            try
            {
                // FromTicks is taken as exact ticks only for an integer argument. A double
                // argument falls through to the unit table, which has no FromTicks entry, so it
                // returns NotConstant.
                if (string.Equals(methodName, nameof(TimeSpan.FromTicks), StringComparison.OrdinalIgnoreCase) &&
                    value is long tickValue)
                {
                    ticks = DurationMath.FromTicks(tickValue);
                    return ConstantEvaluationStatus.Success;
                }

                var ticksPerUnit = GetDurationFactoryTicksPerUnit(methodName);
                if (ticksPerUnit is null)
                    return ConstantEvaluationStatus.NotConstant;

                // For example, `Duration.FromSeconds(1.5)` passes 1.5 and TicksPerSecond, which is
                // 10,000,000, to FromUnit.
                ticks = DurationMath.FromUnit(ToDouble(value), ticksPerUnit.Value);
                return ConstantEvaluationStatus.Success;
            }
            catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
            {
                error = exception.Message;
                return ConstantEvaluationStatus.Invalid;
            }
        }

        // The second form needs a member-access callee with no arguments whose overload belongs to
        // Integer or Double, such as `2.Minutes()`.
        if (call.Callee is not GetExpression get || call.Arguments.Count != 0 ||
            (!string.Equals(typeName, TypeSymbol.Integer.Name, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(typeName, TypeSymbol.Double.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return ConstantEvaluationStatus.NotConstant;
        }

        var ticksPerNumericUnit = GetNumericDurationMethodTicksPerUnit(methodName);
        if (ticksPerNumericUnit is null)
            return ConstantEvaluationStatus.NotConstant;

        // The receiver of the member access is the numeric amount; for `2.Minutes()` it is 2L,
        // which becomes 2.0 with TicksPerMinute, 600,000,000.
        var receiverStatus = EvaluateNumericConstant(get.Object, out var receiver, out error);
        if (receiverStatus != ConstantEvaluationStatus.Success)
            return receiverStatus;

        try
        {
            ticks = DurationMath.FromUnit(ToDouble(receiver), ticksPerNumericUnit.Value);
            return ConstantEvaluationStatus.Success;
        }
        catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
        {
            error = exception.Message;
            return ConstantEvaluationStatus.Invalid;
        }
    }

    /// <summary>
    /// Both operands are first tried as Durations, and an Invalid side wins, left before right.
    /// Then the operator picks the rule: Duration plus or minus Duration, Duration times a number
    /// in either order, or Duration divided by a number.
    /// </summary>
    private ConstantEvaluationStatus EvaluateDurationBinary(
        BinaryExpression binary,
        out long ticks,
        out string? error)
    {
        ticks = 0;
        error = null;
        var leftStatus = EvaluateDurationConstant(binary.Left, out var left, out var leftError);
        var rightStatus = EvaluateDurationConstant(binary.Right, out var right, out var rightError);
        if (leftStatus == ConstantEvaluationStatus.Invalid)
        {
            error = leftError;
            return ConstantEvaluationStatus.Invalid;
        }

        if (rightStatus == ConstantEvaluationStatus.Invalid)
        {
            error = rightError;
            return ConstantEvaluationStatus.Invalid;
        }

        try
        {
            switch (binary.Operator.Type)
            {
                // Addition and subtraction fold only when both sides are constant Durations.
                case TokenType.Plus when leftStatus == ConstantEvaluationStatus.Success &&
                    rightStatus == ConstantEvaluationStatus.Success:
                    ticks = DurationMath.Add(left, right);
                    return ConstantEvaluationStatus.Success;
                case TokenType.Minus when leftStatus == ConstantEvaluationStatus.Success &&
                    rightStatus == ConstantEvaluationStatus.Success:
                    ticks = DurationMath.Subtract(left, right);
                    return ConstantEvaluationStatus.Success;
                // When the left side is a Duration, the right must be a numeric constant. If both
                // sides are Durations, this case still matches first and returns NotConstant,
                // because a Duration is not numeric.
                case TokenType.Star when leftStatus == ConstantEvaluationStatus.Success:
                {
                    var factorStatus = EvaluateNumericConstant(
                        binary.Right,
                        out var factorValue,
                        out error);
                    if (factorStatus != ConstantEvaluationStatus.Success)
                        return factorStatus;

                    // An integer factor uses the long overload; any other value is a boxed double,
                    // cast directly.
                    ticks = factorValue is long factorInteger
                        ? DurationMath.Multiply(left, factorInteger)
                        : DurationMath.Multiply(left, (double)factorValue);
                    return ConstantEvaluationStatus.Success;
                }
                // Covers a number written before the Duration, as in `3 *
                // Duration.FromSeconds(1)`.
                case TokenType.Star when rightStatus == ConstantEvaluationStatus.Success:
                {
                    var factorStatus = EvaluateNumericConstant(
                        binary.Left,
                        out var factorValue,
                        out error);
                    if (factorStatus != ConstantEvaluationStatus.Success)
                        return factorStatus;

                    ticks = factorValue is long factorInteger
                        ? DurationMath.Multiply(right, factorInteger)
                        : DurationMath.Multiply(right, (double)factorValue);
                    return ConstantEvaluationStatus.Success;
                }
                // Only Duration divided by a number is folded here. Duration divided by Duration
                // has type Double and is checked in RecordDurationConstant instead.
                case TokenType.Slash when leftStatus == ConstantEvaluationStatus.Success:
                {
                    var divisorStatus = EvaluateNumericConstant(
                        binary.Right,
                        out var divisorValue,
                        out error);
                    if (divisorStatus != ConstantEvaluationStatus.Success)
                        return divisorStatus;

                    ticks = divisorValue is long divisorInteger
                        ? DurationMath.Divide(left, divisorInteger)
                        : DurationMath.Divide(left, (double)divisorValue);
                    return ConstantEvaluationStatus.Success;
                }
            }
        }
        catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
        {
            error = exception.Message;
            return ConstantEvaluationStatus.Invalid;
        }

        // Reached for operators without a folding rule, or when a needed side is not a constant
        // Duration.
        return ConstantEvaluationStatus.NotConstant;
    }

    /// <summary>
    /// Produces a boxed long or double for literals, named Integer and Double limits, unary minus
    /// and binary expressions. The default value 0L is meaningless unless the status is Success.
    /// </summary>
    private ConstantEvaluationStatus EvaluateNumericConstant(
        Expression expr,
        out object value,
        out string? error)
    {
        value = 0L;
        error = null;
        switch (expr)
        {
            case LiteralExpression { Value: long literalInteger }:
                value = literalInteger;
                return ConstantEvaluationStatus.Success;
            case LiteralExpression { Value: double literalDouble }:
                value = literalDouble;
                return ConstantEvaluationStatus.Success;
            case GroupingExpression grouping:
                return EvaluateNumericConstant(grouping.Inner, out value, out error);
            // Both the short names Max and Min and the .NET names MaxValue and MinValue are
            // accepted, in any letter case.
            case GetExpression get when IsResolvedTypeAccess(get.Object, TypeSymbol.Integer.Name):
                if (string.Equals(get.Name.Lexeme, "Max", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(get.Name.Lexeme, nameof(long.MaxValue), StringComparison.OrdinalIgnoreCase))
                {
                    value = long.MaxValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(get.Name.Lexeme, "Min", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(get.Name.Lexeme, nameof(long.MinValue), StringComparison.OrdinalIgnoreCase))
                {
                    value = long.MinValue;
                    return ConstantEvaluationStatus.Success;
                }

                return ConstantEvaluationStatus.NotConstant;
            // Only positive Infinity is named here; negative infinity comes from unary minus on
            // it.
            case GetExpression get when IsResolvedTypeAccess(get.Object, TypeSymbol.Double.Name):
                if (string.Equals(get.Name.Lexeme, "Max", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(get.Name.Lexeme, nameof(double.MaxValue), StringComparison.OrdinalIgnoreCase))
                {
                    value = double.MaxValue;
                }
                else if (string.Equals(get.Name.Lexeme, "Min", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(get.Name.Lexeme, nameof(double.MinValue), StringComparison.OrdinalIgnoreCase))
                {
                    value = double.MinValue;
                }
                else if (string.Equals(get.Name.Lexeme, nameof(double.NaN), StringComparison.OrdinalIgnoreCase))
                {
                    value = double.NaN;
                }
                else if (string.Equals(get.Name.Lexeme, "Infinity", StringComparison.OrdinalIgnoreCase))
                {
                    value = double.PositiveInfinity;
                }
                else
                {
                    return ConstantEvaluationStatus.NotConstant;
                }

                return ConstantEvaluationStatus.Success;
            case UnaryExpression { Operator.Type: TokenType.Minus } unary:
            {
                var operandStatus = EvaluateNumericConstant(unary.Operand, out var operand, out error);
                if (operandStatus != ConstantEvaluationStatus.Success)
                    return operandStatus;

                try
                {
                    if (operand is long integer)
                        value = checked(-integer);
                    else
                        value = -(double)operand;
                    return ConstantEvaluationStatus.Success;
                }
                catch (OverflowException overflow)
                {
                    error = overflow.Message;
                    return ConstantEvaluationStatus.Invalid;
                }
            }
            case BinaryExpression binary:
                return EvaluateNumericBinary(binary, out value, out error);
            default:
                return ConstantEvaluationStatus.NotConstant;
        }
    }

    /// <summary>
    /// True only when the expression has a recorded resolved type name that matches the expected
    /// name, ignoring case.
    /// </summary>
    private bool IsResolvedTypeAccess(Expression expression, string expectedTypeName) =>
        _resolvedTypeNames.TryGetValue(expression, out var typeName) &&
        string.Equals(typeName, expectedTypeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps Duration factory names, in any case, to the standard TimeSpan tick constants; unknown
    /// names yield null, which callers treat as NotConstant.
    /// </summary>
    private static long? GetDurationFactoryTicksPerUnit(string methodName) => methodName.ToLowerInvariant() switch
    {
        "frommilliseconds" => TimeSpan.TicksPerMillisecond,
        "fromseconds" => TimeSpan.TicksPerSecond,
        "fromminutes" => TimeSpan.TicksPerMinute,
        "fromhours" => TimeSpan.TicksPerHour,
        "fromdays" => TimeSpan.TicksPerDay,
        _ => null
    };

    /// <summary>
    /// Same mapping for unit methods called on numbers, such as Seconds on an Integer receiver.
    /// </summary>
    private static long? GetNumericDurationMethodTicksPerUnit(string methodName) => methodName.ToLowerInvariant() switch
    {
        "milliseconds" => TimeSpan.TicksPerMillisecond,
        "seconds" => TimeSpan.TicksPerSecond,
        "minutes" => TimeSpan.TicksPerMinute,
        "hours" => TimeSpan.TicksPerHour,
        "days" => TimeSpan.TicksPerDay,
        _ => null
    };

    /// <summary>
    /// A boxed long cannot be unboxed straight to double, so it is unboxed as long first; any other
    /// value is expected to be a boxed double.
    /// </summary>
    private static double ToDouble(object value) =>
        value is long integer ? integer : (double)value;
}
