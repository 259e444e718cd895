namespace Telsaren.Compiler;

public sealed partial record BoundRead(BoundSymbol Symbol, BoundSourcePoint Point)
    : BoundExpression(Symbol.ValueType, Point, BoundRead.GetOwnership(Symbol));
