/*
 * Describes members and their parameters as init-only descriptors, and checks whether a
 * replacement member's signature matches an inherited one. SameParameters first requires the same
 * number of parameters and type parameters. It then maps each replacement type parameter to the
 * inherited one at the same position, so an override may rename its generic parameters. Each
 * parameter type is compared after that substitution, and a param-array parameter is treated as an
 * array of its element type.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public sealed record DeprecationInfo(string? Message = null);

public class ParameterDescriptor {
    public string Name { get; init; } = "";
    public TypeSymbol Type { get; init; } = TypeSymbol.Unknown;
    public string? DeclaredTypeName { get; init; }
    public bool IsOptional { get; init; }
    public string? DefaultValue { get; init; }
    public bool IsByRef { get; init; }
    public bool IsParamArray { get; init; }
    public bool IsArray { get; init; }
    public bool IsAssigns { get; init; }
    public bool IsExtends { get; init; }
}

public class MemberDescriptor {
    public string Name { get; init; } = "";
    public TypeSymbol Type { get; init; } = TypeSymbol.Unknown;
    public string? DeclaredReturnTypeName { get; init; }
    public MemberDescriptorKind Kind { get; init; }
    public AccessModifier Access { get; init; } = AccessModifier.Public;
    /// <summary>
    /// Members default to readonly, so a writable member must set IsReadonly to false explicitly.
    /// </summary>
    public bool IsReadonly { get; init; } = true;
    public bool IsShared { get; init; }
    public bool IsAbstract { get; init; }
    public bool IsComputed { get; init; }
    public bool IsGetterEmpty { get; init; }
    public bool IsSetterEmpty { get; init; }
    public object? ConstantValue { get; init; }
    public TypeSymbol? AdditionalSetterInputType { get; init; }
    public bool IsArrayReturn { get; init; }
    public bool IsAsync { get; init; }
    /// <summary>
    /// Unlike the init-only members, this and the two Override names can be set from inside the
    /// assembly after construction.
    /// </summary>
    public bool AllowsAsyncOverride { get; internal set; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; init; } = Array.Empty<ParameterDescriptor>();
    public IReadOnlyList<GenericTypeParameter> TypeParameters { get; init; } = Array.Empty<GenericTypeParameter>();
    public IReadOnlyList<IReadOnlyList<TypeSymbol>> TypeParameterConstraints { get; init; } = Array.Empty<IReadOnlyList<TypeSymbol>>();
    public string? OverrideRuntimeName { get; internal set; }
    public string? OverrideDeclaringTypeName { get; internal set; }
    public string? Description { get; init; }
    public DeprecationInfo? Deprecation { get; init; }
}

internal static class OverrideSignature {
    /// <summary>
    /// Checks nested type arguments recursively, so a List of Unknown also counts as unknown. A
    /// null TypeArguments makes the null-conditional test false, not true.
    /// </summary>
    internal static bool HasUnknownType(TypeSymbol type) => ReferenceEquals(type, TypeSymbol.Unknown) ||
        type.TypeArguments?.Any(HasUnknownType) == true;

    /// <summary>
    /// Keys are matched case-insensitively. Replacement type parameters beyond the inherited count
    /// are dropped. For example, replacement &lt;U&gt; against inherited &lt;T&gt; maps "U" to the
    /// type parameter T.
    /// </summary>
    internal static Dictionary<string, TypeSymbol> MethodSubstitutions(
        MemberDescriptor inherited,
        MemberDescriptor replacement) =>
        replacement.TypeParameters
            .Select((parameter, index) => (parameter, index))
            .Where((pair) => pair.index < inherited.TypeParameters.Count)
            .ToDictionary(
                (pair) => pair.parameter.Name.Lexeme,
                (pair) => TypeSymbol.TypeParameter(inherited.TypeParameters[pair.index].Name.Lexeme),
                StringComparer.OrdinalIgnoreCase);

    internal static bool SameParameters(
        MemberDescriptor inherited,
        MemberDescriptor replacement,
        bool includeModifiers = true) {
        if (inherited.Parameters.Count != replacement.Parameters.Count ||
            inherited.TypeParameters.Count != replacement.TypeParameters.Count)
            return false;

        var substitutions = MethodSubstitutions(inherited, replacement);

        for (int index = 0; index < inherited.Parameters.Count; index++) {
            var left = inherited.Parameters[index];
            var right = replacement.Parameters[index];

            // Substitution is applied only to the replacement side. IsParamArray must always
            // match, while by-ref, optional, assigns and extends are compared only when
            // includeModifiers is true.
            if (!ParameterType(left).Equals(GenericTypeSpecializer.SubstituteType(ParameterType(right), substitutions)) ||
                left.IsParamArray != right.IsParamArray ||
                includeModifiers &&
                    (left.IsByRef != right.IsByRef ||
                        left.IsOptional != right.IsOptional ||
                        left.IsAssigns != right.IsAssigns ||
                        left.IsExtends != right.IsExtends))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A param-array parameter whose Type is the element type, such as Integer, becomes an array of
    /// Integer. This lets it compare equal to one already declared as an array.
    /// </summary>
    private static TypeSymbol ParameterType(ParameterDescriptor parameter) =>
        parameter.IsParamArray && !parameter.Type.IsArray
            ? TypeSymbol.ArrayOf(parameter.Type)
            : parameter.Type;
}
