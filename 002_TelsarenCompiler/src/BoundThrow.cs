namespace Telsaren.Compiler;

/// <summary>
/// Represents a <c>throw</c> statement: <c>throw expr</c>.
/// </summary>
/// <param name="Value">The expression to throw.</param>
/// <param name="Point">The source location of the statement.</param>
public sealed record BoundThrow(
    BoundExpression Value,
    BoundSourcePoint Point) : BoundStatement(Point);
