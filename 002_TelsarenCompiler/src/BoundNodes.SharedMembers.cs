/*
 * Bound expression records for reading and assigning a named member through a receiver expression.
 */
namespace Telsaren.Compiler;

public sealed record BoundSharedRead(BoundExpression Receiver, string DeclaringType, string Name, BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>
/// Typed as the assigned value's type; no ownership argument is passed, so the base record's
/// default applies.
/// </summary>
public sealed record BoundSharedAssign(BoundExpression Receiver, string DeclaringType, string Name, BoundExpression Value, BoundSourcePoint Point)
    : BoundExpression(Value.ValueType, Point);
