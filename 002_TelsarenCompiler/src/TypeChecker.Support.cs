namespace Telsaren.Compiler;

/// <summary>
/// Shared helpers of the checker's passes: numeric rules, access and deprecation checks, member
/// lookup on built-in types, and the bookkeeping behind unused-member warnings.
/// </summary>
public partial class TypeChecker
{
    private static readonly string[] LanguageIntrinsicTypeNames =
        ["Boolean", "Integer", "Integer32", "UInteger32", "Double", "Number", "Decimal", "Currency", "String", "DateTime", "Duration", "Object"];

    /// <summary>Puts the catalog that was current before a member back when the member's check ends.</summary>
    private sealed class MemberCatalogScope(TypeChecker checker, IBuiltInApiCatalog previous) : IDisposable
    {
        public void Dispose() => checker._builtInApiCatalog = previous;
    }

    private static bool IsNumeric(TypeSymbol type) => IntegralTypes.IsNumber(type.Name);

    /// <summary>A Decimal with a Decimal or an integral value, as the bound tree's BoundValueSemantics has it.</summary>
    private static bool IsDecimalPair(TypeSymbol left, TypeSymbol right)
        => (ReferenceEquals(left, TypeSymbol.Decimal) || ReferenceEquals(right, TypeSymbol.Decimal))
            && (ReferenceEquals(left, TypeSymbol.Decimal) || IntegralTypes.IsIntegral(left.Name)) && (ReferenceEquals(right, TypeSymbol.Decimal) || IntegralTypes.IsIntegral(right.Name));

    /// <summary>The type two numeric operands widen to: Decimal, then Double, then the wider integral.</summary>
    private static TypeSymbol WidenNumeric(TypeSymbol left, TypeSymbol right)
    {
        if (IsDecimalPair(left, right))
            return TypeSymbol.Decimal;
        return TypeSymbol.FromBuiltInName(IntegralTypes.Promote(left.Name, right.Name)) ?? TypeSymbol.Double;
    }

    private static bool IsTypeOrSubtype(TypeSymbol type, TypeSymbol target)
        => type.Equals(target) || type.IsSubtypeOf(target);

    private static bool IsUntypedContainer(TypeSymbol type)
        => (type.IsArray || type.IsDictionary || type.IsHashSet) && !type.IsParameterized;

    private static bool IsAccessorBodyEmpty(List<Statement>? body) => body is { Count: 0 };

    private static IReadOnlyList<ParameterDescriptor> GetEffectiveParameters(MemberDescriptor overload, bool skipFirstParam)
        => skipFirstParam && overload.Parameters.Count > 0 ? overload.Parameters.Skip(1).ToList() : overload.Parameters;

    /// <summary>
    /// The type an argument must have for a parameter: the element type for a ParamArray, and an
    /// array of the type for an array parameter the catalog declares by its element type
    /// (Type String with IsArray, as "args() As String").
    /// </summary>
    private static TypeSymbol EffectiveArgumentParameterType(ParameterDescriptor parameter, TypeSymbol? receiverType = null, string? callableName = null)
    {
        var type = parameter.IsParamArray ? parameter.Type.ArrayElementType ?? parameter.Type
            : parameter.IsArray && !parameter.Type.IsArray ? TypeSymbol.ArrayOf(parameter.Type)
            : parameter.Type;
        return receiverType != null ? SubstituteContainerType(receiverType, type, callableName) ?? type : type;
    }

    private static ComplexityContributor? ChooseLargestContributor(ComplexityContributor? current, ComplexityContributor? candidate)
        => candidate is null ? current : current is null || candidate.Score > current.Score ? candidate : current;

    /// <summary>A trailing ParamArray parameter becomes a plain array parameter; other overloads are kept as they are.</summary>
    private static MemberDescriptor StripParamArrayOverload(MemberDescriptor overload)
    {
        if (overload.Parameters.Count == 0 || !overload.Parameters[^1].IsParamArray)
            return overload;
        var last = overload.Parameters[^1];
        var parameters = overload.Parameters.Take(overload.Parameters.Count - 1).Append(new ParameterDescriptor
        {
            Name = last.Name, Type = last.Type, DeclaredTypeName = last.DeclaredTypeName, IsOptional = last.IsOptional,
            DefaultValue = last.DefaultValue, IsByRef = last.IsByRef, IsArray = true, IsAssigns = last.IsAssigns, IsExtends = last.IsExtends
        }).ToList();
        return CopyDescriptor(overload, parameters, overload.OverrideRuntimeName, overload.OverrideDeclaringTypeName);
    }

