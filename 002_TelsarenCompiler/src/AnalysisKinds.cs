namespace Telsaren.Compiler;

/// <summary>
/// How a bound container literal should be lowered.
/// </summary>
public enum ContainerEmissionHint
{
    /// <summary>
    /// Unknown means the literal's shape is not yet decided between array and dictionary.
    /// </summary>
    Unknown,
    Array,
    Dictionary
}

/// <summary>
/// Kind of outer symbol that a declaration hides; None when nothing is shadowed.
/// </summary>
public enum EnclosingShadowedSymbolKind
{
    None,
    VariableOrParameter,
    MemberConstant
}
