namespace Telsaren.Compiler;

public sealed partial record BoundRead(BoundSymbol Symbol, BoundSourcePoint Point)
    : BoundExpression(Symbol.ValueType, Point, BoundRead.GetOwnership(Symbol));

public sealed partial record BoundRead
{
    /// <summary>Reading a variable borrows a reference it holds; any other value is copied.</summary>
    private static BoundOwnership GetOwnership(BoundSymbol symbol)
        => symbol.Type.IsReference ? BoundOwnership.Borrowed : BoundOwnership.Value;
}