    /// <summary>A copy of a descriptor with other parameters or override dispatch names; every other member is kept.</summary>
    private static MemberDescriptor CopyDescriptor(MemberDescriptor overload, IReadOnlyList<ParameterDescriptor> parameters,
        string? overrideRuntimeName, string? overrideDeclaringTypeName) => new()
    {
        Name = overload.Name, Kind = overload.Kind, Type = overload.Type, DeclaredReturnTypeName = overload.DeclaredReturnTypeName,
        OverrideRuntimeName = overrideRuntimeName, OverrideDeclaringTypeName = overrideDeclaringTypeName,
        Parameters = parameters, TypeParameters = overload.TypeParameters, TypeParameterConstraints = overload.TypeParameterConstraints,
        Access = overload.Access, IsShared = overload.IsShared, IsAbstract = overload.IsAbstract, IsComputed = overload.IsComputed,
        IsGetterEmpty = overload.IsGetterEmpty, IsSetterEmpty = overload.IsSetterEmpty, IsReadonly = overload.IsReadonly,
        ConstantValue = overload.ConstantValue, AdditionalSetterInputType = overload.AdditionalSetterInputType,
        IsArrayReturn = overload.IsArrayReturn, IsAsync = overload.IsAsync, AllowsAsyncOverride = overload.AllowsAsyncOverride,
        Description = overload.Description, Deprecation = overload.Deprecation
    };

    /// <summary>
    /// The runtime name of an overload, the key the emitters declare it under: its name and its
    /// parameter types as written, e.g. "Add/Integer,ParamArray String", or "Run/" with none.
    /// </summary>
    private static string BuildExactMethodName(MemberDescriptor overload, bool skipFirstParam = false)
        => overload.Name + "/" + string.Join(",", GetEffectiveParameters(overload, skipFirstParam)
            .Select(p => (p.IsParamArray ? "ParamArray " : "") + (p.DeclaredTypeName ?? p.Type.ToString())));

    /// <summary>
    /// Public members are reachable everywhere; Private ones from inside the declaring class or
    /// module (nested types included); Protected ones also from the declaring type's subclasses.
    /// </summary>
    private bool CanAccessMember(string declaringTypeName, AccessModifier access)
    {
        if (access == AccessModifier.Public)
            return true;
        if (_classTypeContext.Concat(_moduleContext).Any(container => TypeNamesMatch(container, declaringTypeName)))
            return true;
        if (access == AccessModifier.Private || _environment.CurrentClass is not { } current)
            return false;
        for (var type = current; type != null; type = type.Parent)
            if (TypeNamesMatch(type.Name, declaringTypeName))
                return true;
        return false;
    }

    private static string FormatInaccessibleMemberMessage(string memberName, AccessModifier access, string declaringTypeName)
        => $"'{declaringTypeName}.{memberName}' is {access.ToString().ToLowerInvariant()} and cannot be accessed here.";

    private static string FormatMissingMemberMessage(TypeSymbol type, string memberName, bool isShared)
        => isShared ? $"Type '{type}' has no shared member '{memberName}'." : $"Type '{type}' has no member '{memberName}'.";

    /// <summary>Unknown receivers were already reported; Object receivers resolve at run time.</summary>
    private static bool ShouldSuppressMemberError(TypeSymbol type)
        => ReferenceEquals(type, TypeSymbol.Unknown) || ReferenceEquals(type, TypeSymbol.Object) || type.IsTypeParameter;

    private void ReportMissingMember(Expression expression, TypeSymbol type, Token name, bool isAssignment = false)
    {
        if (!ShouldSuppressMemberError(type))
            Error(isAssignment ? $"Type '{type}' has no member '{name.Lexeme}' to assign." : FormatMissingMemberMessage(type, name.Lexeme, false), name);
    }

    private void ReportPropertySelfAssignment(string name, SourceLocation location)
        => Warning($"Property '{name}' is assigned to itself.", location, WarningCategory.SelfAssignment, name.Length);

    private void RegisterTypeDeprecation(string qualifiedName, string shortName, DeprecationInfo? deprecation)
    {
        if (deprecation == null)
            return;
        _typeDeprecations[qualifiedName] = deprecation;
        _typeDeprecations.TryAdd(shortName, deprecation);
    }

