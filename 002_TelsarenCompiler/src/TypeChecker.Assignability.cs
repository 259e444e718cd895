/*
 * Decides whether a value or an expression may be assigned to a target type, and coerces literals
 * to fit their context: array and dictionary literals, integer literals narrowed to fixed-width
 * integrals, numeric literals turned into scaled Currency values, and single-argument shared
 * Operator_Convert overloads on the target class. Each expression-level check comes in two forms.
 * IsAssignable only probes and passes false to every recording flag.
 * IsAssignableAndRecordImplicitCast writes the side tables (_implicitCasts,
 * _currencyLiteralValues, _userDefinedConversions, _contextualArrayTypes,
 * _contextualDictionaryTypes, _runtimeTypeChecks) that later stages read. The same partial also
 * reports misuse of properties as methods and ambiguous members on the app singleton, resolves
 * declared and parameter types, and defines parameters in the current scope.
 */
using System.Globalization;

namespace Telsaren.Compiler;
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Returns true when the call is handled here, either resolved or reported as an error, and
    /// false only when the app type has no user or built-in method by that name. After an error,
    /// resolution stays null. User-defined overloads take precedence over built-ins.
    /// </summary>
    private bool TryResolveAppSingletonCall(
        TypeSymbol appType,
        string methodName,
        SourceLocation location,
        out CallResolution? resolution)
    {
        resolution = null;

        MethodLookupResult? userMethod = LookupMethodOverloadsForReceiver(appType, methodName, isTypeAccess: false);
        // Built-in members of every kind are collected, so only methods are kept as call
        // candidates.
        var builtInMethods = CollectBuiltInMembersForReceiver(appType, methodName, isTypeAccess: false)
            .Where(m => m.Kind == MemberDescriptorKind.Method)
            .ToList();

        bool hasCandidate = userMethod.HasValue || builtInMethods.Count > 0;
        if (!hasCandidate)
            return false;

        // A name that HasSharedAppMember also finds is reported as ambiguous. The call still
        // counts as handled, so the caller tries no other lookup.
        if (HasSharedAppMember(appType, methodName))
        {
            ReportAmbiguousAppMember(methodName, location);
            return true;
        }

        if (userMethod.HasValue)
        {
            List<MemberDescriptor> accessibleUserOverloads = GetAccessibleOverloads(userMethod.Value);
            if (accessibleUserOverloads.Count == 0)
            {
                // Only the first overload's access level and declaring type appear in the message,
                // although none of the overloads is accessible.
                Error(
                    FormatInaccessibleMemberMessage(
                        methodName,
                        userMethod.Value.Overloads[0].Access,
                        userMethod.Value.DeclaringTypeName),
                    location);
                return true;
            }

            resolution = new CallResolution(
                accessibleUserOverloads,
                false,
                false,
                CallResolutionSource.UserDefinedMethod,
                userMethod.Value.DeclaringTypeName);
            return true;
        }

        // Built-in methods are reached only when no user-defined method exists, and the app type's
        // own name is recorded as their declaring type.
        resolution = new CallResolution(
            builtInMethods,
            false,
            false,
            CallResolutionSource.BuiltInMethod,
            appType.Name);
        return true;
    }

    /// <summary>
    /// Handles a property name invoked like a method on the app type. Whenever a user or built-in
    /// property matches, exactly one error is reported and true is returned.
    /// </summary>
    private bool TryReportAppSingletonPropertyCall(
        TypeSymbol appType,
        string propertyName,
        SourceLocation location)
    {
        PropertyLookupResult? userProperty = LookupPropertyDescriptorForReceiver(appType, propertyName, isTypeAccess: false);
        MemberDescriptor? builtInProperty = LookupBuiltInMember(
            appType,
            propertyName,
            isTypeAccess: false,
            MemberDescriptorKind.Property);

        // The Kind comparison also yields false when LookupBuiltInMember returns null.
        bool hasCandidate = userProperty.HasValue || builtInProperty?.Kind == MemberDescriptorKind.Property;
        if (!hasCandidate)
            return false;

        if (HasSharedAppMember(appType, propertyName))
        {
            ReportAmbiguousAppMember(propertyName, location);
            return true;
        }

        if (userProperty.HasValue)
            return ReportPropertyUsedAsMethod(userProperty.Value, propertyName, location);

        Error(FormatPropertyUsedAsMethodMessage(propertyName), location);
        return true;
    }

    /// <summary>
    /// The user property counts only if MemberMatchesReceiver accepts it for this instance or type
    /// access. Otherwise built-in properties for the receiver are tried. A false result means
    /// neither matched and nothing was reported.
    /// </summary>
    private bool TryReportPropertyUsedAsMethod(
        TypeSymbol receiverType,
        string propertyName,
        bool isTypeAccess,
        SourceLocation location)
    {
        PropertyLookupResult? userProperty = LookupPropertyDescriptor(receiverType, propertyName);
        if (userProperty.HasValue &&
            MemberMatchesReceiver(userProperty.Value.Descriptor, isTypeAccess, userProperty.Value.DeclaringTypeName))
        {
            return ReportPropertyUsedAsMethod(userProperty.Value, propertyName, location);
        }

        var builtInProperties = CollectBuiltInMembersForReceiver(receiverType, propertyName, isTypeAccess)
            .Where(m => m.Kind == MemberDescriptorKind.Property)
            .ToList();
        if (builtInProperties.Count == 0)
            return false;

        Error(FormatPropertyUsedAsMethodMessage(propertyName), location);
        return true;
    }

    /// <summary>
    /// Always reports one error and returns true. An inaccessible property gets the access error
    /// instead of the property-used-as-method error.
    /// </summary>
    private bool ReportPropertyUsedAsMethod(
        PropertyLookupResult property,
        string propertyName,
        SourceLocation location)
    {
        if (!CanAccessMember(property.DeclaringTypeName, property.Descriptor.Access))
        {
            Error(
                FormatInaccessibleMemberMessage(propertyName, property.Descriptor.Access, property.DeclaringTypeName),
                location);
            return true;
        }

        Error(FormatPropertyUsedAsMethodMessage(propertyName), location);
        return true;
    }

    private static string FormatPropertyUsedAsMethodMessage(string propertyName)
    {
        return $"'{propertyName}' is a property, not a method. Did you mean '{propertyName}'?";
    }

    private List<MemberDescriptor> FilterMembersForReceiver(
        IEnumerable<MemberDescriptor> members,
        bool isTypeAccess,
        string? declaringTypeName)
    {
        return members
            .Where(member => MemberMatchesReceiver(member, isTypeAccess, declaringTypeName))
            .ToList();
    }

    /// <summary>
    /// Built-ins are matched on shared-ness alone: type access sees only shared members, and
    /// instance access sees only non-shared ones.
    /// </summary>
    private static List<MemberDescriptor> FilterBuiltInMembersForReceiver(
        IEnumerable<MemberDescriptor> members,
        bool isTypeAccess)
    {
        return members
            .Where(member => member.IsShared == isTypeAccess)
            .ToList();
    }

    /// <summary>
    /// Catches a local variable or parameter whose name equals a type name, used with a member that
    /// exists only as a shared member of that type. The variable takes precedence there, so the
    /// access is reported rather than resolved against the type.
    /// </summary>
    private bool TryReportShadowedTypeSharedMemberAccess(Expression objectExpr, string memberName, SourceLocation location)
    {
        if (objectExpr is not VariableExpression variable)
            return false;

        string name = variable.Name.Lexeme;
        if (!_environment.IsTrackedVariableOrParameter(name))
            return false;

        TypeSymbol typeSymbol = ResolveTypeName(name);
        if (typeSymbol == TypeSymbol.Unknown || !HasSharedMember(typeSymbol, memberName))
            return false;

        Error(
            $"'{name}' refers to a variable here, not the type '{typeSymbol.Name}'. " +
            $"Rename the variable before accessing shared member '{memberName}'.",
            location);
        return true;
    }

    /// <summary>
    /// Checks user properties, then user method overloads filtered for type access, then built-in
    /// shared members. The first hit wins.
    /// </summary>
    private bool HasSharedMember(TypeSymbol type, string memberName)
    {
        PropertyLookupResult? property = LookupPropertyDescriptor(type, memberName);
        if (property.HasValue && MemberMatchesReceiver(property.Value.Descriptor, isTypeAccess: true, property.Value.DeclaringTypeName))
            return true;

        MethodLookupResult? methods = LookupMethodOverloads(type, memberName);
        if (methods.HasValue && FilterMembersForReceiver(methods.Value.Overloads, isTypeAccess: true, methods.Value.DeclaringTypeName).Count > 0)
            return true;

        return LookupBuiltInMember(type, memberName, isTypeAccess: true) != null;
    }

    /// <summary>
    /// Resolves a type token, reports it when it is unknown (except when
    /// IsAssignableClassNestedEnumType's ambiguous nested-enum case applies) and warns on
    /// deprecated types. It then wraps the type for array syntax and records the final type name
    /// keyed by the token's offset and length. With reportErrors false the type is resolved without
    /// any diagnostics.
    /// </summary>
    private TypeSymbol ResolveDeclaredType(Token typeNameToken, bool isArraySyntax = false, bool reportErrors = true)
    {
        TypeSymbol type = ResolveType(typeNameToken);
        if (!reportErrors)
        {
        }
        else if (type == TypeSymbol.Unknown)
        {
            if (!IsAmbiguousClassNestedEnumType(typeNameToken.Lexeme))
                ReportUnknownType(typeNameToken.Lexeme, typeNameToken.Location);
        }
        else
        {
            WarnIfTypeDeprecated(type, typeNameToken.Location, typeNameToken.Lexeme, typeNameToken.Lexeme.Length);
        }

        // Wrapping happens after the deprecation check, so that warning is judged on the element
        // type named by the token.
        if (isArraySyntax && type != TypeSymbol.Unknown)
            type = TypeSymbol.ArrayOf(type);

        ValidateNoUntypedArrayAnnotation(type, typeNameToken);

        // Unknown types are never recorded, so consumers of _resolvedDeclaredTypeNames see only
        // resolved names.
        if (type != TypeSymbol.Unknown)
            _resolvedDeclaredTypeNames[(typeNameToken.StartOffset, typeNameToken.Length)] = type.ToString();
        return type;
    }

    /// <summary>
    /// Tries each rule in order: plain assignability, covariance of built-in containers,
    /// type-parameter constraints, then interface implementation. Interface implementation is tried
    /// only when the target names a known interface.
    /// </summary>
    private bool IsAssignable(TypeSymbol source, TypeSymbol target)
    {
        if (source.IsAssignableTo(target))
            return true;

        if (IsInterfaceAwareBuiltInContainerCovariance(source, target))
            return true;

        // A type parameter is accepted when any of its active constraint types assigns to the
        // target or implements the target interface.
        if (source.IsTypeParameter &&
            GetActiveGenericTypeParameterConstraintTypes(source)
                .Any(constraint => constraint.IsAssignableTo(target) ||
                    (IsKnownInterfaceType(target.Name) && TypeImplementsInterface(constraint, target))))
        {
            return true;
        }

        if (!IsKnownInterfaceType(target.Name))
            return false;

        return TypeImplementsInterface(source, target);
    }

    /// <summary>
    /// Accepts two constructions of the same built-in container, compared by name
    /// case-insensitively with the same number of type arguments, when each argument pair is
    /// assignable. If either argument is a fixed-width integral, the pair must be equal or a
    /// subtype relation, so widening that would change the element representation is refused.
    /// </summary>
    private bool IsInterfaceAwareBuiltInContainerCovariance(TypeSymbol source, TypeSymbol target)
    {
        if (!source.UsesLegacyBuiltInCovariance() ||
            !string.Equals(source.Name, target.Name, StringComparison.OrdinalIgnoreCase) ||
            !source.IsParameterized ||
            !target.IsParameterized ||
            source.TypeArguments.Count != target.TypeArguments.Count)
        {
            return false;
        }

        for (int i = 0; i < source.TypeArguments.Count; i++)
        {
            TypeSymbol sourceArgument = source.TypeArguments[i];
            TypeSymbol targetArgument = target.TypeArguments[i];

            if ((IntegralTypes.IsFixedWidth(sourceArgument.Name) || IntegralTypes.IsFixedWidth(targetArgument.Name)) &&
                !sourceArgument.Equals(targetArgument) &&
                !sourceArgument.IsSubtypeOf(targetArgument))
            {
                return false;
            }

            if (!IsAssignable(sourceArgument, targetArgument))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Probe-only form. Every record flag is false, so no casts, contextual literal types, currency
    /// values or conversions are stored, and integer-range and currency errors are suppressed.
    /// </summary>
    private bool IsAssignable(Expression sourceExpression, TypeSymbol source, TypeSymbol target)
    {
        if (TryCoerceDictionaryLiteral(sourceExpression, target, record: false))
            return true;

        if (TryCoerceArrayLiteralElements(sourceExpression, target, recordConversions: false))
            return true;

        if (IsDirectlyAssignable(sourceExpression, source, target, recordCurrencyLiteral: false))
            return true;

        return TryFindUserDefinedConversion(sourceExpression, source, target, out _, isExplicitCast: false, recordConversions: false);
    }

    /// <summary>
    /// Recording form, with the same order of checks as the probe: dictionary literal, array
    /// literal, direct assignability with a cast record, then a user-defined conversion with
    /// ambiguity reported. The conversion found last is stored against the source expression.
    /// </summary>
    private bool IsAssignableAndRecordImplicitCast(Expression sourceExpression, TypeSymbol source, TypeSymbol target)
    {
        if (TryCoerceDictionaryLiteral(sourceExpression, target, record: true))
            return true;

        if (TryCoerceArrayLiteralElements(sourceExpression, target))
            return true;

        if (IsDirectlyAssignable(sourceExpression, source, target))
        {
            RecordImplicitCastIfNeeded(sourceExpression, source, target);
            return true;
        }

        if (TryFindUserDefinedConversion(sourceExpression, source, target, out var conversion, reportAmbiguous: true, recordConversions: true))
        {
            _userDefinedConversions[sourceExpression] = conversion!;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when the target has a known element type and the source is an array literal
    /// whose elements each assign to it. An empty literal always succeeds. Elements whose type is
    /// Unknown are skipped rather than rejected.
    /// </summary>
    private bool TryCoerceArrayLiteralElements(
        Expression sourceExpression,
        TypeSymbol target,
        bool recordConversions = true)
    {
        TypeSymbol? targetElementType = target.ArrayElementType;
        if (targetElementType == null || targetElementType == TypeSymbol.Unknown)
            return false;

        if (sourceExpression is not ArrayLiteralExpression literal)
            return false;

        // While the elements are checked, the element type becomes the expected type for
        // dot-shorthand. The finally block restores the previous expectation even on the early
        // false return.
        TypeSymbol previousExpected = _environment.ExpectedDotShorthandType;
        _environment.ExpectedDotShorthandType = targetElementType;
        try
        {
            foreach (Expression element in literal.Elements)
            {
                TypeSymbol elementType = CheckValueExpression(element);
                if (elementType == TypeSymbol.Unknown)
                    continue;

                // Drops a widening cast inferred earlier for the element, so the cast recorded
                // against this element type replaces it instead of lingering.
                if (recordConversions)
                    ClearInferredIntegralWidening(element, elementType);

                bool elementAssignable = recordConversions
                    ? IsAssignableAndRecordImplicitCast(element, elementType, targetElementType)
                    : IsAssignable(element, elementType, targetElementType);
                if (!elementAssignable)
                    return false;
            }
        }
        finally
        {
            _environment.ExpectedDotShorthandType = previousExpected;
        }

        // The whole target type is remembered for the literal only on success and only when
        // recording.
        if (recordConversions)
            _contextualArrayTypes[literal] = target;
        return true;
    }

    /// <summary>
    /// Needs a dictionary literal and a target with both key and value types. Every key and value
    /// must assign, and the first failure returns false. An empty literal therefore matches any
    /// such target.
    /// </summary>
    private bool TryCoerceDictionaryLiteral(
        Expression expression,
        TypeSymbol target,
        bool record)
    {
        if (expression is not DictionaryLiteralExpression literal ||
            target.DictionaryKeyType is not { } keyType ||
            target.DictionaryValueType is not { } valueType)
        {
            return false;
        }

        foreach ((Expression keyExpression, Expression valueExpression) in literal.Entries)
        {
            TypeSymbol entryKeyType = CheckValueExpression(keyExpression);
            TypeSymbol entryValueType = CheckValueExpression(valueExpression);

            if (record)
            {
                ClearInferredIntegralWidening(keyExpression, entryKeyType);
                ClearInferredIntegralWidening(valueExpression, entryValueType);
            }

            if (!(record
                    ? IsAssignableAndRecordImplicitCast(keyExpression, entryKeyType, keyType)
                    : IsAssignable(keyExpression, entryKeyType, keyType))
                || !(record
                    ? IsAssignableAndRecordImplicitCast(valueExpression, entryValueType, valueType)
                    : IsAssignable(valueExpression, entryValueType, valueType)))
            {
                return false;
            }
        }

        if (record)
            _contextualDictionaryTypes[literal] = target;
        return true;
    }

    /// <summary>
    /// Removes a recorded implicit cast only when the expression's own type is fixed-width and the
    /// recorded name is a width it can widen to. Other recorded casts stay in place.
    /// </summary>
    private void ClearInferredIntegralWidening(Expression expression, TypeSymbol source)
    {
        if (IntegralTypes.IsFixedWidth(source.Name) &&
            _implicitCasts.TryGetValue(expression, out string? inferred) &&
            IntegralTypes.CanWiden(source.Name, inferred))
        {
            _implicitCasts.Remove(expression);
        }
    }

    /// <summary>
    /// recordCurrencyLiteral controls every side effect here, not just currency: integral casts,
    /// the out-of-range error and stored currency values are all skipped when it is false.
    /// </summary>
    private bool IsDirectlyAssignable(
        Expression sourceExpression,
        TypeSymbol source,
        TypeSymbol target,
        bool recordCurrencyLiteral = true)
    {
        if (IsAssignable(source, target))
            return true;

        // A conditional whose two branches are integer literals that both fit the target is
        // accepted as a whole. For example, branches 1 and 200 assigned to Byte get one implicit
        // cast on the conditional itself.
        if (IntegralTypes.IsFixedWidth(target.Name) &&
            UnwrapGrouping(sourceExpression) is ConditionalExpression conditional &&
            TryGetIntegerLiteral(conditional.ThenBranch, out long thenRaw) &&
            TryGetIntegerLiteral(conditional.ElseBranch, out long elseRaw) &&
            IntegralTypes.Fits(thenRaw, target.Name) &&
            IntegralTypes.Fits(elseRaw, target.Name))
        {
            if (recordCurrencyLiteral)
                _implicitCasts[sourceExpression] = target.Name;
            return true;
        }

        // An Integer literal aimed at a fixed-width target is decided here alone. If it doesn't
        // fit, for example 300 for Byte, it fails without trying the currency or dictionary rules.
        if (source == TypeSymbol.Integer &&
            IntegralTypes.IsFixedWidth(target.Name) &&
            TryGetIntegerLiteral(sourceExpression, out long raw))
        {
            if (IntegralTypes.Fits(raw, target.Name))
            {
                if (recordCurrencyLiteral)
                    _implicitCasts[sourceExpression] = target.Name;
                return true;
            }

            if (recordCurrencyLiteral)
                Error($"Integer literal '{raw}' is out of range for {target.Name}.", sourceExpression);
            return false;
        }

        // On success, the scaled raw value is stored so later stages use the exact fixed-point
        // amount.
        if (target == TypeSymbol.Currency &&
            TryConvertNumericLiteralToCurrency(sourceExpression, out long cr, recordCurrencyLiteral))
        {
            if (recordCurrencyLiteral)
                _currencyLiteralValues[sourceExpression] = cr;
            return true;
        }

        // An empty dictionary literal typed as an unparameterized dictionary may initialise any
        // parameterized dictionary target.
        return IsEmptyDictionaryLiteral(sourceExpression) &&
               source.IsDictionary &&
               !source.IsParameterized &&
               target.IsDictionary &&
               target.IsParameterized;
    }

    /// <summary>
    /// Accepts a literal, optionally in parentheses and negated by one unary minus. Long literals
    /// convert exactly. Double literals are re-parsed from their source text as decimal, so a value
    /// such as 0.1 keeps its written digits instead of the nearest binary double. Any other literal
    /// kind is rejected.
    /// </summary>
    private bool TryConvertNumericLiteralToCurrency(Expression expression, out long raw, bool reportErrors = true)
    {
        raw = 0;

        bool negate = false;
        Expression inner = UnwrapGrouping(expression);
        if (inner is UnaryExpression { Operator: { Type: TokenType.Minus } } unary)
        {
            negate = true;
            inner = UnwrapGrouping(unary.Operand);
        }

        if (inner is not LiteralExpression literal)
            return false;

        object? value = literal.Value;

        decimal magnitude;
        if (value is long lit)
        {
            magnitude = lit;
        }
        else if (value is double)
        {
            if (literal.SourceText is not { } sourceText)
                return false;
            if (!decimal.TryParse(sourceText, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed))
                return false;

            magnitude = parsed;
        }
        else
        {
            return false;
        }

        if (negate)
            magnitude = -magnitude;

        // A scale of 10,000 gives four decimal places: 1.25 becomes raw 12500 and -3.5 becomes
        // -35000.
        return TryScaleToRaw(magnitude, 10_000m, expression, reportErrors, out raw);
    }

    private static Expression UnwrapGrouping(Expression expression)
    {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        return expression;
    }

    /// <summary>
    /// Rejects magnitudes with more than four decimal places. For example, 1.23456 rounds to
    /// 1.2346, which differs from the input, so an error is reported. Magnitudes outside the long
    /// range divided by the scale are also rejected. Otherwise it multiplies by the scale.
    /// </summary>
    private bool TryScaleToRaw(
        decimal magnitude,
        decimal scale,
        Expression expression,
        bool reportErrors,
        out long raw)
    {
        if (decimal.Round(magnitude, 4, MidpointRounding.ToEven) != magnitude)
        {
            if (reportErrors)
            {
                ReportCurrencyLiteralError(
                    expression,
                    "Value is not exactly representable as a Currency amount; it would be rounded. " +
                    "Use New Currency(...) or Currency.FromDouble(...) when rounding is intended.");
            }

            raw = 0;
            return false;
        }

        // With a scale of 10,000 these bounds are -922337203685477.5808 and 922337203685477.5807,
        // so the product below stays within long.
        decimal minRaw = long.MinValue / scale;
        decimal maxRaw = long.MaxValue / scale;

        if (magnitude < minRaw || magnitude > maxRaw)
        {
            if (reportErrors)
                ReportCurrencyLiteralError(expression, "Value is out of range for Currency.");

            raw = 0;
            return false;
        }

        decimal rawDecimal = magnitude * scale;
        // The cast cannot drop digits, because the rounding check already limited the magnitude to
        // four decimal places.
        raw = (long)rawDecimal;

        return true;
    }

    private void ReportCurrencyLiteralError(Expression expression, string detail)
    {
        // Reports at most once per expression, because the same literal can reach this point
        // through several recording checks.
        if (!_reportedCurrencyLiteralErrors.Add(expression))
            return;

        Error("Cannot convert literal to Currency: " + detail, expression);
    }

    /// <summary>
    /// Three cases are handled, and at most one applies. An Unknown source aimed at a numeric or
    /// fixed-width target gets a runtime type check. An integral widening gets an implicit cast. An
    /// Integer-to-Integer assignment whose expression contains Number-typed arithmetic also gets an
    /// implicit cast to Integer.
    /// </summary>
    private void RecordImplicitCastIfNeeded(Expression sourceExpression, TypeSymbol source, TypeSymbol target)
    {
        if (source == TypeSymbol.Unknown &&
            (target == TypeSymbol.Integer || target == TypeSymbol.Double || target == TypeSymbol.Decimal || IntegralTypes.IsFixedWidth(target.Name)))
        {
            _runtimeTypeChecks[sourceExpression] = target.Name;
        }
        else if (IntegralTypes.CanWiden(source.Name, target.Name))
        {
            _implicitCasts[sourceExpression] = target.Name;
        }
        else if (source == TypeSymbol.Integer && target == TypeSymbol.Integer && ContainsNumberArithmetic(sourceExpression))
        {
            _implicitCasts[sourceExpression] = target.Name;
        }
    }

    /// <summary>
    /// Reads operand types already stored in _expressionTypes, so it gives a useful answer only
    /// after the operands have been checked. It looks through parentheses, unary minus and nested
    /// binary operands. For example, a + 1 with a typed Number returns true.
    /// </summary>
    private bool ContainsNumberArithmetic(Expression expression)
    {
        return UnwrapGrouping(expression) switch
        {
            UnaryExpression unary when unary.Operator.Type == TokenType.Minus => ContainsNumberArithmetic(unary.Operand),
            BinaryExpression binary =>
                _expressionTypes.GetValueOrDefault(binary.Left) == TypeSymbol.Number ||
                _expressionTypes.GetValueOrDefault(binary.Right) == TypeSymbol.Number ||
                ContainsNumberArithmetic(binary.Left) ||
                ContainsNumberArithmetic(binary.Right),
            _ => false
        };
    }

    private static bool TryGetIntegerLiteral(Expression expression, out long value)
        => IntegralTypes.TryGetLiteral(expression, out value);

    /// <summary>
    /// Contextually types an integer literal as a fixed-width integral when it fits the
    /// target type, so <c>Dim b As Byte = 255</c> works. Returns
    /// the type to use for compatibility checking (the fixed-width target when the
    /// literal is rewritten, otherwise the original literal type).
    /// </summary>
    private TypeSymbol ContextualiseIntegralLiteral(Expression expression, TypeSymbol current, TypeSymbol context)
    {
        // Unlike IsDirectlyAssignable, a literal that doesn't fit the context records nothing and
        // reports no error here. The caller receives the original type.
        if (current == TypeSymbol.Integer &&
            IntegralTypes.IsFixedWidth(context.Name) &&
            TryGetIntegerLiteral(expression, out long raw) &&
            IntegralTypes.Fits(raw, context.Name))
        {
            _implicitCasts[expression] = context.Name;
            return context;
        }

        return current;
    }

    /// <summary>
    /// Looks up Operator_Convert overloads declared on the target class and scores each valid one
    /// by how the source reaches its parameter. The lowest score wins. A tie at the best score
    /// makes the conversion ambiguous and yields false.
    /// </summary>
    private bool TryFindUserDefinedConversion(
        Expression sourceExpression,
        TypeSymbol source,
        TypeSymbol target,
        out ResolvedConversionInfo? conversion,
        bool reportAmbiguous = false,
        bool isExplicitCast = false,
        bool recordConversions = true)
    {
        conversion = null;

        if (source == TypeSymbol.Unknown || target == TypeSymbol.Unknown || target == TypeSymbol.Void)
            return false;

        // Once a conversion is stored for this expression, later lookups for the same expression
        // fail here.
        if (_userDefinedConversions.TryGetValue(sourceExpression, out _))
            return false;

        if (!_classMethodSignatures.TryGetValue(target.Name, out var targetMethods) ||
            !targetMethods.TryGetValue("Operator_Convert", out var overloads))
        {
            return false;
        }

        MemberDescriptor? bestOverload = null;
        int bestScore = int.MaxValue;
        // Reset whenever a strictly better score appears, so only ties at the final best score
        // count. Scores 2, 1, 1 are ambiguous, while 1, 1, 0 pick the overload scoring 0.
        bool hasBestAmbiguity = false;

        foreach (MemberDescriptor overload in overloads)
        {
            if (!IsValidOperatorConvertDescriptor(overload, target))
                continue;

            TypeSymbol parameterType = overload.Parameters[0].Type;
            if (!TryGetConversionParameterScore(
                    sourceExpression,
                    source,
                    parameterType,
                    false,
                    out int score))
            {
                continue;
            }

            if (score < bestScore)
            {
                bestScore = score;
                bestOverload = overload;
                hasBestAmbiguity = false;
            }
            else if (score == bestScore)
            {
                hasBestAmbiguity = true;
            }
        }

        if (bestOverload == null)
            return false;

        if (hasBestAmbiguity)
        {
            if (reportAmbiguous)
            {
                Error($"Conversion from '{source.Name}' to '{target.Name}' is ambiguous.", sourceExpression);
            }

            return false;
        }

        TypeSymbol finalParameterType = bestOverload.Parameters[0].Type;

        // Only the chosen parameter type gets recorded: the literal narrowing or currency value
        // via IsDirectlyAssignable, then any widening or runtime check. The boolean result is
        // ignored because scoring already proved it.
        if (recordConversions)
        {
            IsDirectlyAssignable(sourceExpression, source, finalParameterType);
            RecordImplicitCastIfNeeded(sourceExpression, source, finalParameterType);
        }

        conversion = new ResolvedConversionInfo
        {
            DeclaringTypeName = target.Name,
            ExactMethodName = BuildExactMethodName(bestOverload),
            IsExplicitCast = isExplicitCast
        };
        return true;
    }

    /// <summary>
    /// Score 0 means the source type equals the parameter type, and higher scores come from
    /// GetImplicitConversionCost. A source that isn't directly assignable to the parameter rules
    /// the overload out.
    /// </summary>
    private bool TryGetConversionParameterScore(
        Expression sourceExpression,
        TypeSymbol source,
        TypeSymbol parameterType,
        bool recordConversions,
        out int score)
    {
        if (!IsDirectlyAssignable(sourceExpression, source, parameterType, recordConversions))
        {
            score = 0;
            return false;
        }

        if (source.Equals(parameterType))
        {
            score = 0;
            return true;
        }

        score = GetImplicitConversionCost(source, parameterType);
        // Score 0 is reserved for an exact match, which is handled above. If the
        // source merely *coerces* to the parameter type (e.g. an Object-typed
        // expression assigns to anything)
        // score it as a non-exact assignability match so it ranks below a genuine
        // implicit conversion (e.g. Integer -> Double, which scores 1).
        if (score == 0) score = 2;

        return true;
    }

    /// <summary>
    /// A usable conversion is a shared, non-generic method returning exactly the target type, with
    /// one parameter that is not optional, ByRef, ParamArray, array, Assigns or Extends.
    /// </summary>
    private static bool IsValidOperatorConvertDescriptor(MemberDescriptor overload, TypeSymbol target)
    {
        return overload.Kind == MemberDescriptorKind.Method &&
            overload.IsShared &&
            overload.Type.Equals(target) &&
            overload.TypeParameters.Count == 0 &&
            overload.Parameters.Count == 1 &&
            IsPlainConversionParameter(overload.Parameters[0]);
    }

    private static bool IsPlainConversionParameter(ParameterDescriptor parameter)
    {
        return !parameter.IsOptional &&
            !parameter.IsByRef &&
            !parameter.IsParamArray &&
            !parameter.IsAssigns &&
            !parameter.IsExtends &&
            !parameter.IsArray;
    }

    /// <summary>
    /// Uses the expression-aware check when an argument expression exists at this index, so literal
    /// coercions apply. Positions beyond the supplied expressions fall back to the type-only check.
    /// </summary>
    private bool IsAssignableArgument(
        TypeSymbol source,
        TypeSymbol target,
        int index,
        IReadOnlyList<Expression>? argumentExpressions)
    {
        return argumentExpressions is not null && index < argumentExpressions.Count
            ? IsAssignable(argumentExpressions[index], source, target)
            : IsAssignable(source, target);
    }

    private static bool IsEmptyDictionaryLiteral(Expression expression)
    {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        // True only for a literal with zero entries after parentheses are removed, which is the
        // case IsDirectlyAssignable allows between dictionary constructions.
        return expression is DictionaryLiteralExpression { Entries.Count: 0 };
    }

    private bool IsKnownInterfaceType(string typeName)
    {
        // Names are compared with TypeNamesMatch against built-in interfaces and the declared
        // interface names.
        return IsBuiltInInterface(typeName) || _interfaceNames.Any(interfaceName => TypeNamesMatch(interfaceName, typeName));
    }

    private bool TypeImplementsInterface(TypeSymbol type, string interfaceName)
    {
        // A name that doesn't resolve still becomes an unparameterized type with Object as its
        // parent, so the name comparisons below can match it.
        TypeSymbol interfaceType = ResolveTypeName(interfaceName);
        if (interfaceType == TypeSymbol.Unknown)
            interfaceType = new TypeSymbol(interfaceName, TypeSymbol.Object, false);
        return TypeImplementsInterface(type, interfaceType);
    }

    /// <summary>
    /// Walks the type and each Parent in turn. At every level it checks the class's declared
    /// interfaces, with generic substitution, and the built-in catalog's interface names. Catalog
    /// entries match only a non-parameterized target, since they are compared by name alone.
    /// </summary>
    private bool TypeImplementsInterface(TypeSymbol type, TypeSymbol interfaceType)
    {
        if (type == TypeSymbol.Unknown || interfaceType == TypeSymbol.Unknown)
            return false;

        for (TypeSymbol? current = type; current != null; current = current.Parent)
        {
            foreach (TypeSymbol implemented in GetDirectImplementedInterfaceTypes(current))
            {
                if (ConstructedInterfaceMatches(implemented, interfaceType))
                    return true;
            }

            IReadOnlySet<string> builtInInterfaces = _builtInApiCatalog.GetInterfaces(current.Name);
            if (builtInInterfaces.Any(iface => !interfaceType.IsParameterized &&
                TypeNamesMatch(iface, interfaceType.Name)))
            {
                return true;
            }
        }

        return false;
    }

    private IReadOnlyList<TypeSymbol> GetDirectImplementedInterfaceTypes(TypeSymbol type)
    {
        if (!_classInterfaceTypes.TryGetValue(type.Name, out List<TypeSymbol>? implemented))
            return Array.Empty<TypeSymbol>();

        // When CreateClassTypeSubstitutions maps the class's type parameters to the constructed
        // type's arguments, the declared interfaces are rewritten with them. An interface over T
        // on a class over T is then seen as the interface over the actual argument.
        Dictionary<string, TypeSymbol> substitutions = CreateClassTypeSubstitutions(type);
        if (substitutions.Count == 0)
            return implemented;

        return implemented.Select(
            iface => GenericTypeSpecializer.SubstituteType(iface, substitutions)).ToList();
    }

    private static bool ConstructedInterfaceMatches(TypeSymbol implemented, TypeSymbol target)
    {
        if (!TypeNamesMatch(implemented.Name, target.Name))
            return false;

        // A non-parameterized target matches any construction of that interface name, while a
        // parameterized target requires full equality.
        return !target.IsParameterized || implemented.Equals(target);
    }

    private TypeSymbol ResolveParameterStorageType(Parameter parameter)
    {
        // A parameter without a declared type stays Unknown and is never wrapped as an array.
        TypeSymbol type = parameter.TypeName != null
            ? ResolveDeclaredType(parameter.TypeName.Value)
            : TypeSymbol.Unknown;
        if ((parameter.IsArray || parameter.IsParamArray) && type != TypeSymbol.Unknown)
            type = TypeSymbol.ArrayOf(type);
        return type;
    }

    /// <summary>
    /// Defines each parameter in the current environment. The default value is checked before the
    /// parameter is defined, so it can refer to earlier parameters but not to itself. Array and
    /// ParamArray parameters are also marked as arrays.
    /// </summary>
    private void DefineParametersAndCheckDefaultValues(IReadOnlyList<Parameter> parameters)
    {
        ValidateParametersDeclareTypes(parameters);
        foreach (Parameter parameter in parameters)
        {
            WarnIfShadowingMember(parameter.Name, "Parameter");
            TypeSymbol type = ResolveParameterStorageType(parameter);

            CheckParameterDefaultValue(parameter, type);

            _environment.DefineParameter(parameter.Name.Lexeme, type, parameter.Name.Location, parameter.Name.Lexeme.Length);
            _environment.RecordValueDeclaration(parameter.Name.Lexeme, new ResolvedValueDeclaration(parameter));
            _parameterTypes[parameter] = type;
            if (parameter.IsParamArray || parameter.IsArray)
                _environment.DefineAsArray(parameter.Name.Lexeme);
        }
    }

    /// <summary>
    /// Runs the same steps as DefineParametersAndCheckDefaultValues, but in a throwaway scope, so
    /// default values are checked against the signature. Resolved types still land in
    /// _parameterTypes.
    /// </summary>
    private void CheckParameterDefaultValuesForSignature(IReadOnlyList<Parameter> parameters)
    {
        ValidateParametersDeclareTypes(parameters);
        TypeEnvironment rollbackEnvironment = _environment;
        _environment = _environment.BeginScope();
        foreach (Parameter parameter in parameters)
        {
            WarnIfShadowingMember(parameter.Name, "Parameter");
            TypeSymbol type = ResolveParameterStorageType(parameter);
            CheckParameterDefaultValue(parameter, type);
            // Make the parameter visible to later parameters' default values (and
            // record its resolved type) without disturbing the class scope being
            // built — the scope is discarded before the body is type-checked.
            _environment.DefineParameter(parameter.Name.Lexeme, type, parameter.Name.Location, parameter.Name.Lexeme.Length);
            _environment.RecordValueDeclaration(parameter.Name.Lexeme, new ResolvedValueDeclaration(parameter));
            _parameterTypes[parameter] = type;
            if (parameter.IsParamArray || parameter.IsArray)
                _environment.DefineAsArray(parameter.Name.Lexeme);
        }

        // Restores the outer environment, discarding every parameter defined in the temporary
        // scope.
        _environment = rollbackEnvironment;
    }
}
