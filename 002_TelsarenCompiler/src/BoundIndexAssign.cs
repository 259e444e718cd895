/*
 * Node for assigning into an indexed receiver with one or more indices. Its type comes from the
 * assigned value, and its result is borrowed. The indexer binding is left null by both
 * constructors and can only be set through an object initializer.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Telsaren.Compiler;

public sealed record BoundIndexAssign(
    BoundExpression Receiver,
    ImmutableArray<BoundExpression> Indices,
    BoundExpression Value,
    BoundSourcePoint Point)
    : BoundExpression(Value.Type, Point, BoundOwnership.Borrowed)
{
    /// <summary>
    /// Convenience constructor for a single index; it wraps the index in a one-element array
    /// without copying it.
    /// </summary>
    public BoundIndexAssign(
        BoundExpression receiver,
        BoundExpression index,
        BoundExpression value,
        BoundSourcePoint point)
        : this(receiver, ImmutableCollectionsMarshal.AsImmutableArray([index]), value, point)
    {
    }

    public BoundExpression Receiver { get; init; } = Receiver;

    public ImmutableArray<BoundExpression> Indices { get; init; } = Indices;

    public BoundExpression Value { get; init; } = Value;

    public BoundSourcePoint Point { get; init; } = Point;

    public BoundIndexerBinding? Binding { get; init; }
}
