/*
 * Bound statement records that each carry a source point: blocks, symbol declarations and class
 * activations.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public abstract record BoundStatement(BoundSourcePoint Source);

public sealed record BoundBlock(ImmutableArray<BoundStatement> Statements, BoundSourcePoint Point)
    : BoundStatement(Point);

/// <summary>
/// A null Initializer means the symbol is declared with no initial value.
/// </summary>
public sealed record BoundDeclare(BoundSymbol Symbol, BoundExpression? Initializer, BoundSourcePoint Point)
    : BoundStatement(Point);

public sealed record BoundActivateClass(string ClassName, BoundSourcePoint Point)
    : BoundStatement(Point);
