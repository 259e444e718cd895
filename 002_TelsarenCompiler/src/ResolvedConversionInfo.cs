namespace Telsaren.Compiler;

/// <summary>
/// Describes the resolved converter method for a conversion expression.
/// </summary>
public sealed class ResolvedConversionInfo
{
    /// <summary>
    /// Runtime name of the converter (owner) type that the resolved method
    /// was declared on. Empty when the conversion could not be resolved at
    /// compile time.
    /// </summary>
    public string DeclaringTypeName { get; init; } = "";

    /// <summary>
    /// The resolved method's exact runtime name. Empty when resolution failed.
    /// </summary>
    public string ExactMethodName { get; init; } = "";

    /// <summary>
    /// True for an explicit cast; false for a plain conversion.
    /// </summary>
    public bool IsExplicitCast { get; init; }
}

/// <summary>
/// Describes where a field/property member-access expression should be lowered.
/// </summary>
public sealed class ResolvedMemberAccessInfo
{
    /// <summary>
    /// The kind of member-access target.
    /// </summary>
    public ResolvedMemberAccessTargetKind TargetKind { get; init; }

    /// <summary>
    /// The field slot index in the value object. Defaults to -1.
    /// </summary>
    public int FieldSlot { get; init; } = -1;
}