    private void WarnIfTypeDeprecated(TypeSymbol type, SourceLocation location, string symbol, int length = 0)
    {
        var deprecation = _typeDeprecations.GetValueOrDefault(type.Name) ?? _builtInApiCatalog.GetTypeDeprecation(type.Name);
        WarnIfDeprecated(deprecation, location, symbol, length);
    }

    private void WarnIfMemberDeprecated(MemberDescriptor member, SourceLocation location, string? declaringTypeName, int length = 0)
        => WarnIfDeprecated(member.Deprecation, location, declaringTypeName == null ? member.Name : declaringTypeName + "." + member.Name, length);

    private void TrackConstantRead(string containerName, string constantName)
    {
        var container = _constantContainerAliases.GetValueOrDefault(containerName, containerName);
        if (!_readConstants.TryGetValue(container, out var names))
            _readConstants[container] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        names.Add(constantName);
    }

    private void RegisterPrivateConstantDeclaration(string typeName, string declaredTypeName, ConstDeclaration constant)
    {
        if (constant.Access != AccessModifier.Private)
            return;
        if (!string.Equals(typeName, declaredTypeName, StringComparison.OrdinalIgnoreCase))
            _constantContainerAliases[declaredTypeName] = typeName;
        if (!_privateConstantDeclarations.TryGetValue(typeName, out var declarations))
            _privateConstantDeclarations[typeName] = declarations = new(StringComparer.OrdinalIgnoreCase);
        declarations[constant.Name.Lexeme] = (constant.Name.Location, 0);
    }

    private void EmitUnusedPrivateMethodWarnings(string typeName)
        => EmitUnusedMembers(_privateMethodDeclarations, _calledMethods, typeName, "Private method", WarningCategory.UnusedPrivateMethod);

    private void EmitUnusedFieldWarnings(string typeName)
        => EmitUnusedMembers(_privateFieldDeclarations, _readFields, typeName, "Private field", WarningCategory.UnusedField);

    private void EmitUnusedConstantWarnings(string typeName)
        => EmitUnusedMembers(_privateConstantDeclarations, _readConstants, typeName, "Private constant", WarningCategory.UnusedConstant);

    private void EmitUnusedMembers(
        Dictionary<string, Dictionary<string, (SourceLocation Location, int AccessOffset)>> declarations,
        Dictionary<string, HashSet<string>> uses, string typeName, string kind, WarningCategory category)
    {
        if (!declarations.TryGetValue(typeName, out var members))
            return;
        var used = uses.GetValueOrDefault(typeName);
        foreach (var (name, (location, _)) in members)
            if (used == null || !used.Contains(name))
                Warning($"{kind} '{name}' is never used.", location, category, name.Length);
    }

    /// <summary>Warns of each variable of the current scope that is declared but never read.</summary>
    private void EmitUnusedVariableWarnings()
    {
        foreach (var (name, location, length) in _environment.TakeUnreadBindings(parameters: false))
            Warning($"Variable '{name}' is declared but never used.", location, WarningCategory.UnusedVariable, length);
    }

    /// <summary>Warns of each parameter of the current callable that is never read.</summary>
    private void EmitUnusedParameterWarnings()
    {
        foreach (var (name, location, length) in _environment.TakeUnreadBindings(parameters: true))
            Warning($"Parameter '{name}' is never used.", location, WarningCategory.UnusedParameter, length);
    }

    private void CheckEmptyBlock(List<Statement>? body, SourceLocation location, string kind, int length = 0)
    {
        if (body is { Count: 0 })
            Warning($"{kind} block is empty.", location, WarningCategory.EmptyBlock, length > 0 ? length : kind.Length);
    }

    private void CheckConditionAlwaysTrueOrFalse(Expression condition)
    {
        if (UnwrapGrouping(condition) is BooleanExpression { Value: var value })
            Warning($"Condition is always {(value ? "True" : "False")}.", condition.Location, WarningCategory.ConditionAlwaysTrue);
    }

    private void WarnIfMethodTooComplex(string kind, string name, List<Statement> body, SourceLocation location, int length)
    {
        var score = 1 + CountDecisionPoints(body);
        if (score > MethodComplexityWarningThreshold)
            Warning($"{kind} '{name}' has a complexity of {score}, above {MethodComplexityWarningThreshold}.", location, WarningCategory.MethodComplexity, length);
    }

