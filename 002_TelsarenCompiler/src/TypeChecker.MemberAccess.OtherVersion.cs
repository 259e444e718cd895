/*
 * Type-checks member reads (`x.Name`) and member writes (`x.Name = v`), plus the `Me`, `Self` and
 * `Super` keywords and the type named by a `New` expression. VisitGet tries lookups in a fixed
 * order: enum members, app singletons, source properties, source methods, built-in members,
 * events, extension methods, then qualified names for nested types, namespaces, built-in types and
 * nested enums. If none of these match, it falls back to duration-migration diagnostics and a
 * missing-member report. Whether a Get is the callee of a call is read from `_callCalleeContext`;
 * that decides if a bare method or event reference is an error. Resolutions are stored in shared
 * dictionaries such as `_resolvedProperties` and `_resolvedTypeNames`. The duration helpers report
 * DUR003 with an optional rewrite that maps a removed member onto its Duration-based replacement.
 */
using Telsaren.Compiler;
using Telsaren.Compiler.Preprocessing;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    // Visit expression dispatcher
    public TypeSymbol VisitGet(GetExpression expr)
    {
        // The receiver is checked first; an Unknown receiver skips the whole lookup chain and goes
        // straight to the call-position and missing-member handling below.
        var type = CheckExpression(expr.Object);
        if (type != TypeSymbol.Unknown)
        {
            // Whether the receiver is a bare type name; this decides whether shared or instance
            // members match the receiver in every lookup below.
            bool isTypeAccess = IsBareTypeNameAccess(expr.Object);

            // Enum members are tried before properties. A true result can also mean an error was
            // already reported, in which case enumMemberType is Unknown.
            if (TryResolveEnumMemberGet(expr, type, isTypeAccess, out var enumMemberType))
            {
                return enumMemberType;
            }

            if (isTypeAccess
                && IsAppSingletonTypeAccess(expr.Object, type)
                && TryResolveAppSingletonGet(type, expr, out var appSingletonType))
            {
                return appSingletonType;
            }

            // A property that exists but fails the shared/instance receiver check is not an error
            // here; lookup continues with methods and the later fallbacks.
            var propertyResult = LookupPropertyDescriptor(type, expr.Name.Lexeme);
            if (propertyResult.HasValue
                && MemberMatchesReceiver(propertyResult.Value.Descriptor, isTypeAccess, propertyResult.Value.DeclaringTypeName))
            {
                var descriptor = propertyResult.Value.Descriptor;
                // An inaccessible read returns Unknown before any read tracking or resolution
                // recording happens.
                if (!CanAccessMember(propertyResult.Value.DeclaringTypeName, descriptor.Access))
                {
                    Error(
                        FormatInaccessibleMemberMessage(expr.Name.Lexeme, descriptor.Access, propertyResult.Value.DeclaringTypeName),
                        expr.Name);
                    return TypeSymbol.Unknown;
                }

                // The read is recorded against the declaring type for both field and constant
                // usage tracking.
                TrackFieldRead(propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme);
                TrackConstantRead(propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme);
                // Only computed properties whose getter body is empty get this warning; plain
                // fields and stored properties never do.
                if (descriptor.IsComputed && descriptor.IsGetterEmpty)
                {
                    Warning(
                        $"Computed property '{expr.Name.Lexeme}' has an empty getter, so reading it returns only the default value.",
                        expr.Name.Location,
                        WarningCategory.EmptyComputedPropertyAccessor,
                        expr.Name.Lexeme.Length);
                }
                WarnIfMemberDeprecated(descriptor, expr.Name.Location, propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme.Length);
                // The resolution is recorded for later stages before the declared type is resolved
                // from the descriptor and returned.
                TryRecordResolvedPropertyGet(expr, type, propertyResult.Value);
                return ResolvePropertyType(descriptor);
            }

            // Source method references are checked by VisitCall.
            var methodResult = LookupMethodOverloads(type, expr.Name.Lexeme);
            if (methodResult.HasValue)
            {
                // Overloads that do not fit the receiver kind are dropped; if none remain, lookup
                // falls through to built-in members instead of erroring.
                var filteredOverloads = FilterMembersForReceiver(
                    methodResult.Value.Overloads,
                    isTypeAccess,
                    methodResult.Value.DeclaringTypeName);
                if (filteredOverloads.Count > 0)
                {
                    var lookupForReceiver = new MethodLookupResult(
                        methodResult.Value.DeclaringTypeName,
                        filteredOverloads);
                    // If the receiver has matching overloads but none are accessible, the message
                    // uses the access level of the first filtered overload.
                    var overloads = GetAccessibleOverloads(lookupForReceiver);
                    if (overloads.Count == 0)
                    {
                        Error(
                            FormatInaccessibleMemberMessage(
                                expr.Name.Lexeme,
                                filteredOverloads[0].Access,
                                methodResult.Value.DeclaringTypeName),
                            expr.Name);
                        return TypeSymbol.Unknown;
                    }

                    // Methods are not values. Only direct callee expressions may consume
                    // this per-access overload set; overload resolution happens at the call.
                    var result = CombineReturnTypes(overloads);
                    // Outside call position the combined return type is still returned after the
                    // error, so checking of the surrounding expression continues.
                    if (!_callCalleeContext.Contains(expr))
                        Error($"'{expr.Name.Lexeme}' is a method, not a property. Did you mean '{expr.Name.Lexeme}()'?", expr.Name);
                    return result;
                }
            }

            // Runtime properties and fields are authored in raw-source built-in API files.
            var builtinMember = LookupBuiltInMember(
                type,
                expr.Name.Lexeme,
                isTypeAccess,
                _callCalleeContext.Contains(expr)
                    ? MemberDescriptorKind.Method
                    : MemberDescriptorKind.Property,
                out var builtinDeclaringType);
            if (builtinMember != null)
            {
                // An event read in callee position is accepted and yields the event's type;
                // anywhere else it is an error but still yields that type.
                if (builtinMember.Kind == MemberDescriptorKind.Event)
                {
                    if (!_callCalleeContext.Contains(expr))
                    {
                        Error(
                            $"Event '{expr.Name.Lexeme}' cannot be used as a value. Use AddHandler or RemoveHandler to manage its handlers.",
                            expr.Name);
                    }
                    return builtinMember.Type!;
                }

                // A built-in method referenced without a call is an error, mirroring the
                // source-method case above.
                if (builtinMember.Kind == MemberDescriptorKind.Method && !_callCalleeContext.Contains(expr))
                    Error($"'{expr.Name.Lexeme}' is a method, not a property. Did you mean '{expr.Name.Lexeme}()'?", expr.Name);
                if (builtinMember.Kind == MemberDescriptorKind.Property)
                    WarnIfMemberDeprecated(builtinMember, expr.Name.Location, type.Name, expr.Name.Lexeme.Length);
                // Built-in property reads are recorded as read-only, non-computed accesses that
                // carry any ConstantValue from the catalog entry.
                TryRecordResolvedBuiltInGet(expr, type, builtinMember);
                if (builtinMember.Kind == MemberDescriptorKind.Property)
                {
                    _resolvedProperties[expr] = new ResolvedPropertyAccessInfo(
                        builtinDeclaringType,
                        builtinMember.Name,
                        builtinMember.IsShared,
                        IsReadOnly: true,
                        IsComputed: false)
                    {
                        ConstantValue = builtinMember.ConstantValue
                    };
                }
                // A non-null result from SubstituteContainerType replaces the catalog type of the
                // member for this particular receiver.
                var containerMemberType = SubstituteContainerType(type, builtinMember.Type, expr.Name.Lexeme);
                if (containerMemberType != null)
                {
                    return containerMemberType;
                }
                // For an untyped container, a member typed exactly as the Object singleton
                // (reference identity) yields Unknown rather than Object.
                if (IsUntypedContainer(type) && ReferenceEquals(builtinMember.Type, TypeSymbol.Object))
                {
                    return TypeSymbol.Unknown;
                }
                return builtinMember.Type!;
            }

            // Events look like properties but are accessed for the purpose of managing handlers (not reading values).
            var eventResult = LookupEvent(type, expr.Name.Lexeme);
            if (eventResult.HasValue)
            {
                if (!_callCalleeContext.Contains(expr))
                {
                    Error(
                        $"Event '{expr.Name.Lexeme}' cannot be used as a value. Use AddHandler or RemoveHandler to manage its handlers.",
                        expr.Name);
                }
                return eventResult.Value.Descriptor.Type;
            }

            // Extension methods are resolved at the call site, not as a value here.
            if (HasExtensionMethod(type, expr.Name.Lexeme)) return TypeSymbol.Unknown;

            // Consumers may expose nested types on public data types.
            string nestedName = type.Name + "." + expr.Name.Lexeme;
            // A registry hit records the resolved type name for this expression so later stages
            // can treat the access as a type reference.
            if (_classRegistry.TryGetValue(nestedName, out var nested))
            {
                _resolvedTypeNames[expr] = nested.Name;
                WarnIfTypeDeprecated(nested, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return nested;
            }
            // ResolveTypeName covers qualified names that are not registry keys as written; a hit
            // is recorded the same way as a registry hit.
            var scopedNested = ResolveTypeName(nestedName, expr.Name.Location);
            if (scopedNested != TypeSymbol.Unknown)
            {
                WarnIfTypeDeprecated(scopedNested, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                _resolvedTypeNames[expr] = scopedNested.Name;
                return scopedNested;
            }

            // A namespace prefix yields a placeholder type with the dotted path as its name, so a
            // further Get on it extends the path, e.g. "A.B" then "A.B.C".
            if (IsNamespaceName(nestedName))
            {
                return new TypeSymbol(nestedName, TypeSymbol.Object, false);
            }

            // Qualified name may be a built-in type accessed through its module, e.g. Http.Request.Set(...)
            var builtIn = TypeSymbol.FromBuiltInName(nestedName);
            // Qualified built-in type names are accepted here, with a deprecation warning when the
            // type is marked as deprecated.
            if (builtIn != null)
            {
                WarnIfTypeDeprecated(builtIn, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return builtIn;
            }

            // Qualified name may be an enum accessed through its namespace prefix, e.g. App.ThemeEnum (a nested enum declared
            // inside data type App). _enumValues stores fully-qualified names, so check the nested form after that lookup fails.
            if (_enumValues.ContainsKey(nestedName))
            {
                // The nested enum is resolved to its type symbol with no location, then warned
                // about if it is deprecated.
                var resolvedEnumType = ResolveTypeName(nestedName, null);
                WarnIfTypeDeprecated(resolvedEnumType, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return resolvedEnumType;
            }

            // A type-name receiver whose member exists only as an instance member gets a specific
            // error here instead of the generic missing-member report.
            if (isTypeAccess && TryReportInstanceMemberAccessThroughType(type, expr.Name.Lexeme, expr.Location))
            {
                return TypeSymbol.Unknown;
            }
        }

        // Renamed Duration migration methods are intercepted only in call position.
        if (_callCalleeContext.Contains(expr)
            && IsRenamedDurationMethod(expr, type, out var migratedMethodType))
        {
            // This tail is reached when the receiver is Unknown or every lookup above missed; in
            // call position a removed Duration method still types the callee.
            return migratedMethodType;
        }

        // No missing-member error is produced when errors are suppressed for this receiver type or
        // a shadowed-type shared access was already reported. A renamed duration property is
        // reported as DUR003 and takes its legacy type instead.
        if (!ShouldSuppressMemberError(type)
            && !TryReportShadowedTypeSharedMemberAccess(expr.Object, expr.Name.Lexeme, expr.Location))
        {
            if (TryReportRenamedDurationProperty(expr, type, out var migratedPropertyType))
                return migratedPropertyType;

            ReportMissingMember(expr, type, expr.Name);
        }
        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Looks up the member first as a method whose parameter 0 is a duration input, then as a
    /// duration-returning method. Only catalog entries flagged IsRemovedOrRenamed count as a match.
    /// </summary>
    private static bool IsRenamedDurationMethod(
        GetExpression expression,
        TypeSymbol receiverType,
        out TypeSymbol methodType)
    {
        var entry = DurationMigrationCatalog.Find(
            receiverType.Name,
            expression.Name.Lexeme,
            DurationMigrationMemberKind.Method,
            DurationMigrationAccess.Input,
            parameterIndex: 0);
        entry ??= DurationMigrationCatalog.Find(
            receiverType.Name,
            expression.Name.Lexeme,
            DurationMigrationMemberKind.Method,
            DurationMigrationAccess.Output);

        if (entry is not { IsRemovedOrRenamed: true })
        {
            methodType = TypeSymbol.Unknown;
            return false;
        }

        // HasFlag means an entry with both Input and Output flags is typed as Duration here; an
        // input-only entry gives DateTime.
        methodType = entry.Access.HasFlag(DurationMigrationAccess.Output)
            ? TypeSymbol.Duration
            : TypeSymbol.DateTime;
        return true;
    }

    /// <summary>
    /// Reports a removed duration property as DUR003 and types the read as the old numeric type, so
    /// the surrounding code keeps checking as it did before the member changed.
    /// </summary>
    private bool TryReportRenamedDurationProperty(
        GetExpression expression,
        TypeSymbol receiverType,
        out TypeSymbol legacyType)
    {
        legacyType = TypeSymbol.Unknown;
        var entry = DurationMigrationCatalog.Find(
            receiverType.Name,
            expression.Name.Lexeme,
            DurationMigrationMemberKind.Property,
            DurationMigrationAccess.Output);
        if (entry is not { IsRemovedOrRenamed: true })
            return false;

        legacyType = entry.LegacyNumericType;
        DiagnosticFix? fix = null;
        // A fix is attached only when the receiver's exact source text is available. For receiver
        // text r, new member N and total property T from TotalProperty(unit), an Integer legacy
        // type gives "Integer(r.N.T)" and any other gives "r.N.T".
        if (TryGetExactSource(expression.Object, out var receiverSource))
        {
            string durationExpression =
                receiverSource + "." + entry.NewMemberName;
            string replacement = ReferenceEquals(entry.LegacyNumericType, TypeSymbol.Integer)
                ? $"Integer({durationExpression}.{DurationMigrationCatalog.TotalProperty(entry.Unit)})"
                : durationExpression + "." + DurationMigrationCatalog.TotalProperty(entry.Unit);
            // The fix identifier joins a fixed "duration.dur003." prefix with the entry's
            // StableKey, and the fix is marked Safe.
            fix = CreateDurationFix(
                "duration.dur003." + entry.StableKey,
                "Replace " + entry.LegacyMemberName + " with " + entry.NewMemberName,
                DiagnosticFixSafety.Safe,
                expression,
                replacement);
        }

        string message =
            $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}' returning " +
            $"Duration; this rewrite preserves the old {DurationMigrationCatalog.UnitName(entry.Unit)} value.";
        ReportDurationDiagnostic(
            "DUR003",
            message,
            expression,
            fix is not null ? [fix] : null);
        return true;
    }

    /// <summary>
    /// Call-level counterpart of IsRenamedDurationMethod. It needs a Get callee whose receiver type
    /// was already recorded, and returns false when it was not.
    /// </summary>
    private bool TryReportRenamedDurationCall(
        CallExpression expression,
        out TypeSymbol legacyReturnType)
    {
        legacyReturnType = TypeSymbol.Unknown;
        if (expression.Callee is not GetExpression access
            || !TryGetRecordedExpressionType(access.Object, out var receiverType))
        {
            return false;
        }

        var entry = DurationMigrationCatalog.Find(
            receiverType.Name,
            access.Name.Lexeme,
            DurationMigrationMemberKind.Method,
            DurationMigrationAccess.Input,
            parameterIndex: 0)
            ?? DurationMigrationCatalog.Find(
                receiverType.Name,
                access.Name.Lexeme,
                DurationMigrationMemberKind.Method,
                DurationMigrationAccess.Output);
        if (entry is not { IsRemovedOrRenamed: true })
            return false;

        // Unlike IsRenamedDurationMethod, an Output entry types the whole call as the legacy
        // numeric type rather than Duration; an input-only entry gives DateTime.
        legacyReturnType = entry.Access.HasFlag(DurationMigrationAccess.Output)
            ? entry.LegacyNumericType
            : TypeSymbol.DateTime;
        DiagnosticFix? fix = null;
        // A rewrite needs the exact source of the receiver and of exactly one argument; with any
        // other argument count, only the message is reported.
        if (TryGetExactSource(access.Object, out var receiverSource)
            && expression.Arguments.Count == 1
            && TryGetExactSource(expression.Arguments[0], out var argumentSource))
        {
            string replacement;
            // For an input entry, TryBuildDurationInputReplacement gets the first try. Otherwise
            // argument text a is wrapped as "Duration.F(a)" with F from FactoryMethod(unit),
            // giving "r.N(Duration.F(a))".
            if (entry.Access.HasFlag(DurationMigrationAccess.Input))
            {
                string durationArgument;
                if (!TryBuildDurationInputReplacement(
                    expression.Arguments[0],
                    entry.Unit,
                    out durationArgument!))
                {
                    durationArgument =
                        $"Duration.{DurationMigrationCatalog.FactoryMethod(entry.Unit)}({argumentSource})";
                }

                replacement = $"{receiverSource}.{entry.NewMemberName}({durationArgument})";
            }
            else
            {
                // For an output entry, the new call's Duration is converted back with the unit's
                // total property: "r.N(a).T", or "Integer(r.N(a).T)" when the legacy type is
                // Integer.
                string durationResult =
                    $"{receiverSource}.{entry.NewMemberName}({argumentSource})";
                replacement = ReferenceEquals(entry.LegacyNumericType, TypeSymbol.Integer)
                    ? $"Integer({durationResult}.{DurationMigrationCatalog.TotalProperty(entry.Unit)})"
                    : durationResult + "." + DurationMigrationCatalog.TotalProperty(entry.Unit);
            }

            fix = CreateDurationFix(
                "duration.dur003." + entry.StableKey,
                "Replace " + entry.LegacyMemberName + " with " + entry.NewMemberName,
                DiagnosticFixSafety.Safe,
                expression,
                replacement);
        }

        // When both flags are set, the Input wording is used, matching the replacement chosen
        // above.
        string message = entry.Access.HasFlag(DurationMigrationAccess.Input)
            ? $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}(Duration)'; " +
              $"convert its {DurationMigrationCatalog.UnitName(entry.Unit)} argument explicitly."
            : $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}' returning " +
              $"Duration; this rewrite preserves the old {DurationMigrationCatalog.UnitName(entry.Unit)} value.";
        ReportDurationDiagnostic(
            "DUR003",
            message,
            expression,
            fix is not null ? [fix] : null);
        return true;
    }

    /// <summary>
    /// Returns true when the Get was handled, either resolved or reported as an error. It returns
    /// false when the receiver is not an enum, or when the member is absent and no error applies,
    /// so other lookups can continue.
    /// </summary>
    private bool TryResolveEnumMemberGet(GetExpression expr, TypeSymbol objectType, bool isTypeAccess, out TypeSymbol enumType)
    {
        enumType = TypeSymbol.Unknown;

        if (!_enumValues.TryGetValue(objectType.Name, out var value))
        {
            return false;
        }

        if (!value.ContainsKey(expr.Name.Lexeme))
        {
            // An absent member is reported here only for enums known to the built-in API catalog
            // and reached through a type name.
            if (_builtInApiCatalog.HasType(objectType.Name)
                && (isTypeAccess || IsSameNamedEnumTypeAccess(expr.Object, objectType)))
            {
                Error(
                    FormatMissingMemberMessage(objectType, expr.Name.Lexeme, surfaceMethodCall: false),
                    expr.Name);
                return true;
            }
            return false;
        }

        // IsSameNamedEnumTypeAccess also counts as type access; any remaining value receiver is
        // rejected with a message naming the qualified form.
        isTypeAccess = isTypeAccess || IsSameNamedEnumTypeAccess(expr.Object, objectType);
        if (!isTypeAccess)
        {
            Error(
                $"Cannot access enum member '{expr.Name.Lexeme}' through a value of enum '{objectType.Name}'. " +
                $"Use '{objectType.Name}.{expr.Name.Lexeme}' instead.",
                expr.Name);
            return true;
        }

        // Both the enum name and the member's value are recorded for later stages, keyed by this
        // expression.
        _resolvedEnumMemberGets[expr] = objectType.Name;
        _resolvedEnumMemberValues[expr] = value[expr.Name.Lexeme];
        enumType = objectType;
        return true;
    }

    public TypeSymbol VisitSet(SetExpression expr)
    {
        var objType = CheckExpression(expr.Object);
        TypeSymbol valueType = TypeSymbol.Unknown;
        bool valueChecked = false;
        // Self-assignment is detected before any lookup, so each resolved property kind can issue
        // its own warning below.
        bool selfAssignment = IsPropertySelfAssignment(expr);

        if (objType != TypeSymbol.Unknown)
        {
            bool isTypeAccess = IsBareTypeNameAccess(expr.Object);
            // The singleton setter receives a callback that checks the assigned value against the
            // singleton member's type and captures the resulting valueType.
            if (isTypeAccess
                && IsAppSingletonTypeAccess(expr.Object, objType)
                && TryResolveAppSingletonSet(objType, expr, typeSymbol =>
                {
                    valueType = EvaluateSetValue(typeSymbol);
                    valueChecked = true;
                    return valueType;
                }, selfAssignment))
            {
                return valueType;
            }

            var propertyResult = LookupPropertyDescriptor(objType, expr.Name.Lexeme);
            if (propertyResult.HasValue
                && MemberMatchesReceiver(propertyResult.Value.Descriptor, isTypeAccess, propertyResult.Value.DeclaringTypeName))
            {
                if (selfAssignment)
                {
                    // A computed property gets a distinct warning, because assigning it its own
                    // value still runs both its getter and its setter.
                    if (propertyResult.Value.Descriptor.IsComputed)
                    {
                        Warning(
                            "Computed property is assigned its current value; this calls the getter and setter.",
                            expr.Location,
                            WarningCategory.ComputedPropertySelfAssignment);
                    }
                    else
                    {
                        Warning(
                            "Property is assigned to itself.",
                            expr.Location,
                            WarningCategory.SelfAssignment);
                    }
                }

                // The value is checked against the declared type before the access and read-only
                // checks, so errors inside the value expression are still reported when the
                // assignment itself is rejected.
                var declared = ResolvePropertyType(propertyResult.Value.Descriptor);
                valueType = EvaluateSetValue(declared);

                if (!CanAccessMember(
                    propertyResult.Value.DeclaringTypeName,
                    propertyResult.Value.Descriptor.Access))
                {
                    Error(
                        FormatInaccessibleMemberMessage(
                            expr.Name.Lexeme,
                            propertyResult.Value.Descriptor.Access,
                            propertyResult.Value.DeclaringTypeName),
                        expr.Name);
                    return valueType;
                }

                WarnIfMemberDeprecated(
                    propertyResult.Value.Descriptor,
                    expr.Name.Location,
                    propertyResult.Value.DeclaringTypeName,
                    expr.Name.Lexeme.Length);

                // The deprecation warning is emitted before the read-only error, so both can
                // appear for one assignment.
                if (propertyResult.Value.Descriptor.IsReadonly)
                {
                    Error($"Cannot assign to read-only property '{expr.Name.Lexeme}'.", expr.Name);
                    return valueType;
                }

                if (propertyResult.Value.Descriptor.IsComputed
                    && propertyResult.Value.Descriptor.IsSetterEmpty)
                {
                    Warning(
                        $"Computed property '{expr.Name.Lexeme}' has an empty setter, so assigning to it has no effect.",
                        expr.Name.Location,
                        WarningCategory.EmptyComputedPropertyAccessor,
                        expr.Name.Lexeme.Length);
                }

                // An Unknown declared type skips the assignability check. Otherwise
                // IsAssignableAndRecordImplicitCast records any implicit conversion needed on the
                // value.
                if (declared != TypeSymbol.Unknown
                    && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, declared))
                    TypeMismatchError($"Cannot assign '{valueType}' to property '{expr.Name.Lexeme}' of type '{declared}'.", valueType, declared, expr.Location, expr.Value);
                TryRecordResolvedPropertySet(expr, objType, propertyResult.Value);
                return valueType;
            }

            // Methods are not assignable through Set.
            var methodResult = LookupMethodOverloads(objType, expr.Name.Lexeme);
            // Assigning to a method name is always an error; the message depends on whether any
            // overload is accessible. The value is still evaluated with no expected type.
            if (methodResult.HasValue)
            {
                var filteredOverloads = FilterMembersForReceiver(
                    methodResult.Value.Overloads,
                    isTypeAccess,
                    methodResult.Value.DeclaringTypeName);
                if (filteredOverloads.Count > 0)
                {
                    var lookupForReceiver = new MethodLookupResult(
                        methodResult.Value.DeclaringTypeName,
                        filteredOverloads);
                    var overloads = GetAccessibleOverloads(lookupForReceiver);
                    if (overloads.Count > 0)
                    {
                        Error($"Cannot assign to method '{expr.Name.Lexeme}'.", expr.Name);
                        EvaluateSetValue(null);
                        return valueType;
                    }

                    Error(
                        FormatInaccessibleMemberMessage(
                            expr.Name.Lexeme,
                            filteredOverloads[0].Access,
                            methodResult.Value.DeclaringTypeName),
                        expr.Name);
                    EvaluateSetValue(null);
                    return valueType;
                }
            }

            // Runtime properties are fed by raw-source built-in API files.
            var builtinMember = LookupBuiltInMember(
                objType,
                expr.Name.Lexeme,
                isTypeAccess,
                MemberDescriptorKind.Property);
            if (builtinMember != null)
            {
                if (selfAssignment && builtinMember.Kind == MemberDescriptorKind.Property)
                    Warning("Property is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
                if (builtinMember.Kind == MemberDescriptorKind.Property)
                    WarnIfMemberDeprecated(builtinMember, expr.Name.Location, objType.Name, expr.Name.Lexeme.Length);
                // The value of a read-only built-in property is checked against its type before
                // the read-only error is reported.
                if (builtinMember.Kind == MemberDescriptorKind.Property && builtinMember.IsReadonly)
                {
                    EvaluateSetValue(builtinMember.Type);
                    Error($"Cannot assign to read-only property '{expr.Name.Lexeme}'.", expr.Name);
                }
                else if (builtinMember.Kind == MemberDescriptorKind.Property)
                {
                    // Container substitution gives the declared type when it applies; otherwise
                    // the catalog type of the member is used.
                    var declared = SubstituteContainerType(objType, builtinMember.Type, expr.Name.Lexeme)
                        ?? builtinMember.Type;
                    var durationInput = DurationMigrationCatalog.Find(
                        objType.Name,
                        expr.Name.Lexeme,
                        DurationMigrationMemberKind.Property,
                        DurationMigrationAccess.Input);
                    // The duration-input catalog entry (possibly null) is exposed while the value
                    // is evaluated and restored in finally, so nested sets and exceptions do not
                    // leave a stale context behind.
                    var previousContext = _durationPropertyWriteContext;
                    _durationPropertyWriteContext = durationInput;
                    try
                    {
                        valueType = EvaluateSetValue(declared);
                    }
                    finally
                    {
                        _durationPropertyWriteContext = previousContext;
                    }
                    // A value whose type is the property's AdditionalSetterInputType (reference
                    // identity) is accepted without the assignability check.
                    if (!ReferenceEquals(declared, TypeSymbol.Unknown)
                        && !ReferenceEquals(valueType, builtinMember.AdditionalSetterInputType)
                        && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, declared))
                    {
                        // For a duration-input property, a successful migration report replaces
                        // the generic type-mismatch error.
                        if (durationInput == null
                            || !TryReportDurationInputMigration(expr.Value, valueType, durationInput))
                        {
                            TypeMismatchError($"Cannot assign '{valueType}' to property '{expr.Name.Lexeme}' of type '{declared}'.", valueType, declared, expr.Location, expr.Value);
                        }
                    }
                }
                else
                {
                    // Non-property built-in members are not an error in this method; the value is
                    // evaluated with no expected type and valueType stays Unknown.
                    EvaluateSetValue(null);
                }
                return valueType;
            }

            // Extension methods on this type are dispatched at the receive-side path; treat as setter-no-op.
            if (HasExtensionMethod(objType, expr.Name.Lexeme))
            {
                EvaluateSetValue(null);
                return valueType;
            }

            // Instance members cannot be assigned through a type name.
            if (isTypeAccess
                && TryReportInstanceMemberAccessThroughType(objType, expr.Name.Lexeme, expr.Location))
            {
                EvaluateSetValue(null);
                return valueType;
            }

            // A missing-member report for a write allows the scoped callback form, unlike the read
            // path.
            if (!ShouldSuppressMemberError(objType))
                ReportMissingMember(expr, objType, expr.Name, allowScopedCallback: true);
        }

        // Reached when the receiver is Unknown or after a missing-member report. The value is
        // still evaluated so its own errors surface, and valueType is Unknown unless the singleton
        // callback ran.
        EvaluateSetValue(null);
        return valueType;
    }

    /// <summary>
    /// `Me` prefers the environment's CurrentMeType over the enclosing class, and falls back to
    /// Unknown outside any class.
    /// </summary>
    public TypeSymbol VisitMe(MeExpression expr) =>
        _environment.CurrentMeType ?? _environment.CurrentClass ?? TypeSymbol.Unknown;

    /// <summary>
    /// `Self` is always the enclosing class, or Unknown outside one.
    /// </summary>
    public TypeSymbol VisitSelf(SelfExpression expr) =>
        _environment.CurrentClass ?? TypeSymbol.Unknown;

    /// <summary>
    /// Using Super outside a class, or in a class with no superclass, is an error; both cases
    /// return Unknown.
    /// </summary>
    public TypeSymbol VisitSuper(SuperExpression expr)
    {
        if (_environment.CurrentClass == null)
            Error("Cannot use 'Super' outside of a class.", expr);
        else if (_environment.CurrentSuperclass == null)
            Error("Cannot use 'Super' in a class with no superclass.", expr);
        return _environment.CurrentSuperclass ?? TypeSymbol.Unknown;
    }

    /// <summary>
    /// A generic New is resolved by building the display form of the name from the argument
    /// lexemes; for example, class "List" with argument Integer becomes "List(Of Integer)".
    /// </summary>
    private TypeSymbol ResolveNewExpressionDeclaredType(NewExpression expr)
    {
        if (expr.TypeArguments is not { Count: > 0 })
            return ResolveTypeName(expr.FullClassName);

        string typeArguments = string.Join(
            ", ",
            expr.TypeArguments.Select(argument => argument.Lexeme));
        string genericName = expr.FullClassName + "(Of " + typeArguments + ")";
        return ResolveTypeName(genericName);
    }
}
