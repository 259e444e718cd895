/*
 * Instantiates a generic receiver's type parameters inside member signatures. CreateSubstitutions
 * maps each parameter of the receiver's definition, by position, to the receiver's type argument.
 * SubstituteType rewrites a type through that map, recursing into arguments and parent.
 * SpecializeMember first excludes names the member declares as its own type parameters, then
 * rewrites return, parameter and constraint types. When no substitution applies, the original
 * descriptor comes back unchanged.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Applies a receiver's generic arguments to a member's signature.
/// Arguments are matched to the type definition's parameters by declaration position.
/// </summary>
public static class GenericTypeSpecializer {
    /// <summary>
    /// Builds per-receiver substitutions by type-definition position.
    /// Missing arguments substitute fail-closed to <see cref="TypeSymbol.Object"/>.
    /// <paramref name="excludedParameterNames"/> blocks outer substitution for shadowed member parameters.
    /// <paramref name="isActiveTypeParameter"/> limits which type-argument names may pass through;
    /// without it, type-parameter arguments substitute to <see cref="TypeSymbol.Object"/>.
    /// </summary>
    public static Dictionary<string, TypeSymbol> CreateSubstitutions(
        TypeSymbol receiverType,
        IReadOnlyDictionary<string, GenericTypeDefinitionDescriptor> definitions,
        IReadOnlySet<string>? excludedParameterNames = null,
        Func<string, bool>? isActiveTypeParameter = null) {

        // Names match ignoring case. A receiver with no generic definition yields an empty map,
        // which SpecializeMember treats as nothing to do.
        var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        if (!definitions.TryGetValue(receiverType.Name, out var definition))
            return substitutions;

        // Position decides the mapping. For a definition Pair(K, V) and receiver Pair(Of String):
        // K maps to String, and V maps to Object because no second argument exists.
        for (int i = 0; i < definition.Parameters.Count; i++) {
            string parameterName = definition.Parameters[i].Name;
            // An excluded name gets no entry, so SubstituteType leaves uses of that name
            // untouched.
            if (excludedParameterNames?.Contains(parameterName) == true)
                continue;
            TypeSymbol replacement = receiverType.TypeArguments is { } arguments &&
                i < arguments.Count
                ? arguments[i]
                : TypeSymbol.Object;
            // A receiver argument that is itself a type parameter survives only if
            // isActiveTypeParameter approves its name. Otherwise, or when no predicate is given,
            // it becomes Object.
            if (replacement.IsTypeParameter &&
                (isActiveTypeParameter is null ||
                !isActiveTypeParameter(replacement.Name)))
                replacement = TypeSymbol.Object;
            substitutions[parameterName] = replacement;
        }

        return substitutions;
    }

    /// <summary>
    /// Substitutes type parameters in <paramref name="type"/>, recursing into type arguments and the parent type.
    /// </summary>
    public static TypeSymbol SubstituteType(
        TypeSymbol type,
        IReadOnlyDictionary<string, TypeSymbol> substitutions) {
        // Only type parameters present in the map are replaced; unlisted type parameters fall
        // through and are returned unchanged below.
        if (type.IsTypeParameter &&
            substitutions.TryGetValue(type.Name, out var replacement))
            return replacement;

        // Non-parameterized types, or ones without arguments, come back as the same instance.
        if (!type.IsParameterized || type.TypeArguments is null)
            return type;

        var substitutedArguments = type.TypeArguments
            .Select(argument => SubstituteType(argument, substitutions))
            .ToList();
        TypeSymbol? substitutedParent = type.Parent is null
            ? null
            : SubstituteType(type.Parent, substitutions);
        // The rebuilt type keeps the original definition but gets the substituted arguments and
        // parent.
        return TypeSymbol.Construct(type, substitutedArguments, substitutedParent);
    }

    /// <summary>
    /// Returns a copy of <paramref name="descriptor"/> with its return type, parameter types and
    /// type-parameter constraints instantiated for <paramref name="receiverType"/>. Shadowed member
    /// parameter names are excluded from outer-receiver substitution.
    /// </summary>
    public static MemberDescriptor SpecializeMember(
        TypeSymbol receiverType,
        MemberDescriptor descriptor,
        IReadOnlyDictionary<string, GenericTypeDefinitionDescriptor> definitions,
        Func<string, bool>? isActiveTypeParameter = null) {

        // Member type parameters are named by their token's Lexeme; these names shadow same-named
        // receiver parameters.
        var excluded = descriptor.TypeParameters
            .Select(parameter => parameter.Name.Lexeme)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var substitutions = CreateSubstitutions(
            receiverType,
            definitions,
            excluded,
            isActiveTypeParameter);
        // Returning the input instance lets callers skip copying when the receiver isn't generic
        // or everything was excluded.
        if (substitutions.Count == 0)
            return descriptor;

        // New parameter descriptors are built; only Type is substituted and every other field is
        // carried over.
        var substitutedParameters = descriptor.Parameters
            .Select(parameter => new ParameterDescriptor {
                Name = parameter.Name,
                Type = SubstituteType(parameter.Type, substitutions),
                DeclaredTypeName = parameter.DeclaredTypeName,
                IsOptional = parameter.IsOptional,
                DefaultValue = parameter.DefaultValue,
                IsByRef = parameter.IsByRef,
                IsParamArray = parameter.IsParamArray,
                IsArray = parameter.IsArray,
                IsAssigns = parameter.IsAssigns,
                IsExtends = parameter.IsExtends,
            })
            .ToList();

        // TypeParameters is shared with the input, while each constraint list is rebuilt with
        // substituted types.
        return new MemberDescriptor {
            Name = descriptor.Name,
            Kind = descriptor.Kind,
            OverrideRuntimeName = descriptor.OverrideRuntimeName,
            OverrideDeclaringTypeName = descriptor.OverrideDeclaringTypeName,
            Type = SubstituteType(descriptor.Type, substitutions),
            DeclaredReturnTypeName = descriptor.DeclaredReturnTypeName,
            Parameters = substitutedParameters,
            TypeParameters = descriptor.TypeParameters,
            TypeParameterConstraints = descriptor.TypeParameterConstraints
                .Select(constraints => (IReadOnlyList<TypeSymbol>)constraints
                    .Select(type => SubstituteType(type, substitutions))
                    .ToList())
                .ToList(),
            Access = descriptor.Access,
            IsShared = descriptor.IsShared,
            IsAbstract = descriptor.IsAbstract,
            IsComputed = descriptor.IsComputed,
            IsGetterEmpty = descriptor.IsGetterEmpty,
            IsSetterEmpty = descriptor.IsSetterEmpty,
            IsReadonly = descriptor.IsReadonly,
            ConstantValue = descriptor.ConstantValue,
            AdditionalSetterInputType = descriptor.AdditionalSetterInputType,
            IsArrayReturn = descriptor.IsArrayReturn,
            IsAsync = descriptor.IsAsync,
            AllowsAsyncOverride = descriptor.AllowsAsyncOverride,
            Description = descriptor.Description,
            Deprecation = descriptor.Deprecation,
        };
    }
}