    private static int CountDecisionPoints(IEnumerable<Statement> statements) => statements.Sum(statement => statement switch
    {
        IfStatement s => 1 + CalculateExpressionComplexity(s.Condition).Score + CountDecisionPoints(s.ThenBranch) + CountDecisionPoints(s.ElseBranch ?? []),
        WhileStatement s => 1 + CalculateExpressionComplexity(s.Condition).Score + CountDecisionPoints(s.Body),
        DoLoopStatement s => 1 + CountDecisionPoints(s.Body),
        ForStatement s => 1 + CountDecisionPoints(s.Body),
        ForEachStatement s => 1 + CountDecisionPoints(s.Body),
        SelectCaseStatement s => s.Cases.Sum(c => 1 + CountDecisionPoints(c.Body)) + CountDecisionPoints(s.ElseBranch ?? []),
        TryCatchStatement s => CountDecisionPoints(s.TryBody) + CountDecisionPoints(s.FinallyBody ?? []),
        _ => 0
    });

    private static TypeSymbol FindCommonType(IReadOnlyList<TypeSymbol> types)
    {
        var known = types.Where(t => !ReferenceEquals(t, TypeSymbol.Unknown)).ToList();
        if (known.Count == 0)
            return TypeSymbol.Unknown;
        var common = known[0];
        foreach (var type in known.Skip(1))
        {
            if (type.Equals(common))
                continue;
            if (IsNumeric(common) && IsNumeric(type))
                common = WidenNumeric(common, type);
            else if (type.IsAssignableTo(common))
                continue;
            else if (common.IsAssignableTo(type))
                common = type;
            else
                return TypeSymbol.Object;
        }
        return common;
    }

    private MemberDescriptor? LookupBuiltInMember(TypeSymbol type, string memberName, bool isTypeAccess = false, MemberDescriptorKind? kind = null)
        => LookupBuiltInMember(type, memberName, isTypeAccess, kind, out _);

    /// <summary>The first catalog member of that name (of the kind asked for, when one is), and the catalog type that declares it.</summary>
    private MemberDescriptor? LookupBuiltInMember(TypeSymbol type, string memberName, bool isTypeAccess, MemberDescriptorKind? kind, out string? owner)
    {
        owner = null;
        for (string? typeName = NearestBuiltInType(type)?.Name; typeName != null && _builtInApiCatalog.HasType(typeName); typeName = BuiltInBaseName(typeName))
        {
            var members = _builtInApiCatalog.GetMemberOverloads(typeName, memberName).Where(m => !isTypeAccess || m.IsShared).ToList();
            if (members.Count == 0)
                continue;
            owner = typeName;
            return members.FirstOrDefault(m => m.Kind == kind) ?? members[0];
        }
        return null;
    }

    /// <summary>
    /// The catalog base of a catalog type; where the catalog names none (the exception types), the
    /// nearest catalog type up the built-in type's own parent chain.
    /// </summary>
    private string? BuiltInBaseName(string typeName)
        => _builtInApiCatalog.GetTypeBaseName(typeName)
           ?? (TypeSymbol.FromBuiltInName(typeName)?.Parent is { } parent ? NearestBuiltInType(parent)?.Name : null);

    /// <summary>
    /// The catalog members of that name on the nearest catalog type of the receiver (a source
    /// class inherits from its built-in ancestor) or its catalog bases; shared ones for a type access.
    /// </summary>
    private List<MemberDescriptor> CollectBuiltInMembersForReceiver(TypeSymbol type, string memberName, bool isTypeAccess)
    {
        var found = new List<MemberDescriptor>();
        for (string? typeName = NearestBuiltInType(type)?.Name; typeName != null; typeName = BuiltInBaseName(typeName))
        {
            if (!_builtInApiCatalog.HasType(typeName))
                break;
            found.AddRange(_builtInApiCatalog.GetMemberOverloads(typeName, memberName).Where(m => !isTypeAccess || m.IsShared));
            if (found.Count > 0)
                break;
        }
        return found;
    }

    private TypeSymbol? LookupMethodType(TypeSymbol type, string methodName)
        => LookupMethodOverloads(type, methodName)?.Overloads.FirstOrDefault()?.Type
           ?? LookupBuiltInMember(type, methodName, kind: MemberDescriptorKind.Method)?.Type;

    private TypeSymbol? LookupPropertyType(TypeSymbol type, string propertyName)
        => LookupPropertyDescriptor(type, propertyName) is { } property
            ? ResolvePropertyType(property.Descriptor)
            : LookupBuiltInMember(type, propertyName, kind: MemberDescriptorKind.Property)?.Type;

