/*
 * Bound nodes for member access: dynamic and resolved property reads and writes, plus field
 * writes. Reads state their own value type and mark the result as owned. Writes take their type
 * from the assigned value, so an assignment expression has the value's type.
 */
namespace Telsaren.Compiler;

public sealed record BoundDynamicPropertyRead(
    BoundExpression Receiver,
    string Name,
    BoundValueType ValueType,
    BoundSourcePoint Point) : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>
/// Assignments pass no ownership argument, so the base record's default applies.
/// </summary>
public sealed record BoundDynamicPropertyAssign(
    BoundExpression Receiver,
    string Name,
    BoundExpression Value,
    BoundSourcePoint Point) : BoundExpression(Value.ValueType, Point);

public sealed record BoundPropertyRead(
    BoundExpression Receiver,
    string DeclaringType,
    string Name,
    string GetterRuntimeName,
    BoundValueType ValueType,
    BoundSourcePoint Point) : BoundExpression(ValueType, Point, BoundOwnership.Owned);

public sealed record BoundPropertyAssign(
    BoundExpression Receiver,
    string DeclaringType,
    string Name,
    string SetterRuntimeName,
    BoundExpression Value,
    BoundSourcePoint Point) : BoundExpression(Value.ValueType, Point);

public sealed record BoundFieldAssign(
    BoundExpression Receiver,
    string Name,
    BoundExpression Value,
    BoundSourcePoint Point) : BoundExpression(Value.ValueType, Point);
