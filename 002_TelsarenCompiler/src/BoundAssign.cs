/*
 * Node for assigning to a symbol, typed by the value and borrowed.
 */
namespace Telsaren.Compiler;

public sealed record BoundAssign(
    BoundSymbol Symbol,
    BoundExpression Value,
    BoundSourcePoint Point)
    : BoundExpression(Value.Type, Point, BoundOwnership.Borrowed);