    private EventLookupResult? LookupEvent(TypeSymbol type, string eventName)
    {
        for (var current = type; current != null; current = current.Parent)
        {
            if (_classEvents.TryGetValue(current.Name, out var events) && events.TryGetValue(eventName, out var descriptor))
                return new EventLookupResult(current.Name, descriptor);
            // A catalog event is named under the catalog type that declares it.
            if (_builtInApiCatalog.GetMemberOverloads(current.Name, eventName).FirstOrDefault(e => e.Kind == MemberDescriptorKind.Event) is { } builtIn)
                return new EventLookupResult(current.Name, builtIn);
        }
        return null;
    }

    private bool HasExtensionMethod(TypeSymbol receiverType, string methodName)
        => _extensionMethods.TryGetValue(methodName, out var overloads)
           && overloads.Any(o => o.Parameters.Count > 0 && IsAssignable(receiverType, o.Parameters[0].Type));

    private bool IsModuleTypeName(string typeName) => _moduleNames.Contains(typeName);

    private static bool IsBuiltInInterface(string typeName) => false;

    /// <summary>Replaces the element, key and value placeholders of a built-in container member by the receiver's type arguments.</summary>
    private static TypeSymbol? SubstituteContainerType(TypeSymbol receiverType, TypeSymbol memberType, string? memberName)
        => TypeSymbol.SubstituteGenericMemberType(receiverType, memberType, memberName);

    private static TypeSymbol? SubstituteGenericTypeName(string? typeName, IReadOnlyDictionary<string, TypeSymbol> substitutions)
        => typeName != null && substitutions.TryGetValue(typeName, out var replacement) ? replacement : null;

    private bool SatisfiesConstraint(TypeSymbol typeArgument, string constraint)
    {
        if (ReferenceEquals(typeArgument, TypeSymbol.Unknown))
            return true;
        var constraintType = ResolveTypeName(constraint);
        return ReferenceEquals(constraintType, TypeSymbol.Unknown) || IsAssignable(typeArgument, constraintType)
               || _classInterfaces.TryGetValue(typeArgument.Name, out var interfaces) && interfaces.Contains(constraint);
    }

    /// <summary>0 for the same type, 1 for a numeric widening, 2 for any other implicit conversion.</summary>
    private static int GetImplicitConversionCost(TypeSymbol source, TypeSymbol target)
        => source.Equals(target) ? 0 : IsNumeric(source) && IsNumeric(target) ? 1 : 2;

    private bool IsImportedModuleMethod(string name) => TryResolveImportedModuleMethod(name, out _, null);

    /// <summary>A method of a module named by an Import of the root scope.</summary>
    private bool TryResolveImportedModuleMethod(string methodName, out MethodLookupResult lookup, SourceLocation? location = null)
    {
        foreach (var import in _rootImports)
        {
            if (!_moduleNames.Contains(import) || !_classRegistry.TryGetValue(import, out var moduleType))
                continue;
            if (LookupDeclaredMethodOverloads(moduleType, methodName) is { } found)
            {
                lookup = found;
                return true;
            }
        }
        lookup = default;
        return false;
    }

    /// <summary>A module member reached through an Import; ambiguous when two imported modules have it.</summary>
    private bool TryResolveImportedModuleMember(string name, out PropertyLookupResult member, out bool ambiguous, SourceLocation location)
    {
        member = default;
        ambiguous = false;
        var found = false;
        foreach (var import in _rootImports)
        {
            if (!_moduleNames.Contains(import) || !_classRegistry.TryGetValue(import, out var moduleType))
                continue;
            if (LookupPropertyDescriptor(moduleType, name) is not { } candidate)
                continue;
            if (found)
            {
                ambiguous = true;
                Error($"'{name}' is ambiguous between imported modules '{member.DeclaringTypeName}' and '{candidate.DeclaringTypeName}'.", location);
                return false;
            }
            member = candidate;
            found = true;
        }
        return found;
    }

    /// <summary>Every bare name may be read here; module members are resolved by the lookups that follow.</summary>
    private bool ValidateLexicalModuleVariableAccess(Token name) => true;

    private bool IsPropertySelfAssignment(SetExpression expression)
        => expression.Value is GetExpression get && get.Object is MeExpression && expression.Object is MeExpression
           && string.Equals(get.Name.Lexeme, expression.Name.Lexeme, StringComparison.OrdinalIgnoreCase);
}
