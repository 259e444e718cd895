/*
 * Records for bound assignment nodes: indexed stores, compound assignments and plain symbol
 * assignments. Each passes a value type, source point and ownership to BoundExpression; the
 * assignments take their type from the value or symbol.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Telsaren.Parser;
using Telsaren.Parser.Syntax;

namespace Telsaren.Compiler;

/// <summary>
/// The node's type is the assigned Value's type, and its result is Borrowed.
/// </summary>
public sealed record BoundIndexAssign(
  BoundExpression Receiver,
  ImmutableArray<BoundExpression> Indices,
  BoundExpression Value,
  BoundSourcePoint Point
) : BoundExpression(Value.ValueType, Point, BoundOwnership.Borrowed)
{
  /// <summary>
  /// Init-only and unset by both constructors, so it stays null until an initializer supplies it.
  /// </summary>
  public BoundIndexerBinding Binding { get; init; }

  /// <summary>
  /// Single-index form: wraps the index in a one-element array without copying it.
  /// </summary>
  public BoundIndexAssign(BoundExpression receiver, BoundExpression index, BoundExpression value, BoundSourcePoint point)
    : this(receiver, ImmutableCollectionsMarshal.AsImmutableArray(new[] { index }), value, point)
  {
  }
}

public sealed record BoundIndexerBinding(string DeclaringType, string RuntimeName);

public sealed record BoundCompoundAssignment(
  BoundExpression Target,
  BoundExpression Operation,
  BoundExpression Write,
  BoundValueType ValueType,
  BoundSourcePoint Point
) : BoundExpression(ValueType, Point, BoundOwnership.Owned);

public sealed record BoundCompoundRead(
  BoundValueType ValueType,
  BoundSourcePoint Point
) : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>
/// Unlike BoundCompoundRead, which is Owned, this result is Borrowed.
/// </summary>
public sealed record BoundCompoundResult(
  BoundValueType ValueType,
  BoundSourcePoint Point
) : BoundExpression(ValueType, Point, BoundOwnership.Borrowed);

/// <summary>
/// The type comes from the target symbol, not from Value.
/// </summary>
public sealed record BoundAssign(
  BoundSymbol Symbol,
  BoundExpression Value,
  BoundSourcePoint Point
) : BoundExpression(Symbol.ValueType, Point, BoundOwnership.Borrowed);
