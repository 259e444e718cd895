/*
 * Registers configured event-handler sources and enumeration types into the checker's lookup
 * tables, and produces its diagnostics. Every error goes through the span-based Error overload
 * into _errors, and warnings go into _warnings. Unknown types get a spelling suggestion from an
 * edit-distance search over all known type names. A Duration mismatch is routed to migration rules
 * that can attach source-edit fixes, built from the exact original text held in _sourceTexts. Bare
 * type-name values get a hint that suggests a Shared member. The sets _reportedUnknownTypes,
 * _reportedDurationMigrations and _reportedDeprecations stop the same report from being repeated
 * when a node is visited again.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Walks a resolved Telsaren AST and infers or validates the types required by the compiler pipeline.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Registers the source bodies used by <c>On EventHandler(...)</c> declarations.  Only an unambiguous method whose owner
    /// type is registered and whose declared event source publishes the named event is accepted.
    /// </summary>
    private void RegisterConfiguredEventHandlerSources()
    {
        // Each configured entry is checked on its own; rejected entries are skipped silently, with
        // no diagnostic.
        foreach (EventHandlerSourceInfo configuredSource in _configuredEventHandlerSources)
        {
            // An entry with any blank field cannot name a handler, event and source, so it is
            // dropped.
            if (string.IsNullOrWhiteSpace(configuredSource.OwnerTypeName)
                || string.IsNullOrWhiteSpace(configuredSource.MethodName)
                || string.IsNullOrWhiteSpace(configuredSource.EventName)
                || string.IsNullOrWhiteSpace(configuredSource.EventSourceTypeName))
            {
                continue;
            }

            // The NUL character joins owner and method into one key. Once a pair is marked
            // ambiguous, every later entry for it is ignored, and the mark lives in a field, so it
            // persists for the checker's lifetime.
            string ambiguityKey = configuredSource.OwnerTypeName + "\0" + configuredSource.MethodName;
            if (_ambiguousEventHandlerSources.Contains(ambiguityKey))
                continue;

            // The resolved symbol's name, not the configured spelling, is what gets stored at
            // registration. Later comparisons therefore use one canonical source type name.
            TypeSymbol eventSource = ResolveTypeName(configuredSource.EventSourceTypeName, null);
            // The entry is accepted only if three things hold: the event source resolves, the
            // owner type is a registered class, and that source publishes the named event.
            if (eventSource == TypeSymbol.Unknown
                || !_classRegistry.ContainsKey(configuredSource.OwnerTypeName)
                || !LookupEvent(eventSource, configuredSource.EventName).HasValue)
            {
                continue;
            }

            // Per-owner method tables are created lazily and compare method names
            // case-insensitively.
            if (!_eventHandlerSources.TryGetValue(configuredSource.OwnerTypeName, out Dictionary<string, EventHandlerSourceInfo>? methods))
            {
                methods = new Dictionary<string, EventHandlerSourceInfo>(StringComparer.OrdinalIgnoreCase);
                _eventHandlerSources[configuredSource.OwnerTypeName] = methods;
            }

            // The first entry for a method is stored as a copy whose EventSourceTypeName is
            // replaced with the resolved name.
            if (!methods.TryGetValue(configuredSource.MethodName, out EventHandlerSourceInfo? existing))
            {
                methods[configuredSource.MethodName] = configuredSource with { EventSourceTypeName = eventSource.Name };
            }
            else if (!existing.EventSourceTypeName.Equals(eventSource.Name, StringComparison.OrdinalIgnoreCase)
                     || !existing.EventName.Equals(configuredSource.EventName, StringComparison.OrdinalIgnoreCase))
            {
                // A second entry naming the same method but a different source type or event makes
                // the method ambiguous. For example, Form.OnTick configured once for Timer.Tick
                // and once for Button.Click leaves neither registered. An identical repeat keeps
                // the first entry.
                methods.Remove(configuredSource.MethodName);
                _ambiguousEventHandlerSources.Add(ambiguityKey);
            }
        }
    }

    /// <summary>
    /// Adds a language-managed closed enumeration to the ordinary type environment.
    /// When the built-in API catalog knows the type, only the members it publishes are registered.
    /// </summary>
    private void RegisterBuiltInEnum(BuiltInEnumRegistry.Definition definition)
    {
        // Registration overwrites any existing class, property, descriptor and value tables under
        // this name rather than merging into them.
        TypeSymbol enumType = definition.Type;
        _classRegistry[enumType.Name] = enumType;

        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var descriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // If the catalog does not know the enum type, every definition member is kept. If it does,
        // only members the catalog returns are kept, so the catalog limits the visible surface.
        foreach (BuiltInEnumRegistry.Member member in definition.Members.Where(member =>
            !_builtInApiCatalog.HasType(enumType.Name) || _builtInApiCatalog.GetMember(enumType.Name, member.Name) != null))
        {
            // Each literal's property type is the enum itself, so a member access such as
            // Color.Red types as Color.
            properties[member.Name] = enumType;
            // Literals are modelled as public Shared read-only properties, which the Shared-member
            // suggestion search below also finds.
            descriptors[member.Name] = BuildPropertyDescriptor(
                member.Name, enumType, AccessModifier.Public, isShared: true, isReadonly: true);
            // The numeric value is kept separately from the type so constant evaluation and
            // comparisons can look it up by literal name.
            values[member.Name] = member.Value;
        }

        // The three tables are assigned whole, so re-registering an enum drops literals that are
        // absent from the new definition.
        _classProperties[enumType.Name] = properties;
        _classPropertyDescriptors[enumType.Name] = descriptors;
        _enumValues[enumType.Name] = values;
    }

    /// <summary>
    /// Adds a plugin enumeration to the type environment so scripts can resolve it during compilation.
    /// Its literal names are read-only Shared members.
    /// </summary>
    private void RegisterPluginEnum(string enumName, IReadOnlyDictionary<string, long> values)
    {
        // Plugin enums get a fresh type symbol whose base is Object, unlike built-in enums, which
        // supply their own TypeSymbol.
        var type = new TypeSymbol(enumName, TypeSymbol.Object);
        _classRegistry[enumName] = type;
        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var descriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var numericValues = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Literal names are case-insensitive keys, so two literals differing only in case collapse
        // to the last one enumerated.
        foreach (var (literal, value) in values)
        {
            properties[literal] = type;
            descriptors[literal] = BuildPropertyDescriptor(literal, type, AccessModifier.Public, isShared: true, isReadonly: true);
            numericValues[literal] = value;
        }
        _classProperties[enumName] = properties;
        _classPropertyDescriptors[enumName] = descriptors;
        _enumValues[enumName] = numericValues;
    }

    /// <summary>
    /// A bare location becomes a zero-width span with -1 offsets; fixes and related spans cannot be
    /// attached through this overload.
    /// </summary>
    private void Error(string message, SourceLocation location, string code = "TYP000")
    {
        _errors.Add(new TypeCheckerError(message, new SourceSpan(location, location, -1, -1), code));
    }

    /// <summary>
    /// This overload is where all the Error overloads converge; TYP000 is the default code when a
    /// caller gives none.
    /// </summary>
    private void Error(
        string message,
        SourceSpan span,
        string code = "TYP000",
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        _errors.Add(new TypeCheckerError(message, span, code, fixes, relatedSpans));
    }

    /// <summary>
    /// Node and token overloads simply forward their Span, so the reported range covers the whole
    /// construct.
    /// </summary>
    private void Error(
        string message,
        AstNode node,
        string code = "TYP000",
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null) =>
        Error(message, node.Span, code, fixes, relatedSpans);

    private void Error(
        string message,
        Token token,
        string code = "TYP000",
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null) =>
        Error(message, token.Span, code, fixes, relatedSpans);

    /// <summary>
    /// Reports an unknown type once for a source location and includes a conservative spelling suggestion.
    /// </summary>
    private void ReportUnknownType(string typeName, SourceLocation location)
    {
        // The dedupe key is the name plus the location, so the same unknown name at a different
        // place is reported again, while a revisit of one site is not. Blank names are never
        // reported.
        if (string.IsNullOrWhiteSpace(typeName) || !_reportedUnknownTypes.Add((typeName, location)))
            return;

        string message = $"Unknown type '{typeName}'.";
        // The suggestion is appended only when one is close enough; otherwise the plain message
        // stands.
        string? suggestion = FindClosestKnownTypeName(typeName);
        if (suggestion != null)
            message += $" Did you mean '{suggestion}'?";

        // Unknown types use the dedicated TYP002 code instead of the generic default.
        Error(message, location, "TYP002");
    }

    /// <summary>
    /// Finds a close type name from all declarations and registered runtime types available to the current compilation.
    /// </summary>
    private string? FindClosestKnownTypeName(string typeName)
    {
        // The short form allows a qualified name to be compared against candidates by their short
        // forms as well.
        string shortName = GetShortTypeName(typeName);
        int bestDistance = int.MaxValue;
        string? best = null;
        // The same name can come from several sources, so seen ensures each candidate is scored
        // once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in EnumerateKnownTypeNames())
        {
            // Candidates equal to the typed full or short name, ignoring case, are skipped, so the
            // suggestion never echoes what the user wrote.
            if (!seen.Add(candidate)
                || string.Equals(candidate, typeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, shortName, StringComparison.OrdinalIgnoreCase))
                continue;

            // The better of two scores is taken: full names compared with each other, or short
            // names compared with each other.
            int distance = Math.Min(
                EditDistance(typeName, candidate),
                EditDistance(shortName, GetShortTypeName(candidate)));
            // Strict less-than keeps the earliest candidate on ties, so enumeration order
            // (intrinsics first) decides between equally close names.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        // The threshold is a third of the short name's length, rounded down, and never below 1.
        // For "Strng" (5 chars) the limit is 1, so "String" at distance 1 is suggested. With no
        // candidates, bestDistance stays int.MaxValue and null is returned.
        int threshold = Math.Max(1, shortName.Length / 3);
        return bestDistance <= threshold ? best : null;
    }

    /// <summary>
    /// Enumerates type names from language intrinsics, built-ins, script declarations, enums, interfaces, and modules.
    /// </summary>
    private IEnumerable<string> EnumerateKnownTypeNames()
    {
        // Intrinsic names are yielded only when the built-in catalog actually contains them, so
        // unavailable intrinsics are never suggested.
        foreach (string name in LanguageIntrinsicTypeNames)
            if (_builtInApiCatalog.ContainsType(name))
                yield return name;

        // The sequence is lazy and may repeat names across these sources; the caller deduplicates.
        foreach (string name in _builtInApiCatalog.GetRegisteredTypeNames())
            yield return name;

        foreach (string name in _classRegistry.Keys)
            yield return name;

        foreach (string name in _interfaceNames)
            yield return name;

        foreach (string name in _moduleNames)
            yield return name;

        foreach (string name in _enumValues.Keys)
            yield return name;
    }

    /// <summary>
    /// Computes the case-insensitive Levenshtein distance between two type spellings.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        // An empty side costs one insertion per character of the other, which also avoids
        // allocating rows.
        if (left.Length == 0)
            return right.Length;
        if (right.Length == 0)
            return left.Length;

        // Only two rows of the dynamic-programming table are kept, so memory grows with the right
        // string's length alone.
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (int j = 0; j <= right.Length; j++)
            previous[j] = j;

        for (int i = 1; i <= left.Length; i++)
        {
            // Column zero is the cost of deleting the first i characters of left.
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                // Characters are compared upper-cased invariantly, so "list" versus "LIST" scores
                // 0.
                int substitution =
                    char.ToUpperInvariant(left[i - 1]) == char.ToUpperInvariant(right[j - 1]) ? 0 : 1;
                // Each cell takes the cheapest of insertion (left neighbour), deletion (cell
                // above) and substitution or match (diagonal).
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitution);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last computed row, so its end cell is the full
        // distance; "Strng" versus "String" gives 1.
        return previous[right.Length];
    }

    /// <summary>
    /// The incoming message is used only for the generic path; both Duration paths discard it and
    /// emit their own DURxxx diagnostic.
    /// </summary>
    private void TypeMismatchError(
        string message,
        TypeSymbol source,
        TypeSymbol target,
        SourceLocation location,
        Expression? sourceExpression = null)
    {
        // When a Duration flows into a numeric target, a catalogued changed member yields DUR002
        // with projection fixes. Otherwise DUR005 is reported without an edit.
        if (sourceExpression != null
            && source == TypeSymbol.Duration
            && IsNumeric(target))
        {
            if (TryFindDurationOutputMigration(sourceExpression, out DurationMigrationEntry? migrationEntry)
                && migrationEntry != null)
            {
                ReportChangedDurationOutput(sourceExpression, migrationEntry);
            }
            else
            {
                ReportGeneralDurationMismatch(sourceExpression, source, target);
            }
            // Returning here stops a second, generic TYP000 error for the same mismatch.
            return;
        }

        // A numeric value flowing into a Duration has no migration lookup on this path, so it
        // always gets the general DUR005 message.
        if (sourceExpression != null
            && IsNumeric(source)
            && target == TypeSymbol.Duration)
        {
            ReportGeneralDurationMismatch(sourceExpression, source, target);
            return;
        }

        // The bare-type-name hint is appended first and the conversion hint last, both to the
        // caller's message.
        message = AddBareTypeNameValueHint(message, sourceExpression, target);
        Error(AddConversionHint(message, source, target), location);
    }

    /// <summary>
    /// Reports an ordinary Duration mismatch without offering an unsafe arbitrary-expression rewrite.
    /// Explicit migration actions are created by the focused rules that know the reviewed API semantics.
    /// </summary>
    private void ReportGeneralDurationMismatch(Expression expression, TypeSymbol source, TypeSymbol target)
    {
        // The wording depends on direction: numeric-to-Duration asks for a unit, and
        // Duration-to-numeric asks for an explicit projection.
        string message = (IsNumeric(source) && target == TypeSymbol.Duration)
            ? $"A '{source}' is not implicitly converted to Duration. Choose the intended unit explicitly, "
              + "for example with .Milliseconds(), .Seconds(), or a Duration.From... factory."
            : $"A Duration is not implicitly converted to '{target}'. Choose the intended explicit value, "
              + "such as Ticks or the appropriate Total... property.";

        // This goes through the per-span dedupe, so repeated checks of one expression give one
        // DUR005.
        ReportDurationDiagnostic("DUR005", message, expression);
    }
    /// Locates a changed Duration output migration whether it is accessed as a member or called like a method.
    private bool TryFindDurationOutputMigration(Expression expression, out DurationMigrationEntry? entry)
    {
        // Parentheses are removed so that (p.Delay) and p.Delay find the same catalog entry.
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        // The owner's type must already be recorded in _expressionTypes; an object not yet visited
        // yields no match.
        if (expression is GetExpression getExpression
            && TryGetRecordedExpressionType(getExpression.Object, out TypeSymbol ownerType))
        {
            entry = DurationMigrationCatalog.Find(
                ownerType.Name,
                getExpression.Name.Lexeme,
                DurationMigrationMemberKind.Property,
                DurationMigrationAccess.Output);
            if (entry != null)
                return true;
        }

        // The call form matches only a callee of the form receiver.Name(...) and looks the name up
        // as a method, not a property.
        if (expression is CallExpression {
                Callee: GetExpression { Object: Expression receiver, Name: Token name }
            }
            && TryGetRecordedExpressionType(receiver, out TypeSymbol receiverType))
        {
            entry = DurationMigrationCatalog.Find(
                receiverType.Name,
                name.Lexeme,
                DurationMigrationMemberKind.Method,
                DurationMigrationAccess.Output);
            if (entry != null)
                return true;
        }

        // Both shapes failed or had no catalog entry, so the out value is cleared for the caller.
        entry = null;
        return false;
    }

    private bool TryGetRecordedExpressionType(Expression expression, out TypeSymbol type)
    {
        // Types are keyed by the exact node object, so the grouping wrapper must be removed to
        // reach the node that was typed.
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        return _expressionTypes.TryGetValue(expression, out type);
    }
    /// <summary>
    /// Reports a concrete legacy numeric caller that is now Duration, together with a second explicit action for authors that
    /// intend to update the receiving variable or parameter type instead.
    /// </summary>
    private void ReportChangedDurationOutput(Expression expression, DurationMigrationEntry entry, Token? reviewTypeToken = null)
    {
        // Without the exact original text no edit can be built, so only a message-only DUR002 is
        // reported.
        if (!TryGetExactSource(expression, out string exactSource))
        {
            ReportDurationDiagnostic(
                "DUR002",
                $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now returns Duration; its old {DurationMigrationCatalog.UnitName(entry.Unit)} value must be projected explicitly.",
                expression);
            return;
        }

        // The projection reads the unit's Total property chosen by the catalog for the legacy
        // unit.
        string totalProperty = DurationMigrationCatalog.TotalProperty(entry.Unit);
        string replacement;
        DiagnosticFixSafety projectionSafety = DiagnosticFixSafety.Safe;
        // For zero-means-infinite members an infinite Duration maps back to the legacy 0. With
        // source p.Delay and an Integer legacy type, the edit is If(p.Delay.IsInfinite, 0,
        // Integer(p.Delay.<total>)).
        if (entry.ZeroMeansInfinite)
        {
            replacement = entry.LegacyNumericType == TypeSymbol.Integer
                ? $"If({exactSource}.IsInfinite, 0, Integer({exactSource}.{totalProperty}))"
                : $"If({exactSource}.IsInfinite, 0, {exactSource}.{totalProperty})";
            // That replacement repeats the source text, so it stays Safe only for a plain member
            // read on a variable, Me or Self. Anything else could be evaluated twice and is marked
            // RequiresReview.
            if (!IsSideEffectFreeDurationOutput(expression))
                projectionSafety = DiagnosticFixSafety.RequiresReview;
        }
        else
        {
            // Without the sentinel the source appears once; an Integer wrapper is added only when
            // the legacy type was Integer.
            replacement = entry.LegacyNumericType == TypeSymbol.Integer
                ? $"Integer({exactSource}.{totalProperty})"
                : $"{exactSource}.{totalProperty}";
        }

        var fixes = new List<DiagnosticFix>();
        // The fix id combines the diagnostic code with the entry's StableKey, so each catalog
        // member has a distinct, repeatable id.
        DiagnosticFix? projectionFix = CreateDurationFix(
            $"duration.dur002.{entry.StableKey}",
            $"Preserve the old {DurationMigrationCatalog.UnitName(entry.Unit)} value",
            projectionSafety,
            expression,
            replacement);
        // CreateDurationFix returns null when the text cannot be read, and such fixes are simply
        // omitted.
        if (projectionFix != null)
            fixes.Add(projectionFix);

        // The alternative fix rewrites the receiving declaration's type token to Duration and is
        // always RequiresReview. TypeMismatchError never supplies this token.
        if (reviewTypeToken.HasValue)
        {
            DiagnosticFix? reviewFix = CreateDurationFix(
                $"duration.dur002.{entry.StableKey}.keep-duration",
                "Change the receiving variable type to Duration",
                DiagnosticFixSafety.RequiresReview,
                reviewTypeToken.Value,
                "Duration");
            if (reviewFix != null)
                fixes.Add(reviewFix);
        }

        // An empty fix list is passed as null, so the diagnostic carries no fixes rather than an
        // empty collection.
        ReportDurationDiagnostic(
            "DUR002",
            $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now returns Duration instead of {entry.LegacyNumericType}; "
            + $"project its {DurationMigrationCatalog.UnitName(entry.Unit)} value explicitly.",
            expression,
            fixes.Count == 0 ? null : fixes);
    }
    /// <summary>Offers an exact explicit conversion when a changed receiving parameter still gets a known legacy numeric value.</summary>
    private bool TryReportDurationInputMigration(Expression expression, TypeSymbol sourceType, DurationMigrationEntry entry)
    {
        // Returns false only for a non-numeric source; every numeric case below reports something
        // and returns true.
        if (!IsNumeric(sourceType))
            return false;

        string legacyUnitName = DurationMigrationCatalog.UnitName(entry.Unit);
        if (entry.ZeroMeansInfinite)
        {
            // Constant folding lets expressions like 1 - 1 be recognised as the zero sentinel, not
            // just a literal 0.
            bool valueIsConstant = TryGetNumericConstantValue(expression, out double constantValue);
            // A value known to be zero had the meaning "no timeout" in the legacy API, so the Safe
            // fix replaces it with Duration.Infinite under DUR004.
            if (valueIsConstant && constantValue == 0d)
            {
                DiagnosticFix? infiniteFix = CreateDurationFix(
                    $"duration.dur004.{entry.StableKey}",
                    "Replace the legacy zero sentinel with Duration.Infinite",
                    DiagnosticFixSafety.Safe,
                    expression,
                    "Duration.Infinite");
                ReportDurationDiagnostic(
                    "DUR004",
                    $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now uses Duration.Infinite for no timeout; "
                    + "the legacy numeric zero sentinel no longer means infinite.",
                    expression,
                    infiniteFix == null ? null : new[] { infiniteFix });
                return true;
            }

            // A non-constant value might be zero at run time, so only a review note is attached,
            // with no edit. A nonzero constant falls through to the ordinary conversion.
            if (!valueIsConstant)
            {
                ReportDurationDiagnostic(
                    "DUR004",
                    $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now distinguishes Duration.Zero from "
                    + $"Duration.Infinite. This expression may be the old zero sentinel and needs review before its {legacyUnitName} value is converted.",
                    expression,
                    relatedSpans: new[]
                    {
                        new DiagnosticRelatedSpan(
                            expression.Span,
                            "No automatic edit is offered because preserving zero-means-infinite semantics would require evaluating this expression more than once or introducing a new temporary.")
                    });
                return true;
            }
        }

        // Without the exact source there is nothing to rewrite, so DUR001 is reported without a
        // fix.
        if (!TryBuildDurationInputReplacement(expression, entry.Unit, out string replacement))
        {
            ReportDurationDiagnostic(
                "DUR001",
                $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now expects Duration; convert the legacy {legacyUnitName} value explicitly.",
                expression);
            return true;
        }

        // The conversion is Safe because the original expression text appears exactly once in the
        // replacement.
        DiagnosticFix? conversionFix = CreateDurationFix(
            $"duration.dur001.{entry.StableKey}",
            $"Convert {legacyUnitName} to Duration",
            DiagnosticFixSafety.Safe,
            expression,
            replacement);
        ReportDurationDiagnostic(
            "DUR001",
            $"'{entry.DeclaringType}.{entry.LegacyMemberName}' now expects Duration; convert the legacy {legacyUnitName} value explicitly.",
            expression,
            conversionFix == null ? null : new[] { conversionFix });
        return true;
    }
    /// <summary>Builds the idiomatic Duration input for a legacy numeric value without changing its spelled arity.</summary>
    private bool TryBuildDurationInputReplacement(Expression expression, DurationMigrationUnit unit, out string replacement)
    {
        // The out value is cleared first, so a false return leaves it empty.
        replacement = "";
        if (!TryGetExactSource(expression, out string exactSource))
            return false;

        string unitMethod = DurationMigrationCatalog.UnitMethod(unit);
        string factoryMethod = DurationMigrationCatalog.FactoryMethod(unit);
        // A negative literal needs parentheses so the unit method applies to the whole value: -5
        // becomes (-5).<unit>(), while an already-grouped (-5) is reused as written.
        if (IsNegativeNumericLiteral(expression))
        {
            replacement = expression is GroupingExpression ? $"{exactSource}.{unitMethod}()" : $"({exactSource}).{unitMethod}()";
            return true;
        }
        // Literals, variables, member reads and their parenthesised forms take the postfix form,
        // such as delay.<unit>().
        if (IsSimpleDurationInput(expression))
        {
            replacement = $"{exactSource}.{unitMethod}()";
            return true;
        }

        // Any other expression is wrapped whole in the factory call, so a + b becomes
        // Duration.<factory>(a + b) and precedence is kept.
        replacement = $"Duration.{factoryMethod}({exactSource})";
        return true;
    }
    /// <summary>
    /// A negative literal inside parentheses counts as simple because the parentheses already bind
    /// the minus. A bare negative literal does not and is handled earlier by the caller.
    /// </summary>
    private static bool IsSimpleDurationInput(Expression expression) =>
        expression switch
        {
            LiteralExpression => true,
            VariableExpression => true,
            GetExpression => true,
            GroupingExpression grouping => IsSimpleDurationInput(grouping.Inner) || IsNegativeNumericLiteral(grouping.Inner),
            _ => false,
        };
    /// <summary>
    /// Any depth of parentheses is looked through before the unary minus is checked.
    /// </summary>
    private static bool IsNegativeNumericLiteral(Expression expression)
    {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        // Only a minus applied directly to a long or double literal qualifies; -x or -(1 + 2) do
        // not.
        return expression is UnaryExpression { Operator.Type: TokenType.Minus, Operand: LiteralExpression { Value: long or double } };
    }
    /// <summary>
    /// Only a successful result that is a long or double counts; any other status or value type
    /// returns false with 0.
    /// </summary>
    private bool TryGetNumericConstantValue(Expression expression, out double value)
    {
        ConstantEvaluationStatus status = EvaluateNumericConstant(expression, out object? constant, out _);
        if (status == ConstantEvaluationStatus.Success && constant is long integer)
        {
            value = integer;
            return true;
        }
        if (status == ConstantEvaluationStatus.Success && constant is double floating)
        {
            value = floating;
            return true;
        }

        value = 0d;
        return false;
    }
    /// <summary>
    /// Only a single member read on a variable, Me or Self qualifies, so a.b.c or f().x is treated
    /// as possibly having effects.
    /// </summary>
    private static bool IsSideEffectFreeDurationOutput(Expression expression)
    {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        return expression is GetExpression { Object: VariableExpression or MeExpression or SelfExpression };
    }
    /// <summary>
    /// The edit records the original text next to the replacement, so an applier can check the span
    /// still holds what was analysed.
    /// </summary>
    private DiagnosticFix? CreateDurationFix(
        string id,
        string title,
        DiagnosticFixSafety safety,
        AstNode node,
        string replacement)
    {
        // A null result tells callers to drop this fix while still reporting the diagnostic.
        if (!TryGetExactSource(node, out string exactSource))
            return null;

        return new DiagnosticFix(
            id,
            title,
            safety,
            new[]
            {
                new DiagnosticSourceEdit(
                    node.Span.File,
                    node.Span.StartOffset,
                    node.Span.Length,
                    replacement,
                    exactSource)
            });
    }
    /// <summary>
    /// This mirrors the node overload for a single token, used to retarget a declared type name.
    /// </summary>
    private DiagnosticFix? CreateDurationFix(
        string id,
        string title,
        DiagnosticFixSafety safety,
        Token token,
        string replacement)
    {
        if (!TryGetExactSource(token.Span, out string exactSource))
            return null;

        return new DiagnosticFix(
            id,
            title,
            safety,
            new[]
            {
                new DiagnosticSourceEdit(
                    token.Span.File,
                    token.Span.StartOffset,
                    token.Span.Length,
                    replacement,
                    exactSource)
            });
    }
    private bool TryGetExactSource(AstNode node, out string source) => TryGetExactSource(node.Span, out source);
    /// <summary>
    /// Returns false when the span has no offsets, the file text is unavailable, or the span runs
    /// past the end of the text.
    /// </summary>
    private bool TryGetExactSource(SourceSpan span, out string source)
    {
        source = "";
        if (!span.HasOffsets)
            return false;

        string? sourceText = null;
        // An exact file-key match is tried first; a case-insensitive linear scan is the fallback
        // for paths that differ only in case.
        if (_sourceTexts.TryGetValue(span.File, out string? directSource))
            sourceText = directSource;
        else
        {
            foreach (KeyValuePair<string, string> entry in _sourceTexts)
                if (string.Equals(entry.Key, span.File, StringComparison.OrdinalIgnoreCase))
                {
                    sourceText = entry.Value;
                    break;
                }
        }

        // Checking the end offset against the text length stops Substring from throwing on spans
        // from a stale or different text.
        if (sourceText == null || span.EndOffset > sourceText.Length)
            return false;

        source = sourceText.Substring(span.StartOffset, span.Length);
        return true;
    }
    private void ReportDurationDiagnostic(
        string code,
        string message,
        AstNode node,
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        SourceSpan span = node.Span;
        // The key holds the code and the full position, so one span can carry different DUR codes,
        // but never the same code twice.
        if (!_reportedDurationMigrations.Add((code, span.File, span.Start.Line, span.Start.Column, span.StartOffset, span.EndOffset)))
            return;
        // Duration migration findings are errors, recorded with their fixes and related spans.
        Error(message, span, code, fixes, relatedSpans);
    }

    /// <summary>
    /// Adds a targeted hint when a declared type name is used where a value is required.
    /// </summary>
    private string AddBareTypeNameValueHint(string message, Expression? sourceExpression, TypeSymbol expectedType)
    {
        // The message is returned unchanged when the expression is not a resolved bare type name.
        if (!TryGetBareTypeNameReference(sourceExpression, out string typeName))
            return message;

        return message + " " + BuildBareTypeNameValueMessage(typeName, expectedType);
    }

    /// <summary>
    /// Reports a classified bare type-name value and returns whether this diagnostic owns the expression.
    /// </summary>
    private bool ReportBareTypeNameValueError(Expression expression, TypeSymbol expectedType)
    {
        // A true return means this diagnostic covers the expression, so callers can skip their
        // own, more generic error.
        if (!TryGetBareTypeNameReference(expression, out string typeName))
            return false;

        Error(BuildBareTypeNameValueMessage(typeName, expectedType), expression);
        return true;
    }

    /// <summary>
    /// Recognizes type references by using declaration-position classification instead of PascalCase heuristics.
    /// </summary>
    private bool TryGetBareTypeNameReference(Expression? expression, out string typeName)
    {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        // A New expression names a type but produces an instance, so it is never treated as a bare
        // type reference.
        if (expression is NewExpression)
        {
            typeName = "";
            return false;
        }

        // Only expressions that name resolution recorded in _resolvedTypeNames count, so a value
        // variable with a type-like name is not flagged.
        if (expression != null && _resolvedTypeNames.TryGetValue(expression, out typeName))
            return true;

        typeName = "";
        return false;
    }

    /// <summary>
    /// Builds the diagnostic text for an invalid type-name face value and its shared-member or constructor hint.
    /// </summary>
    private string BuildBareTypeNameValueMessage(string typeName, TypeSymbol expectedType)
    {
        // With no known expectation the text speaks of a runtime value instead of naming a type.
        string valueDescription = expectedType == TypeSymbol.Unknown
            ? "a runtime value"
            : $"a value of type '{expectedType.Name}'";
        string baseMessage = $"'{typeName}' is a type or module name, not {valueDescription}.";
        // Generic parameters get their own advice, because they have no Shared members or
        // constructors to suggest.
        if (IsActiveGenericTypeParameter(typeName))
            return baseMessage + " Generic type parameters describe types only; pass an actual value, or use TypeOf(...) if you need type information.";

        string? suggestion = FindSharedMemberSuggestion(typeName, expectedType);
        if (suggestion != null)
            return baseMessage + $" Use a shared member such as '{suggestion}'.";

        // The fallback offers both options and uses the short name in the New example.
        return baseMessage + $" Access a shared member, or create an instance with 'New {GetShortTypeName(typeName)}(...)' when you need an object.";
    }

    /// <summary>
    /// Searches a type face's Shared members, preferring values that match the expression's concrete type expectation.
    /// </summary>
    private string? FindSharedMemberSuggestion(string typeName, TypeSymbol expectedType)
    {
        // Candidates are first limited to members fitting the expected type; if none fit a known
        // expectation, the search is repeated without that filter.
        List<(string Text, bool PreferProperty, bool PreferZeroArity, bool PreferNative)> suggestions = EnumerateSharedMemberSuggestions(typeName, expectedType).ToList();
        if (suggestions.Count == 0 && expectedType != TypeSymbol.Unknown)
            suggestions = EnumerateSharedMemberSuggestions(typeName, TypeSymbol.Unknown).ToList();

        // Booleans sort false first, so each key is negated to put the preferred members first:
        // those named Native, then properties, then zero-argument methods, then alphabetical
        // order. For example, a Shared property Empty beats a method Create().
        return suggestions
            .OrderBy(s => !s.PreferNative)
            .ThenBy(s => !s.PreferProperty)
            .ThenBy(s => !s.PreferZeroArity)
            .ThenBy(s => s.Text, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.Text)
            .FirstOrDefault();
    }

    /// <summary>
    /// Enumerates Shared built-in and user type, property, and method members in loose and descriptor member tables.
    /// </summary>
    private IEnumerable<(string Text, bool PreferProperty, bool PreferZeroArity, bool PreferNative)> EnumerateSharedMemberSuggestions(
        string typeName,
        TypeSymbol expectedType)
    {
        // Catalog members come first, then user property descriptors, then every method overload.
        // Text can repeat across overloads, which is harmless because only the first ranked item
        // is used.
        IEnumerable<MemberDescriptor> builtIns = _builtInApiCatalog.GetMembers(typeName)
            .Where(member => member.IsShared && SharedMemberMatchesExpectedType(member, expectedType));
        foreach (MemberDescriptor member in builtIns)
            yield return FormatSharedMemberSuggestion(typeName, member);

        if (_classPropertyDescriptors.TryGetValue(typeName, out Dictionary<string, MemberDescriptor>? properties))
        {
            foreach (MemberDescriptor property in properties.Values)
                if (property.IsShared && SharedMemberMatchesExpectedType(property, expectedType))
                    yield return FormatSharedMemberSuggestion(typeName, property);
        }

        if (_classMethodSignatures.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? methods))
        {
            foreach (List<MemberDescriptor> overloads in methods.Values)
                foreach (MemberDescriptor method in overloads)
                    if (method.IsShared && SharedMemberMatchesExpectedType(method, expectedType))
                        yield return FormatSharedMemberSuggestion(typeName, method);
        }
    }

    /// <summary>
    /// Checks whether a Shared member can produce or convert to the expression type demanded by the context.
    /// </summary>
    private bool SharedMemberMatchesExpectedType(MemberDescriptor member, TypeSymbol expectedType)
    {
        // Unknown on either side counts as a match, so untyped members and unknown expectations
        // never filter anything out.
        return expectedType == TypeSymbol.Unknown
            || member.Type == TypeSymbol.Unknown
            || IsAssignable(member.Type, expectedType);
    }

    /// <summary>
    /// Renders a Shared member with its accessor syntax and ranking flags for value suggestions.
    /// </summary>
    private static (string Text, bool PreferProperty, bool PreferZeroArity, bool PreferNative) FormatSharedMemberSuggestion(
        string typeName,
        MemberDescriptor member)
    {
        // A property is never marked zero-arity, but property preference is ranked above arity, so
        // properties still win.
        bool preferProperty = member.Kind == MemberDescriptorKind.Property;
        bool preferZeroArity = member.Kind == MemberDescriptorKind.Method && member.Parameters.Count == 0;
        // Every method is shown with empty parentheses, even when it takes parameters.
        string suffix = member.Kind == MemberDescriptorKind.Method ? "()" : "";
        return (
            $"{typeName}.{member.Name}{suffix}",
            preferProperty,
            preferZeroArity,
            string.Equals(member.Name, "Native", StringComparison.OrdinalIgnoreCase));
    }

    private static string AddConversionHint(string message, TypeSymbol source, TypeSymbol target)
    {
        // Only the Double-to-Integer direction gets a hint, because truncation can silently lose
        // the fractional part.
        if (source == TypeSymbol.Double && target == TypeSymbol.Integer)
        {
            return message + " Double-to-Integer conversion can lose precision; use .ToInteger() or Integer(...) to truncate explicitly.";
        }

        return message;
    }

    /// <summary>
    /// Warnings go to a list of their own and never count as type errors.
    /// </summary>
    private void Warning(string message, SourceLocation location, WarningCategory category, int length = 0)
    {
        _warnings.Add(new TypeCheckerWarning(message, location, category, length));
    }

    private void WarnIfDeprecated(DeprecationInfo? deprecation, SourceLocation location, string symbol, int length = 0)
    {
        // Without deprecation info or a symbol name there is nothing to report.
        if (deprecation == null || string.IsNullOrWhiteSpace(symbol))
            return;
        // The key is location plus symbol, so each deprecated use site warns once even if it is
        // checked again.
        if (!_reportedDeprecations.Add((location, symbol)))
            return;
        // The optional deprecation message is appended after a colon; without it the warning just
        // states that the symbol is deprecated.
        string warning = string.IsNullOrWhiteSpace(deprecation.Message) ? "'" + symbol + "' is deprecated." : "'" + symbol + "' is deprecated: " + deprecation.Message;
        Warning(warning, location, WarningCategory.DeprecatedApi, length);
    }
}
