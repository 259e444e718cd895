/*
 * Checks and analyses source code during type checking, working over the program's syntax tree. It
 * scores expression complexity, warns about exception class names and redundant interface lists,
 * and records method calls and field reads for each class. It walks statement lists with per-list
 * import scopes and flow tracking to report unreachable code. It also folds constant Duration
 * expressions into tick counts. CheckExpression records each expression's type and then calls
 * RecordDurationConstant, which shares the _durationConstantValues cache and the
 * _reportedDurationConstantErrors set with the evaluators. Each evaluator returns Success, Invalid
 * with an error message, or NotConstant.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Only a logical expression adds a score of its own (1), and it names itself as a contributor.
    /// Every other shape adds 0 and either forwards to its single child or sums its children.
    /// Literals, variables and any unmatched node score 0 with no contributor. Example: (a and b)
    /// or c scores 1 for the inner logical plus 1 for the outer, giving 2.
    /// </summary>
    private static ComplexityAnalysis CalculateExpressionComplexity(Expression expression) =>
        expression switch
        {
            LogicalExpression logical => CombineExpressionComplexity(
                1,
                new(logical.Location, 1, "logical expression"),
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
                new[] { CalculateExpressionComplexity(call.Callee) }
                    .Concat(call.Arguments.Select(CalculateExpressionComplexity))
                    .ToArray()),
            GetExpression get => CalculateExpressionComplexity(get.Object),
            SetExpression set => CombineExpressionComplexity(
                0,
                null,
                CalculateExpressionComplexity(set.Object),
                CalculateExpressionComplexity(set.Value)),
            IndexExpression index => CombineExpressionComplexity(
                0,
                null,
                new[] { CalculateExpressionComplexity(index.Object) }
                    .Concat(index.Indices.Select(CalculateExpressionComplexity))
                    .ToArray()),
            IndexSetExpression indexSet => CombineExpressionComplexity(
                0,
                null,
                new[] { CalculateExpressionComplexity(indexSet.Object) }
                    .Concat(indexSet.Indices.Select(CalculateExpressionComplexity))
                    .Append(CalculateExpressionComplexity(indexSet.Value))
                    .ToArray()),
            ArrayLiteralExpression array => CombineExpressionComplexity(
                0,
                null,
                array.Elements.Select(CalculateExpressionComplexity).ToArray()),
            DictionaryLiteralExpression dictionary => CombineExpressionComplexity(
                0,
                null,
                dictionary.Entries
                    .SelectMany(entry => new[]
                    {
                        CalculateExpressionComplexity(entry.Key),
                        CalculateExpressionComplexity(entry.Value),
                    })
                    .ToArray()),
            InterpolatedStringExpression interpolatedString => CombineExpressionComplexity(
                0,
                null,
                interpolatedString.Parts.Select(CalculateExpressionComplexity).ToArray()),
            _ => new(0, null),
        };

    /// <summary>
    /// The cast to IEnumerable is needed. Without it, passing the array would bind back to this
    /// params overload and recurse forever.
    /// </summary>
    private static ComplexityAnalysis CombineExpressionComplexity(
        int localScore,
        ComplexityContributor? localContributor,
        params ComplexityAnalysis[] children)
        => CombineExpressionComplexity(localScore, localContributor, (IEnumerable<ComplexityAnalysis>)children);

    /// <summary>
    /// The result is localScore plus the sum of the child scores. The largest contributor is chosen
    /// pairwise through ChooseLargestContributor, starting from the local one. With no children,
    /// the local score and local contributor come back unchanged. Example: local 1 with children
    /// scoring 2 and 0 gives 3.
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
            contributor = ChooseLargestContributor(contributor, child.LargestContributor);
        }

        return new(score, contributor);
    }

    /// <summary>
    /// Warns only when there is a supertype, that supertype is Exception or a subtype of it, and
    /// the short name lacks "Exception" in any casing. Example: ParseError deriving from Exception
    /// is flagged, while ParseException or parseexception is not.
    /// </summary>
    private void CheckExceptionSubclassName(string className, string shortName, TypeSymbol? superType, SourceLocation location, int length)
    {
        if (superType is null
            || !IsTypeOrSubtype(superType, TypeSymbol.Exception)
            || shortName.Contains("Exception", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Warning($"Exception subclass '{className}' should include 'Exception' in its name.", location, WarningCategory.ExceptionSubclassName, length);
    }

    /// <summary>
    /// Skipped when the class has no supertype or lists no interfaces, since there is then nothing
    /// to compare against.
    /// </summary>
    private void CheckRedundantInterfaceImplementations(ClassDeclaration stmt, string className, TypeSymbol? superType)
    {
        if (superType is null || stmt.Interfaces is null)
        {
            return;
        }

        // Case-insensitive, so an interface listed twice in any casing is checked and warned about
        // once, on its first occurrence.
        var declaredInterfaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var interfaceToken in stmt.Interfaces)
        {
            var resolved = ResolveType(interfaceToken);
            // Falls back to the written lexeme when resolution yields Unknown, so unresolved names
            // can still be compared against the superclass.
            var interfaceName = resolved != TypeSymbol.Unknown ? resolved.Name : interfaceToken.Lexeme;
            if (!declaredInterfaces.Add(interfaceName) || !TypeImplementsInterface(superType, interfaceName))
            {
                continue;
            }

            Warning(
                $"Interface '{interfaceName}' is already implemented by a superclass of '{className}'.",
                interfaceToken.Location,
                WarningCategory.RedundantInterfaceImplementation,
                interfaceToken.Lexeme.Length);
        }
    }

    /// <summary>
    /// Creates the per-class set on first use. The set ignores case, so Foo and foo count as one
    /// method.
    /// </summary>
    private void TrackMethodCall(string className, string methodName)
    {
        if (!_calledMethods.TryGetValue(className, out var calledMethods))
        {
            calledMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _calledMethods[className] = calledMethods;
        }

        calledMethods.Add(methodName);
    }

    /// <summary>
    /// A method named in an AddressOf reference counts as called on the current class. This applies
    /// only to a bare name or a Me./Self. member access; any other shape is ignored.
    /// </summary>
    private void TrackAddressOfMethodReference(Expression method)
    {
        var currentClass = _environment.CurrentClass;
        // Nothing is recorded outside a class or when the current class failed to resolve.
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
        {
            return;
        }

        switch (method)
        {
            case VariableExpression variable:
                TrackMethodCall(currentClass.Name, variable.Name.Lexeme);
                break;
            case GetExpression { Object: MeExpression or SelfExpression } get:
                TrackMethodCall(currentClass.Name, get.Name.Lexeme);
                break;
        }
    }

    /// <summary>
    /// Same lazy, case-insensitive bookkeeping as TrackMethodCall, but for field reads.
    /// </summary>
    private void TrackFieldRead(string className, string fieldName)
    {
        if (!_readFields.TryGetValue(className, out var readFields))
        {
            readFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _readFields[className] = readFields;
        }

        readFields.Add(fieldName);
    }

    /// <summary>
    /// Returns the combined flow of the list, and warns once at the first statement that cannot be
    /// reached.
    /// </summary>
    private StatementFlow CheckStatementList(List<Statement> statements, SourceSpan? regionSpanHint = null)
    {
        // Imports declared directly in this list open a scope only when at least one exists. This
        // avoids an empty push and pop for most blocks.
        var localImports = CollectImports(statements);
        var createdImportScope = localImports.Count > 0;
        ImportScopeRegion? region = null;

        if (createdImportScope)
        {
            PushImportScope(localImports);
            if (TryGetStatementListSpan(statements, regionSpanHint, out var regionSpan))
            {
                // Imports are stored sorted case-insensitively, so the recorded region does not
                // depend on declaration order.
                region = RecordScopeRegion(
                    regionSpan,
                    localImports
                        .OrderBy(import => import, StringComparer.OrdinalIgnoreCase)
                        .ToList());
                // Statements checked inside the list are attributed to this region until the
                // finally block restores the parent id.
                _currentScopeRegionId = region.Id;
            }
        }

        // Saved so that a nested list does not leak its statement flow into the caller's
        // statement.
        var previousFlow = _statementFlow;
        var flow = StatementFlow.FallThrough;
        var reportedUnreachable = false;
        try
        {
            foreach (var statement in statements)
            {
                if (!flow.HasFlag(StatementFlow.FallThrough)
                    && !reportedUnreachable
                    && statement is not PragmaStatement)
                {
                    Warning(
                        "Unreachable code detected.",
                        statement.Location,
                        WarningCategory.UnreachableCode);
                    reportedUnreachable = true;
                }

                // Reset before each statement so that _statementFlow reflects only what
                // CheckStatement reports for that statement.
                _statementFlow = StatementFlow.FallThrough;
                CheckStatement(statement);

                if (flow.HasFlag(StatementFlow.FallThrough))
                {
                    // Only while the list still falls through is FallThrough replaced by the
                    // statement's own flow. Example: after a statement whose flow lacks
                    // FallThrough, later statements no longer change the result.
                    flow = (flow & ~StatementFlow.FallThrough) | _statementFlow;
                }
            }
            return flow;
        }
        finally
        {
            // The cleanup runs even if checking throws. It restores the region id, then pops the
            // import scope, then restores the outer flow.
            if (region is not null)
            {
                _currentScopeRegionId = region.ParentId;
            }

            if (createdImportScope)
            {
                PopImportScope();
            }

            _statementFlow = previousFlow;
        }
    }

    /// <summary>
    /// configureScope runs after the new scope is opened, so anything it declares lands in that
    /// scope. Unused-variable warnings are emitted before the outer environment is restored.
    /// </summary>
    private StatementFlow CheckScopedStatementList(List<Statement> statements, Action? configureScope = null)
    {
        var previous = _environment;
        _environment = _environment.BeginScope();
        configureScope?.Invoke();
        var flow = CheckStatementList(statements);
        EmitUnusedVariableWarnings();
        _environment = previous;
        return flow;
    }

    private TypeSymbol CheckExpression(Expression expr)
    {
        // The visitor result is cached for every expression before Duration recording. The
        // division branch of RecordDurationConstant relies on operands that earlier
        // CheckExpression calls have already cached.
        var type = expr.Accept(this);
        _expressionTypes[expr] = type;
        RecordDurationConstant(expr, type);
        return type;
    }

    /// <summary>
    /// For Duration-typed expressions, a successful fold is cached. An Invalid fold is reported
    /// only the first time, because HashSet.Add returns false afterwards. NotConstant is silently
    /// ignored.
    /// </summary>
    private void RecordDurationConstant(Expression expr, TypeSymbol type)
    {
        if (type == TypeSymbol.Duration)
        {
            var status = EvaluateDurationConstant(
                expr,
                out var ticks,
                out var error);
            if (status == ConstantEvaluationStatus.Success)
            {
                _durationConstantValues[expr] = ticks;
            }
            else if (status == ConstantEvaluationStatus.Invalid
                     && _reportedDurationConstantErrors.Add(expr))
            {
                Error(
                    $"Invalid constant Duration expression: {error}",
                    expr);
            }

            return;
        }

        // A Double-typed Duration / Duration division is checked only when both operands were
        // cached as constants.
        if (type != TypeSymbol.Double
            || expr is not BinaryExpression { Operator.Type: TokenType.Slash } binary
            || !_durationConstantValues.TryGetValue(binary.Left, out var left)
            || !_durationConstantValues.TryGetValue(binary.Right, out var right))
        {
            return;
        }

        try
        {
            // The ratio itself is discarded. It is computed only so that an arithmetic or
            // invalid-operation failure surfaces as a compile-time error.
            _ = DurationMath.Ratio(left, right);
        }
        catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException)
        {
            if (_reportedDurationConstantErrors.Add(expr))
            {
                Error(
                    $"Invalid constant Duration expression: {exception.Message}",
                    expr);
            }
        }
    }

    /// <summary>
    /// Results come from the cache when possible. Otherwise they are computed recursively over
    /// groupings, Duration members, calls, unary minus and binary operators.
    /// </summary>
    private ConstantEvaluationStatus EvaluateDurationConstant(
        Expression expr,
        out long ticks,
        out string? error)
    {
        ticks = 0;
        error = null;
        if (_durationConstantValues.TryGetValue(expr, out ticks))
        {
            return ConstantEvaluationStatus.Success;
        }

        // An expression already reported as invalid returns NotConstant rather than Invalid. This
        // keeps its parents from reporting the same error again.
        if (_reportedDurationConstantErrors.Contains(expr))
        {
            return ConstantEvaluationStatus.NotConstant;
        }

        switch (expr)
        {
            case GroupingExpression { Inner: var inner }:
                return EvaluateDurationConstant(inner, out ticks, out error);
            // Only applies when the object was recorded as naming the Duration type. Member names
            // match in any casing.
            case GetExpression member when IsResolvedTypeAccess(member.Object, TypeSymbol.Duration.Name):
                if (string.Equals(member.Name.Lexeme, "Zero", StringComparison.OrdinalIgnoreCase))
                {
                    ticks = 0;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(member.Name.Lexeme, "Infinite", StringComparison.OrdinalIgnoreCase))
                {
                    ticks = long.MaxValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(member.Name.Lexeme, "MinValue", StringComparison.OrdinalIgnoreCase))
                {
                    ticks = long.MinValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(member.Name.Lexeme, "MaxValue", StringComparison.OrdinalIgnoreCase))
                {
                    // MaxValue is one tick below Infinite (long.MaxValue), so the two stay
                    // distinct values.
                    ticks = long.MaxValue - 1;
                    return ConstantEvaluationStatus.Success;
                }

                return ConstantEvaluationStatus.NotConstant;
            case CallExpression call:
                return EvaluateDurationCall(call, out ticks, out error);
            // Only unary minus folds. Other unary operators fall to the default case and give
            // NotConstant.
            case UnaryExpression { Operator.Type: TokenType.Minus, Operand: var operand }:
                var operandStatus = EvaluateDurationConstant(operand, out var operandTicks, out error);
                if (operandStatus != ConstantEvaluationStatus.Success)
                {
                    return operandStatus;
                }

                try
                {
                    // A negation failure becomes Invalid, carrying the exception message.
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
    /// Folds two call shapes. The first is a static Duration factory with one numeric argument. The
    /// second is a zero-argument unit method on an Integer or Double receiver. Both require a
    /// built-in overload recorded in _resolvedOverloads.
    /// </summary>
    private ConstantEvaluationStatus EvaluateDurationCall(CallExpression call, out long ticks, out string? error)
    {
        ticks = 0;
        error = null;
        if (!_resolvedOverloads.TryGetValue(call, out var resolved)
            || !resolved.IsBuiltIn)
        {
            return ConstantEvaluationStatus.NotConstant;
        }

        var typeName = resolved.DeclaringTypeName;
        var methodName = resolved.CallableName;
        if (string.Equals(typeName, TypeSymbol.Duration.Name, StringComparison.OrdinalIgnoreCase))
        {
            if (call.Arguments.Count != 1)
            {
                return ConstantEvaluationStatus.NotConstant;
            }

            // A non-constant or invalid argument passes its status straight up.
            var argumentStatus = EvaluateNumericConstant(call.Arguments[0], out var argument, out error);
            if (argumentStatus != ConstantEvaluationStatus.Success)
            {
                return argumentStatus;
            }

            try
            {
                // FromTicks takes an integer argument directly. A double argument falls through to
                // the factory table, which has no fromticks entry, so the result is NotConstant.
                if (string.Equals(methodName, "FromTicks", StringComparison.OrdinalIgnoreCase)
                    && argument is long rawTicks)
                {
                    ticks = DurationMath.FromTicks(rawTicks);
                    return ConstantEvaluationStatus.Success;
                }

                var factoryTicksPerUnit = GetDurationFactoryTicksPerUnit(methodName);
                if (factoryTicksPerUnit is null) return ConstantEvaluationStatus.NotConstant;

                // Example: Duration.FromSeconds(1.5) passes 1.5 and TicksPerSecond (10,000,000) to
                // DurationMath.FromUnit.
                ticks = DurationMath.FromUnit(ToDouble(argument), factoryTicksPerUnit.Value);
                return ConstantEvaluationStatus.Success;
            }
            catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
            {
                error = exception.Message;
                return ConstantEvaluationStatus.Invalid;
            }
        }

        // The callee must be a member access with no arguments, declared on Integer or Double.
        if (call.Callee is not GetExpression numericMember
            || call.Arguments.Count != 0
            || (!string.Equals(typeName, TypeSymbol.Integer.Name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(typeName, TypeSymbol.Double.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return ConstantEvaluationStatus.NotConstant;
        }

        var ticksPerUnit = GetNumericDurationMethodTicksPerUnit(methodName);
        if (ticksPerUnit is null) return ConstantEvaluationStatus.NotConstant;

        // Example: (2).Minutes() evaluates the receiver 2 and passes TicksPerMinute (600,000,000).
        var receiverStatus = EvaluateNumericConstant(numericMember.Object, out var receiver, out error);
        if (receiverStatus != ConstantEvaluationStatus.Success)
        {
            return receiverStatus;
        }

        try
        {
            ticks = DurationMath.FromUnit(ToDouble(receiver), ticksPerUnit.Value);
            return ConstantEvaluationStatus.Success;
        }
        catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
        {
            error = exception.Message;
            return ConstantEvaluationStatus.Invalid;
        }
    }

    /// <summary>
    /// Both sides are evaluated before the operator is inspected. An Invalid left side wins over an
    /// Invalid right side, and either one wins over any other outcome.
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
                // Plus and Minus fold only when both sides are constant Durations. Example:
                // Duration.FromSeconds(1) + Duration.Zero.
                case TokenType.Plus when leftStatus == ConstantEvaluationStatus.Success && rightStatus == ConstantEvaluationStatus.Success:
                    ticks = DurationMath.Add(left, right);
                    return ConstantEvaluationStatus.Success;
                case TokenType.Minus when leftStatus == ConstantEvaluationStatus.Success && rightStatus == ConstantEvaluationStatus.Success:
                    ticks = DurationMath.Subtract(left, right);
                    return ConstantEvaluationStatus.Success;
                // Duration times number. The other side must fold as a number. Integer multipliers
                // use the long overload and all others use the double one. Example:
                // Duration.FromSeconds(2) * 3 calls Multiply(left, 3L).
                case TokenType.Star when leftStatus == ConstantEvaluationStatus.Success:
                    var rightMultiplierStatus = EvaluateNumericConstant(binary.Right, out var rightMultiplier, out error);
                    if (rightMultiplierStatus != ConstantEvaluationStatus.Success) return rightMultiplierStatus;
                    ticks = rightMultiplier is long integer
                        ? DurationMath.Multiply(left, integer)
                        : DurationMath.Multiply(left, (double)rightMultiplier);
                    return ConstantEvaluationStatus.Success;
                // Number times Duration. This case is reached only when the left side is not a
                // constant Duration.
                case TokenType.Star when rightStatus == ConstantEvaluationStatus.Success:
                    var leftMultiplierStatus = EvaluateNumericConstant(binary.Left, out var leftMultiplier, out error);
                    if (leftMultiplierStatus != ConstantEvaluationStatus.Success) return leftMultiplierStatus;
                    ticks = leftMultiplier is long integerLeft
                        ? DurationMath.Multiply(right, integerLeft)
                        : DurationMath.Multiply(right, (double)leftMultiplier);
                    return ConstantEvaluationStatus.Success;
                // Only Duration / number folds here. Duration / Duration is handled as a Double by
                // RecordDurationConstant.
                case TokenType.Slash when leftStatus == ConstantEvaluationStatus.Success:
                    var divisorStatus = EvaluateNumericConstant(binary.Right, out var divisor, out error);
                    if (divisorStatus != ConstantEvaluationStatus.Success) return divisorStatus;
                    ticks = divisor is long integerDivisor
                        ? DurationMath.Divide(left, integerDivisor)
                        : DurationMath.Divide(left, (double)divisor);
                    return ConstantEvaluationStatus.Success;
            }
        }
        catch (Exception exception) when (exception is ArithmeticException or InvalidOperationException or ArgumentException)
        {
            // Overflow and invalid-argument failures from DurationMath become Invalid with the
            // exception message.
            error = exception.Message;
            return ConstantEvaluationStatus.Invalid;
        }

        // Reached for unmatched operators, or when the needed operand is not constant.
        return ConstantEvaluationStatus.NotConstant;
    }

    /// <summary>
    /// The folded value is boxed as either a long or a double. It starts as 0L so the out parameter
    /// is always assigned.
    /// </summary>
    private ConstantEvaluationStatus EvaluateNumericConstant(Expression expr, out object value, out string? error)
    {
        value = 0L;
        error = null;
        switch (expr)
        {
            case LiteralExpression { Value: long integer }:
                value = integer;
                return ConstantEvaluationStatus.Success;
            case LiteralExpression { Value: double number }:
                value = number;
                return ConstantEvaluationStatus.Success;
            case GroupingExpression { Inner: var inner }:
                return EvaluateNumericConstant(inner, out value, out error);
            // Integer.Max and Integer.MaxValue are aliases, as are Min and MinValue. Both apply
            // only when the object resolves to the Integer type.
            case GetExpression member when IsResolvedTypeAccess(member.Object, TypeSymbol.Integer.Name):
                if (string.Equals(member.Name.Lexeme, "Max", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(member.Name.Lexeme, "MaxValue", StringComparison.OrdinalIgnoreCase))
                {
                    value = long.MaxValue;
                    return ConstantEvaluationStatus.Success;
                }

                if (string.Equals(member.Name.Lexeme, "Min", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(member.Name.Lexeme, "MinValue", StringComparison.OrdinalIgnoreCase))
                {
                    value = long.MinValue;
                    return ConstantEvaluationStatus.Success;
                }

                return ConstantEvaluationStatus.NotConstant;
            // Double additionally folds NaN and Infinity. Any other member name is NotConstant.
            case GetExpression member when IsResolvedTypeAccess(member.Object, TypeSymbol.Double.Name):
                if (string.Equals(member.Name.Lexeme, "Max", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(member.Name.Lexeme, "MaxValue", StringComparison.OrdinalIgnoreCase))
                    value = double.MaxValue;
                else if (string.Equals(member.Name.Lexeme, "Min", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(member.Name.Lexeme, "MinValue", StringComparison.OrdinalIgnoreCase))
                    value = double.MinValue;
                else if (string.Equals(member.Name.Lexeme, "NaN", StringComparison.OrdinalIgnoreCase))
                    value = double.NaN;
                else if (string.Equals(member.Name.Lexeme, "Infinity", StringComparison.OrdinalIgnoreCase))
                    value = double.PositiveInfinity;
                else
                    return ConstantEvaluationStatus.NotConstant;
                return ConstantEvaluationStatus.Success;
            case UnaryExpression { Operator.Type: TokenType.Minus, Operand: var operand }:
                var operandStatus = EvaluateNumericConstant(operand, out var operandValue, out error);
                if (operandStatus != ConstantEvaluationStatus.Success)
                {
                    return operandStatus;
                }

                try
                {
                    // Negation is checked only for integers: negating long.MinValue overflows,
                    // which yields Invalid. Double negation cannot throw.
                    value = operandValue is long integerOperand
                        ? checked(0L - integerOperand)
                        : -(double)operandValue;
                    return ConstantEvaluationStatus.Success;
                }
                catch (OverflowException overflow)
                {
                    error = overflow.Message;
                    return ConstantEvaluationStatus.Invalid;
                }
            case BinaryExpression binary:
                // Numeric binary operators are folded in EvaluateNumericBinary.
                return EvaluateNumericBinary(binary, out value, out error);
            default:
                return ConstantEvaluationStatus.NotConstant;
        }
    }

    /// <summary>
    /// Compares the type name recorded for the expression in _resolvedTypeNames, in any casing. An
    /// expression without a recorded name never matches.
    /// </summary>
    private bool IsResolvedTypeAccess(Expression expression, string expectedTypeName) =>
        _resolvedTypeNames.TryGetValue(expression, out var typeName)
        && string.Equals(typeName, expectedTypeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps static factory names, in any casing, to TimeSpan tick factors (for example,
    /// milliseconds to 10,000 and seconds to 10,000,000). FromTicks is not listed because
    /// EvaluateDurationCall handles it first.
    /// </summary>
    private static long? GetDurationFactoryTicksPerUnit(string methodName)
    {
        return methodName.ToLowerInvariant() switch
        {
            "frommilliseconds" => TimeSpan.TicksPerMillisecond,
            "fromseconds" => TimeSpan.TicksPerSecond,
            "fromminutes" => TimeSpan.TicksPerMinute,
            "fromhours" => TimeSpan.TicksPerHour,
            "fromdays" => TimeSpan.TicksPerDay,
            _ => null,
        };
    }

    /// <summary>
    /// The same tick factors as the factory table, keyed by the receiver-style unit names that lack
    /// the From prefix.
    /// </summary>
    private static long? GetNumericDurationMethodTicksPerUnit(string methodName)
    {
        return methodName.ToLowerInvariant() switch
        {
            "milliseconds" => TimeSpan.TicksPerMillisecond,
            "seconds" => TimeSpan.TicksPerSecond,
            "minutes" => TimeSpan.TicksPerMinute,
            "hours" => TimeSpan.TicksPerHour,
            "days" => TimeSpan.TicksPerDay,
            _ => null,
        };
    }

    /// <summary>
    /// Widens a boxed long to double. Anything else is unboxed as a double, so a boxed value of
    /// another type would throw InvalidCastException. Longs above 2^53 lose precision.
    /// </summary>
    private static double ToDouble(object value) => value is long integer
        ? integer
        : (double)value;
}
