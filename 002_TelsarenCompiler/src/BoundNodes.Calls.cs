using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// One resolved parameter of a statically resolved, non-Telsaren .NET call (an indexer, native property or runtime helper).
/// </summary>
public sealed record BoundCallParameter(
    BoundValueType Type, bool IsByRef, bool IsOptional, bool IsParamArray);

/// <summary>
/// Resolved signature of a non-Telsaren .NET call whose overload could not be selected from argument
/// shapes alone (an overloaded indexer, or a runtime helper such as <c>assert</c>). The code
/// generator emits an exactly matching call instead of binding the runtime shape.
/// </summary>
public sealed record BoundConstraintCallSignature(
    BoundValueType ReturnType, ImmutableArray<BoundCallParameter> Parameters);

/// <summary>
/// A call after semantic binding. Dynamic object dispatch carries a resolved two-part target name;
/// static .NET calls, constructors, and generator resumptions carry the member identity needed by
/// the code generator without item-shape reconstruction.
/// </summary>
public sealed record BoundCall(
    BoundCallKind Kind,
    string Target,
    string? DeclaringType,
    BoundExpression? Receiver,
    ImmutableArray<BoundExpression> Arguments,
    BoundValueType ValueType,
    BoundSourcePoint Point) : BoundExpression(ValueType, Point)
{
    /// <summary>
    /// Defaults to an empty array rather than the default (uninitialized) ImmutableArray, so
    /// consumers can enumerate or read Length without a default check when no type arguments were
    /// written.
    /// </summary>
    public ImmutableArray<BoundValueType> GenericTypeArguments { get; init; } = ImmutableArray<BoundValueType>.Empty;
    /// <summary>
    /// Optional identity of the source-declared signature; left null when the call is not tied to
    /// one.
    /// </summary>
    public string? SourceSignatureId { get; init; }

    /// <summary>True when the argument types must match the signature's parameters exactly (an explicit method/constructor call).</summary>
    public bool SourceArgumentsAreExact { get; init; }

    /// <summary>Set by the semantic pass for a <see cref="BoundCallKind.DotnetExternal"/> call whose overload could be resolved.</summary>
    public BoundConstraintCallSignature? ConstraintSignature { get; init; }
}

/// <summary>
/// A postfix type test (<c>value isa Type</c>), a boolean expression.
/// </summary>
public sealed record BoundTypeTest(
    BoundExpression Operand,
    string TargetType,
    BoundSourcePoint Point) : BoundExpression(BoundValueType.Boolean, Point)
{
    /// <summary>
    /// Marks a test against a type parameter, whose target is only known at run time, so TargetType
    /// cannot be resolved to a fixed CLR type when the code is generated.
    /// </summary>
    public bool IsRuntimeTypeParameter { get; init; }
}

/// <summary>
/// A native property access (get). <see cref="DeclaringType"/> is the CLR type the property is read from.
/// A null <see cref="Receiver"/> denotes a static property.
/// </summary>
public sealed record BoundNativeProperty(
    string DeclaringType,
    string Name,
    BoundExpression? Receiver,
    BoundValueType ValueType,
    BoundSourcePoint Point) : BoundExpression(ValueType, Point);
