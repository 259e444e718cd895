/*
 * Defines bound expression nodes for conditionals and conversions; each passes its result type and
 * source point to BoundExpression with Value ownership.
 */
namespace Telsaren.Compiler;

public sealed record BoundConditional(
    BoundExpression Condition,
    BoundExpression Then,
    BoundExpression Else,
    BoundValueType ValueType,
    BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Value);

public sealed record BoundConversion(
    BoundExpression Operand,
    BoundValueType Target,
    BoundSourcePoint Point)
    : BoundExpression(Target, Point, BoundOwnership.Value);

/// <summary>
/// The result type is always Boolean, whatever the operand's type.
/// </summary>
public sealed record BoundRuntimeTypeCheck(
    BoundExpression Operand,
    string TargetType,
    BoundSourcePoint Point)
    : BoundExpression(BoundValueType.Boolean, Point, BoundOwnership.Value)
{
    public bool IsRuntimeTypeParameter { get; init; }
}

/// <summary>
/// Keeps the operand's own value type, so the widened target is recorded only in the TargetType
/// string.
/// </summary>
public sealed record BoundIntegralWidening(
    BoundExpression Operand,
    string TargetType,
    BoundSourcePoint Point)
    : BoundExpression(Operand.ValueType, Point, BoundOwnership.Value);
