namespace Telsaren.Compiler;

/// <summary>Bound while loop. Pre-tested condition; body runs zero or more times.</summary>
public sealed record BoundWhile(
    string LoopId,
    BoundExpression Condition,
    BoundBlock Body,
    BoundSourcePoint Point) : BoundStatement(Point);

/// <summary>Bound un-numbered DO WHILE/UNTIL loop. Condition is checked at the loop head (`pre`) or bottom (`post`).</summary>
public sealed record BoundDoLoop(
    string LoopId,
    DoLoopKind Kind,
    BoundExpression? Condition,
    BoundBlock Body,
    BoundSourcePoint Point) : BoundStatement(Point);

/// <summary>Bound <c>FOR</c> / <c>NEXT</c> statement.</summary>
public sealed record BoundFor(
    string LoopId,
    BoundSymbol Variable,
    BoundExpression Start,
    BoundExpression End,
    bool Descending,
    BoundBlock Body,
    BoundSourcePoint Point) : BoundStatement(Point)
{
    /// <summary>
    /// Set only through an object initializer or a with-expression, because it is not a positional
    /// parameter. Null when no step was bound. It still takes part in the record's generated
    /// equality, so two loops differing only in Step compare unequal.
    /// </summary>
    public BoundExpression? Step { get; init; }
}

/// <summary>Bound <c>FOR EACH x IN collection</c>.</summary>
public sealed record BoundForEach(
    string LoopId,
    BoundSymbol Variable,
    BoundExpression Collection,
    ForEachStrategy Strategy,
    BoundBlock Body,
    BoundSourcePoint Point) : BoundStatement(Point);
