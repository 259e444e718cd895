/*
 * Type-checks member reads and writes, the Me, Self and Super keywords, and Duration migration
 * diagnostics for removed or renamed members. VisitGet tries resolution sources in a fixed order:
 * enum members, app singleton members, declared properties, method references, the built-in API
 * catalog, events, extension methods, and finally qualified type, namespace and enum names. It
 * returns the type of the first match. VisitSet follows the same property, method and built-in
 * order, and type-checks the assigned value once through a memoized local function. Results are
 * recorded in dictionaries keyed by the expression node, and _callCalleeContext decides whether a
 * member reference sitting in call position is an error.
 */
using System.Linq;
using Telsaren.Runtime.Abstractions;
using Telsaren.Compiler;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// The lookup order matters because a name can match in several places. A property that exists
    /// but does not fit the receiver falls through to the method, built-in, event and type-name
    /// checks. The first source that matches ends the search.
    /// </summary>
    public TypeSymbol VisitGet(GetExpression expr)
    {
        // The receiver is checked first because every lookup below is keyed on its type.
        var objectType = CheckExpression(expr.Object);

        // When the receiver is Unknown, every lookup is skipped. Only the renamed Duration method
        // check after this block can still produce a non-Unknown result.
        if (!ReferenceEquals(objectType, TypeSymbol.Unknown))
        {
            // This flag goes into every lookup that distinguishes a bare type-name receiver from a
            // value receiver. Enum resolution can widen it locally for same-named enum access.
            var isTypeAccess = IsBareTypeNameAccess(expr.Object);
            // The method returns true both when it resolves an enum member and when it reports an
            // enum error; in the error case the result is Unknown. False means the name is not an
            // enum member here, and later lookups continue.
            if (TryResolveEnumMemberGet(expr, objectType, isTypeAccess, out var resolvedEnumType))
            {
                return resolvedEnumType;
            }

            // App singleton members are only tried when the receiver is written as a bare type
            // name that IsAppSingletonTypeAccess accepts.
            if (isTypeAccess
                && IsAppSingletonTypeAccess(expr.Object, objectType)
                && TryResolveAppSingletonGet(objectType, expr, out var appSingletonPropertyType))
            {
                return appSingletonPropertyType;
            }

            var propertyResult = LookupPropertyDescriptor(objectType, expr.Name.Lexeme);
            if (propertyResult != null && MemberMatchesReceiver(propertyResult.Value.Descriptor, isTypeAccess, propertyResult.Value.DeclaringTypeName))
            {
                // The access check runs before read tracking, so an inaccessible member is
                // reported and never counted as read.
                if (!CanAccessMember(propertyResult.Value.DeclaringTypeName, propertyResult.Value.Descriptor.Access))
                {
                    Error(FormatInaccessibleMemberMessage(expr.Name.Lexeme, propertyResult.Value.Descriptor.Access, propertyResult.Value.DeclaringTypeName), expr.Name);
                    return TypeSymbol.Unknown;
                }

                // Both trackers receive the same declaring type and name. A read is recorded for
                // field-usage and constant-usage bookkeeping alike.
                TrackFieldRead(propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme);
                TrackConstantRead(propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme);
                // The warning only fires when the property is computed and its getter body is
                // empty. Plain stored properties never trigger it.
                if (propertyResult.Value.Descriptor.IsComputed && propertyResult.Value.Descriptor.IsGetterEmpty)
                {
                    Warning($"Computed property '{expr.Name.Lexeme}' has an empty getter, so reading it returns only the default value.", expr.Name.Location, WarningCategory.EmptyComputedPropertyAccessor, expr.Name.Lexeme.Length);
                }
                WarnIfMemberDeprecated(propertyResult.Value.Descriptor, expr.Name.Location, propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme.Length);
                // The resolution is stored against this node before the type is returned, for use
                // by later stages.
                TryRecordResolvedPropertyGet(expr, objectType, propertyResult.Value);
                return ResolvePropertyType(propertyResult.Value.Descriptor);
            }

            // If the target is a method, this is a method reference (the call path handles invocation).
            var methodResult = LookupMethodOverloads(objectType, expr.Name.Lexeme);
            if (methodResult != null)
            {
                // Only overloads that fit the receiver form survive. If none survive, control
                // falls through to the built-in catalog instead of reporting here.
                var filteredOverloads = FilterMembersForReceiver(methodResult.Value.Overloads, isTypeAccess, methodResult.Value.DeclaringTypeName);
                if (filteredOverloads.Count > 0)
                {
                    var filteredResult = new MethodLookupResult(methodResult.Value.DeclaringTypeName, filteredOverloads);
                    // If every remaining overload is inaccessible, the error quotes the access
                    // level of the first filtered overload.
                    var accessibleOverloads = GetAccessibleOverloads(filteredResult);
                    if (accessibleOverloads.Count == 0)
                    {
                        Error(FormatInaccessibleMemberMessage(expr.Name.Lexeme, filteredOverloads[0].Access, methodResult.Value.DeclaringTypeName), expr.Name);
                        return TypeSymbol.Unknown;
                    }

                    // The member's type comes from the return types of all accessible overloads
                    // combined. It is not the type of one chosen overload, because arguments are
                    // not known at this point.
                    var methodRefType = CombineReturnTypes(accessibleOverloads);

                    // Only error if this is NOT being used as a Call callee (e.g., "X = Obj.MyMethod" instead of "Obj.MyMethod()").
                    if (!_callCalleeContext.Contains(expr))
                        Error($"'{expr.Name.Lexeme}' is a method, not a property. Did you mean '{expr.Name.Lexeme}()'?", expr.Name);

                    // The method type is returned even after the "is a method" error, so checking
                    // of the enclosing expression can continue.
                    return methodRefType;
                }
            }

            // Fall back to the built-in runtime API catalog when no user-defined/extension member exists.
            string? builtInOwner;
            // The kind requested depends on position: Method when this node is a call's callee,
            // Property otherwise. The returned member can still be of another kind, so the Kind
            // checks below decide what happens.
            var builtInMember = LookupBuiltInMember(
                objectType,
                expr.Name.Lexeme,
                isTypeAccess,
                _callCalleeContext.Contains(expr)
                    ? MemberDescriptorKind.Method
                    : MemberDescriptorKind.Property,
                out builtInOwner);
            if (builtInMember != null)
            {
                // Events resolve to their declared type only in callee position. Anywhere else
                // this is an error, but the type is still returned.
                if (builtInMember.Kind == MemberDescriptorKind.Event)
                {
                    if (!_callCalleeContext.Contains(expr))
                    {
                        Error($"Event '{expr.Name.Lexeme}' cannot be used as a value. Use AddHandler or RemoveHandler to manage its handlers.", expr.Name);
                    }
                    return builtInMember.Type;
                }

                // A built-in method read without a call is reported here, but it still records a
                // resolution and returns a type below.
                if (builtInMember.Kind == MemberDescriptorKind.Method
                    && !_callCalleeContext.Contains(expr))
                {
                    Error($"'{expr.Name.Lexeme}' is a method, not a property. Did you mean '{expr.Name.Lexeme}()'?", expr.Name);
                }

                if (builtInMember.Kind == MemberDescriptorKind.Property)
                {
                    WarnIfMemberDeprecated(builtInMember, expr.Name.Location, objectType.Name, expr.Name.Lexeme.Length);
                }

                TryRecordResolvedBuiltInGet(expr, objectType, builtInMember);
                // Only built-in properties get a property record. The owner reported by the
                // catalog is stored, along with any constant value, so a catalog constant can
                // travel with the node.
                if (builtInMember.Kind == MemberDescriptorKind.Property)
                {
                    _resolvedProperties[expr] = new ResolvedPropertyAccessInfo(builtInOwner!, builtInMember.Name, builtInMember.IsShared, true, false)
                    {
                        ConstantValue = builtInMember.ConstantValue
                    };
                }
                // SubstituteContainerType can specialise the catalog's declared type for this
                // receiver; when it returns null the declared type is used. The one exception is
                // an Object-typed member on an untyped container, which becomes Unknown instead of
                // Object.
                var substitutedMemberType = SubstituteContainerType(objectType, builtInMember.Type, expr.Name.Lexeme);
                if (substitutedMemberType != null)
                    return substitutedMemberType;
                if (IsUntypedContainer(objectType) && ReferenceEquals(builtInMember.Type, TypeSymbol.Object))
                    return TypeSymbol.Unknown;
                return builtInMember.Type;
            }

            // Also check for events.
            var eventResult = LookupEvent(objectType, expr.Name.Lexeme);
            // Events are looked up after the built-in catalog, so a catalog member with the same
            // name takes precedence.
            if (eventResult != null)
            {
                if (!_callCalleeContext.Contains(expr))
                {
                    Error($"Event '{expr.Name.Lexeme}' cannot be used as a value. Use AddHandler or RemoveHandler to manage its handlers.", expr.Name);
                }
                return eventResult.Value.Descriptor.Type;
            }

            // A matching extension method yields Unknown with no error reported here.
            if (HasExtensionMethod(objectType, expr.Name.Lexeme))
                return TypeSymbol.Unknown;

            // If the receiver is itself a nested type name (e.g. Models.User),
            // resolve `Models.User.Member` as a compound type name.
            var qualifiedMemberTypeName = objectType.Name + "." + expr.Name.Lexeme;
            // The qualified name joins receiver and member. For example, a receiver type named
            // Models and member User give "Models.User", which is looked up as a registered class
            // first.
            if (_classRegistry.TryGetValue(qualifiedMemberTypeName, out var qualifiedMemberType))
            {
                _resolvedTypeNames[expr] = qualifiedMemberType.Name;
                WarnIfTypeDeprecated(qualifiedMemberType, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return qualifiedMemberType;
            }

            // If the class registry has no entry for the qualified name, the general type-name
            // resolver gets a second try.
            var resolvedQualifiedType = ResolveTypeName(qualifiedMemberTypeName, expr.Name.Location);
            if (!ReferenceEquals(resolvedQualifiedType, TypeSymbol.Unknown))
            {
                WarnIfTypeDeprecated(resolvedQualifiedType, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                _resolvedTypeNames[expr] = resolvedQualifiedType.Name;
                return resolvedQualifiedType;
            }

            // A namespace prefix becomes a fresh Object-based symbol named after the path. That
            // lets a chain like System.IO.File resolve one segment at a time: the next member
            // access builds "System.IO" + ".File" from this symbol's name.
            if (IsNamespaceName(qualifiedMemberTypeName))
                return new TypeSymbol(qualifiedMemberTypeName, TypeSymbol.Object, false);

            // Also accept built-in CLR types for cast chains like
            // Object.Cast(Of System.String) where the member type contains dots but isn't a user class.
            var bclType = TypeSymbol.FromBuiltInName(qualifiedMemberTypeName);
            if (bclType != null)
            {
                WarnIfTypeDeprecated(bclType, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return bclType;
            }

            // Object types like Database.File.Code use Enum literal syntax.
            // Keep member access for Enum values and do not treat it as a namespace member.
            if (_enumValues.ContainsKey(qualifiedMemberTypeName))
            {
                // The qualified name is a registered enum, so it resolves as that enum's type
                // rather than as a namespace segment.
                var qualifiedEnumType = ResolveTypeName(qualifiedMemberTypeName);
                WarnIfTypeDeprecated(qualifiedEnumType, expr.Name.Location, expr.Name.Lexeme, expr.Name.Lexeme.Length);
                return qualifiedEnumType;
            }

            // This is the last check inside the resolved-receiver branch. A type-name receiver
            // naming an instance member gets a specific error instead of a generic missing-member
            // report.
            if (isTypeAccess && TryReportInstanceMemberAccessThroughType(objectType, expr.Name.Lexeme, expr.Location))
            {
                return TypeSymbol.Unknown;
            }
        }

        // Renamed Duration members are rejected even when the selected receiver is
        // Unknown because a previous diagnostic left the receiver unresolved.
        if (_callCalleeContext.Contains(expr)
            && IsRenamedDurationMethod(expr, objectType, out var fallbackDurationReturnType))
        {
            // This check needs call position, not a known receiver type, so it also catches
            // renamed Duration methods on receivers that failed earlier.
            return fallbackDurationReturnType;
        }
        
        // Suppress errors if the object type is Unknown (likely a previously reported error)
        // or an untyped JSON container (introspection on JSON proxy objects is not supported).
        if (!ShouldSuppressMemberError(objectType))
        {
            // Shadowed-type and renamed Duration property messages are more specific than the
            // generic missing-member report, so they are tried first, and each one returns early.
            if (TryReportShadowedTypeSharedMemberAccess(expr.Object, expr.Name.Lexeme, expr.Location))
            {
                return TypeSymbol.Unknown;
            }

            if (TryReportRenamedDurationProperty(expr, objectType, out var renamedPropertyType))
            {
                return renamedPropertyType;
            }

            // Reached only when no lookup matched and the receiver type is not suppressed; the
            // result is Unknown.
            ReportMissingMember(expr, objectType, expr.Name);
        }

        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// The Input-direction entry is searched before the Output-direction entry. Only entries
    /// flagged as removed or renamed count. No diagnostic is reported here; the result only
    /// supplies a return type.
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
                        DurationMigrationAccess.Input) ??
                    DurationMigrationCatalog.Find(
                        receiverType.Name,
                        expression.Name.Lexeme,
                        DurationMigrationMemberKind.Method,
                        DurationMigrationAccess.Output);
        if (entry == null || !entry.IsRemovedOrRenamed)
        {
            methodType = TypeSymbol.Unknown;
            return false;
        }

        // An entry with the Output flag yields Duration, and anything else yields DateTime.
        // TryReportRenamedDurationCall, by contrast, yields the legacy numeric type for Output
        // entries.
        methodType = entry.Access.HasFlag(DurationMigrationAccess.Output)
            ? TypeSymbol.Duration
            : TypeSymbol.DateTime;
        return true;
    }

    /// <summary>
    /// Reports DUR003 for a removed or renamed property and returns the member's legacy numeric
    /// type, so code written against the old member keeps type-checking.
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
        if (entry == null || !entry.IsRemovedOrRenamed) return false;

        legacyType = entry.LegacyNumericType;
        DiagnosticFix? fix = null;
        // A fix is offered only when the receiver's exact source text is available. Otherwise the
        // diagnostic is reported without one.
        if (TryGetExactSource(expression.Object, out var receiverSource))
        {
            var replacementReceiver = receiverSource + "." + entry.NewMemberName;
            // For receiver text job, new member N and unit total property P, the rewrite is
            // "Integer(job.N.P)" when the legacy type is Integer, and "job.N.P" otherwise.
            var replacement = ReferenceEquals(entry.LegacyNumericType, TypeSymbol.Integer)
                ? $"Integer({replacementReceiver}.{DurationMigrationCatalog.TotalProperty(entry.Unit)})"
                : replacementReceiver + "." + DurationMigrationCatalog.TotalProperty(entry.Unit);
            fix = CreateDurationFix(
                "duration.dur003." + entry.StableKey,
                "Replace " + entry.LegacyMemberName + " with " + entry.NewMemberName,
                DiagnosticFixSafety.Safe,
                expression,
                replacement);
        }
        var message = $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}' returning " +
                      $"Duration; this rewrite preserves the old {DurationMigrationCatalog.UnitName(entry.Unit)} value.";
        // The diagnostic is reported whether or not a fix was built.
        ReportDurationDiagnostic("DUR003", message, expression,
            fix is null ? null : new[] { fix });
        return true;
    }

    /// <summary>
    /// Uses the receiver type already recorded for the callee's object, so that object must have
    /// been checked before this runs. A callee that is not a member access returns false.
    /// </summary>
    private bool TryReportRenamedDurationCall(CallExpression expression, out TypeSymbol legacyReturnType)
    {
        legacyReturnType = TypeSymbol.Unknown;
        if (expression.Callee is not GetExpression member ||
            !TryGetRecordedExpressionType(member.Object, out var receiverType))
            return false;

        var entry = DurationMigrationCatalog.Find(
                        receiverType.Name,
                        member.Name.Lexeme,
                        DurationMigrationMemberKind.Method,
                        DurationMigrationAccess.Input,
                        0) ??
                    DurationMigrationCatalog.Find(
                        receiverType.Name,
                        member.Name.Lexeme,
                        DurationMigrationMemberKind.Method,
                        DurationMigrationAccess.Output);
        if (entry == null || !entry.IsRemovedOrRenamed) return false;

        // Input-only entries yield DateTime; Output entries keep the legacy numeric type.
        legacyReturnType = entry.Access.HasFlag(DurationMigrationAccess.Output)
            ? entry.LegacyNumericType
            : TypeSymbol.DateTime;
        DiagnosticFix? fix = null;
        // An automatic rewrite is only built for a call with exactly one argument, and only when
        // both the receiver and that argument have exact source text.
        if (TryGetExactSource(member.Object, out var receiverSource) &&
            expression.Arguments.Count == 1 &&
            TryGetExactSource(expression.Arguments[0], out var argumentSource))
        {
            string replacement;
            if (entry.Access.HasFlag(DurationMigrationAccess.Input))
            {
                // An Input migration first tries a tailored Duration expression for the argument.
                // Failing that, it wraps the argument text in Duration.<factory>(argument) for the
                // entry's unit.
                if (!TryBuildDurationInputReplacement(expression.Arguments[0], entry.Unit, out var durationExpression))
                {
                    durationExpression = $"Duration.{DurationMigrationCatalog.FactoryMethod(entry.Unit)}({argumentSource})";
                }

                replacement = $"{receiverSource}.{entry.NewMemberName}({durationExpression})";
            }
            else
            {
                // An Output migration calls the new member with the original argument and reads
                // the unit's total property. It wraps the result in Integer(...) when the legacy
                // type was Integer, as in the property rewrite.
                var replacementReceiver = $"{receiverSource}.{entry.NewMemberName}({argumentSource})";
                replacement = ReferenceEquals(entry.LegacyNumericType, TypeSymbol.Integer)
                    ? $"Integer({replacementReceiver}.{DurationMigrationCatalog.TotalProperty(entry.Unit)})"
                    : replacementReceiver + "." + DurationMigrationCatalog.TotalProperty(entry.Unit);
            }

            fix = CreateDurationFix(
                "duration.dur003." + entry.StableKey,
                "Replace " + entry.LegacyMemberName + " with " + entry.NewMemberName,
                DiagnosticFixSafety.Safe,
                expression,
                replacement);
        }
        // Input entries tell the user to convert the argument explicitly. Output entries use the
        // same wording as the property diagnostic.
        var message = entry.Access.HasFlag(DurationMigrationAccess.Input)
            ? $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}(Duration)'; " +
              $"convert its {DurationMigrationCatalog.UnitName(entry.Unit)} argument explicitly."
            : $"'{entry.DeclaringType}.{entry.LegacyMemberName}' was replaced by '{entry.NewMemberName}' returning " +
              $"Duration; this rewrite preserves the old {DurationMigrationCatalog.UnitName(entry.Unit)} value.";
        ReportDurationDiagnostic("DUR003", message, expression,
            fix is null ? null : new[] { fix });
        return true;
    }

    /// <summary>
    /// Returns false only when the name is not an enum member here and no error was reported, which
    /// lets VisitGet continue with its other lookups.
    /// </summary>
    private bool TryResolveEnumMemberGet(GetExpression expr, TypeSymbol objectType, bool isTypeAccess, out TypeSymbol enumType)
    {
        enumType = TypeSymbol.Unknown;
        if (!_enumValues.TryGetValue(objectType.Name, out var members))
        {
            return false;
        }

        // For a missing name, an error is reported only when the type is in the built-in API
        // catalog and is accessed by its type name. Otherwise false is returned so ordinary
        // members can still match.
        if (!members.ContainsKey(expr.Name.Lexeme))
        {
            // Built-in API enums (e.g. System.DayOfWeek) can also use value-member syntax.
            if (_builtInApiCatalog.HasType(objectType.Name)
                && (isTypeAccess || IsSameNamedEnumTypeAccess(expr.Object, objectType)))
            {
                Error(FormatMissingMemberMessage(objectType, expr.Name.Lexeme, false), expr.Name);
                return true;
            }

            return false;
        }

        // User-defined Enums are value-typed namespaces, so value-expression receivers
        // can be recognized here contextually as type access.
        isTypeAccess = isTypeAccess || IsSameNamedEnumTypeAccess(expr.Object, objectType);

        // Enum members must be reached through the enum's name. Through a value of the enum they
        // are an error, even though the name exists.
        if (!isTypeAccess)
        {
            Error($"Cannot access enum member '{expr.Name.Lexeme}' through a value of enum '{objectType.Name}'. " +
                  $"Use '{objectType.Name}.{expr.Name.Lexeme}' instead.", expr.Name);
            return true;
        }

        // Both the owning enum name and the member's entry are recorded against the node, so later
        // stages need not look the member up again.
        _resolvedEnumMemberGets[expr] = objectType.Name;
        _resolvedEnumMemberValues[expr] = members[expr.Name.Lexeme];
        enumType = objectType;
        return true;
    }

    /// <summary>
    /// The value is always type-checked exactly once, even on error and early-return paths. The
    /// returned type is the value's type, not the property's.
    /// </summary>
    public TypeSymbol VisitSet(SetExpression expr)
    {
        var objectType = CheckExpression(expr.Object);
        TypeSymbol valueType = TypeSymbol.Unknown;
        var valueChecked = false;
        // This is computed before any lookup, so every self-assignment warning below uses the same
        // answer.
        var selfAssignment = IsPropertySelfAssignment(expr);

        // Memoized so that every path, including error paths, type-checks the value once.
        TypeSymbol CheckSetValue(TypeSymbol? expectedType)
        {
            // A second call returns the cached type, so branches that call CheckSetValue after an
            // earlier path already checked the value do not re-check it.
            if (valueChecked)
            {
                return valueType;
            }

            valueType = CheckExpression(expr.Value);
            valueChecked = true;
            return valueType;
        }

        if (!ReferenceEquals(objectType, TypeSymbol.Unknown))
        {
            var isTypeAccess = IsBareTypeNameAccess(expr.Object);

            // The memoized checker is passed in, so a singleton setter checks the value through
            // the same cache, and valueType is set when it returns.
            if (isTypeAccess
                && IsAppSingletonTypeAccess(expr.Object, objectType)
                && TryResolveAppSingletonSet(objectType, expr, CheckSetValue, selfAssignment))
            {
                return valueType;
            }

            var propertyResult = LookupPropertyDescriptor(objectType, expr.Name.Lexeme);
            if (propertyResult != null && MemberMatchesReceiver(propertyResult.Value.Descriptor, isTypeAccess, propertyResult.Value.DeclaringTypeName))
            {
                // A computed property gets a different warning, because assigning its own value
                // still runs the getter and the setter.
                if (selfAssignment)
                {
                    if (propertyResult.Value.Descriptor.IsComputed)
                    {
                        Warning(
                            "Computed property is assigned its current value; this calls the getter and setter.",
                            expr.Location,
                            WarningCategory.ComputedPropertySelfAssignment);
                    }
                    else
                    {
                        Warning("Property is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
                    }
                }

                var propertyType = ResolvePropertyType(propertyResult.Value.Descriptor);
                // The value is checked before the access and read-only checks, so its own errors
                // are still reported when the assignment is rejected.
                valueType = CheckSetValue(propertyType);
                if (!CanAccessMember(propertyResult.Value.DeclaringTypeName, propertyResult.Value.Descriptor.Access))
                {
                    Error(FormatInaccessibleMemberMessage(expr.Name.Lexeme, propertyResult.Value.Descriptor.Access, propertyResult.Value.DeclaringTypeName), expr.Name);
                    return valueType;
                }

                WarnIfMemberDeprecated(propertyResult.Value.Descriptor, expr.Name.Location, propertyResult.Value.DeclaringTypeName, expr.Name.Lexeme.Length);
                if (propertyResult.Value.Descriptor.IsReadonly)
                {
                    Error($"Cannot assign to read-only property '{expr.Name.Lexeme}'.", expr.Name);
                    return valueType;
                }

                if (propertyResult.Value.Descriptor.IsComputed && propertyResult.Value.Descriptor.IsSetterEmpty)
                {
                    Warning($"Computed property '{expr.Name.Lexeme}' has an empty setter, so assigning to it has no effect.", expr.Name.Location, WarningCategory.EmptyComputedPropertyAccessor, expr.Name.Lexeme.Length);
                }

                // A property of Unknown type skips the assignability check, so an error already
                // reported for the property type does not cascade into a mismatch error.
                if (!ReferenceEquals(propertyType, TypeSymbol.Unknown)
                    && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, propertyType))
                {
                    TypeMismatchError($"Cannot assign '{valueType}' to property '{expr.Name.Lexeme}' of type '{propertyType}'.", valueType, propertyType, expr.Location, expr.Value);
                }

                TryRecordResolvedPropertySet(expr, objectType, propertyResult.Value);
                return valueType;
            }

            // Check if it's a method (for error reporting, but still type-check the value)
            var methodResult = LookupMethodOverloads(objectType, expr.Name.Lexeme);
            if (methodResult != null)
            {
                var filteredOverloads = FilterMembersForReceiver(methodResult.Value.Overloads, isTypeAccess, methodResult.Value.DeclaringTypeName);
                if (filteredOverloads.Count > 0)
                {
                    var accessibleOverloads = GetAccessibleOverloads(new MethodLookupResult(methodResult.Value.DeclaringTypeName, filteredOverloads));
                    // Assigning to an accessible method is an error. If every filtered overload is
                    // inaccessible, the error reports inaccessibility instead, using the first
                    // overload's access level.
                    if (accessibleOverloads.Count > 0)
                    {
                        Error($"Cannot assign to method '{expr.Name.Lexeme}'.", expr.Name);
                        CheckSetValue(null);
                        return valueType;
                    }

                    Error(FormatInaccessibleMemberMessage(expr.Name.Lexeme, filteredOverloads[0].Access, methodResult.Value.DeclaringTypeName), expr.Name);
                    CheckSetValue(null);
                    return valueType;
                }
            }

            // Fall back to the built-in runtime API catalog when no user-defined/extension member exists.
            var builtInMember = LookupBuiltInMember(objectType, expr.Name.Lexeme, isTypeAccess, MemberDescriptorKind.Property);
            // The catalog is asked for a Property. A member of another kind falls to the final
            // else branch, which checks the value without reporting an error.
            if (builtInMember != null)
            {
                if (selfAssignment && builtInMember.Kind == MemberDescriptorKind.Property)
                {
                    Warning("Property is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
                }

                if (builtInMember.Kind == MemberDescriptorKind.Property)
                {
                    WarnIfMemberDeprecated(builtInMember, expr.Name.Location, objectType.Name, expr.Name.Lexeme.Length);
                }

                // A read-only built-in property still has its value checked before the error is
                // reported.
                if (builtInMember.Kind == MemberDescriptorKind.Property && builtInMember.IsReadonly)
                {
                    CheckSetValue(builtInMember.Type);
                    Error($"Cannot assign to read-only property '{expr.Name.Lexeme}'.", expr.Name);
                }
                else if (builtInMember.Kind == MemberDescriptorKind.Property)
                {
                    var setterType = SubstituteContainerType(objectType, builtInMember.Type, expr.Name.Lexeme)
                        ?? builtInMember.Type;
                    // The Input-direction migration entry, if any, is installed as
                    // _durationPropertyWriteContext only while the value is checked. The
                    // try/finally restores the previous context even if checking throws, so nested
                    // assignments see the right entry.
                    var migration = DurationMigrationCatalog.Find(
                        objectType.Name,
                        expr.Name.Lexeme,
                        DurationMigrationMemberKind.Property,
                        DurationMigrationAccess.Input);
                    var previousMigration = _durationPropertyWriteContext;
                    _durationPropertyWriteContext = migration;
                    try
                    {
                        valueType = CheckSetValue(setterType);
                    }
                    finally
                    {
                        _durationPropertyWriteContext = previousMigration;
                    }
                    // A value exactly matching the member's AdditionalSetterInputType is accepted
                    // without any conversion check. Other values must be assignable to the setter
                    // type.
                    if (!ReferenceEquals(setterType, TypeSymbol.Unknown)
                        && !ReferenceEquals(valueType, builtInMember.AdditionalSetterInputType)
                        && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, setterType))
                    {
                        // When a Duration migration applies and reports its own diagnostic, the
                        // generic type-mismatch error is skipped.
                        if (migration == null || !TryReportDurationInputMigration(expr.Value, valueType, migration))
                            TypeMismatchError($"Cannot assign '{valueType}' to property '{expr.Name.Lexeme}' of type '{setterType}'.", valueType, setterType, expr.Location, expr.Value);
                    }
                }
                else
                {
                    CheckSetValue(null);
                }

                return valueType;
            }

            // An extension method with this name means no error is reported; only the value is
            // checked.
            if (HasExtensionMethod(objectType, expr.Name.Lexeme))
            {
                CheckSetValue(null);
                return valueType;
            }

            if (isTypeAccess && TryReportInstanceMemberAccessThroughType(objectType, expr.Name.Lexeme, expr.Location))
            {
                CheckSetValue(null);
                return valueType;
            }

            if (!ShouldSuppressMemberError(objectType))
            {
                ReportMissingMember(expr, objectType, expr.Name, isAssignment: true);
            }
        }

        // Reached for an Unknown receiver or an unresolved member. The value is still checked so
        // its errors surface, and its type is returned.
        CheckSetValue(null);
        return valueType;
    }

    /// <summary>
    /// Me prefers CurrentMeType over CurrentClass, which can give a different type for Me than Self
    /// returns in the same context.
    /// </summary>
    public TypeSymbol VisitMe(MeExpression expr) => _environment.CurrentMeType ?? _environment.CurrentClass ?? TypeSymbol.Unknown;
    public TypeSymbol VisitSelf(SelfExpression expr) => _environment.CurrentClass ?? TypeSymbol.Unknown;

    /// <summary>
    /// Outside a class, and in a class without a superclass, Super reports an error. It still
    /// returns CurrentSuperclass or Unknown, so checking continues.
    /// </summary>
    public TypeSymbol VisitSuper(SuperExpression expr)
    {
        if (_environment.CurrentClass == null)
        {
            Error("Cannot use 'Super' outside of a class.", expr);
        }
        else if (_environment.CurrentSuperclass == null)
        {
            Error("Cannot use 'Super' in a class with no superclass.", expr);
        }

        return _environment.CurrentSuperclass ?? TypeSymbol.Unknown;
    }

    /// <summary>
    /// Generic instantiations resolve by their spelled-out name. For example, FullClassName List
    /// with type arguments Integer and String resolves "List(Of Integer, String)".
    /// </summary>
    private TypeSymbol ResolveNewExpressionDeclaredType(NewExpression expr)
    {
        if (expr.TypeArguments is not { Count: > 0 })
            return ResolveTypeName(expr.FullClassName);

        var instantiatedName = expr.FullClassName + "(Of " + string.Join(", ", expr.TypeArguments.Select(argument => argument.Lexeme)) + ")";
        return ResolveTypeName(instantiatedName);
    }
}
