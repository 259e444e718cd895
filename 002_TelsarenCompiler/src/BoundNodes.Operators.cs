/*
 * Immutable bound-tree records for operator expressions, each passing a result type, source point
 * and ownership to BoundExpression; await results are Owned, while unary, binary and logical
 * results are Value.
 */
namespace Telsaren.Compiler;

public sealed record BoundAwait(BoundExpression Operand, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>
/// Copies type and ownership from the wrapped value, so discarding changes neither.
/// </summary>
public sealed record BoundDiscard(BoundExpression Value, BoundSourcePoint Point) : BoundExpression(Value.Type, Point, Value.Ownership);

public sealed record BoundUnary(TokenType Operator, BoundExpression Operand, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point, BoundOwnership.Value);

public sealed record BoundBinary(TokenType Operator, BoundExpression Left, BoundExpression Right, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point, BoundOwnership.Value);

/// <summary>
/// The result type is fixed to Boolean instead of being passed in as BoundBinary's is.
/// </summary>
public sealed record BoundLogical(TokenType Operator, BoundExpression Left, BoundExpression Right, BoundSourcePoint Point) : BoundExpression(BoundValueType.Boolean, Point, BoundOwnership.Value);
