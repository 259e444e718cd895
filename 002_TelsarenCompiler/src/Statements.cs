/*
 * Immutable record nodes for bound statements, each passing its source point to the BoundStatement
 * base and holding already-bound expressions, blocks, fields or storage.
 */
using Telsaren.Runtime;

namespace Telsaren.Compiler;

public sealed record BoundDeclareShared(string ClassName, BoundSharedData Storage, BoundExpression Initializer, BoundSourcePoint Point) : BoundStatement(Point)
{
}

public sealed record BoundActivateProperty(string ClassName, BoundProperty Property, BoundField Field, BoundSourcePoint Point) : BoundStatement(Point)
{
}

public sealed record BoundEvaluate(BoundExpression Expression, BoundSourcePoint Point) : BoundStatement(Point) { }
public sealed record BoundBreakpoint(BoundSourcePoint Point) : BoundStatement(Point) { }
/// <summary>
/// Value is nullable, so a return node can hold no expression.
/// </summary>
public sealed record BoundReturn(BoundExpression? Value, BoundSourcePoint Point) : BoundStatement(Point)
{
    /// <summary>
    /// Init-only, so it can be set only at construction; it is zero unless an object initializer
    /// sets it.
    /// </summary>
    public int TransferOrigin { get; init; }
}
/// <summary>
/// Else is nullable while Then is not.
/// </summary>
public sealed record BoundIf(BoundExpression Condition, BoundBlock Then, BoundBlock? Else, BoundSourcePoint Point) : BoundStatement(Point) { }
