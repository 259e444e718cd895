/*
 * Immutable bound-tree records for array and dictionary literals, indexed reads, sized array
 * creation, reference arguments and global callable reads, each passing its value type and source
 * point to BoundExpression.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public sealed record BoundArrayLiteral(ImmutableArray<BoundExpression> Elements, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point);
public sealed record BoundDictionaryLiteral(ImmutableArray<(BoundExpression Key, BoundExpression Value)> Entries, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point);
public sealed record BoundIndexRead(BoundExpression Receiver, ImmutableArray<BoundExpression> Indices, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point)
{
    /// <summary>
    /// Wraps a single index in a one-element Indices array.
    /// </summary>
    public BoundIndexRead(BoundExpression receiver, BoundExpression index, BoundValueType valueType, BoundSourcePoint point)
        : this(receiver, ImmutableArray.Create(index), valueType, point)
    {
    }

    /// <summary>
    /// Null unless set in an initializer.
    /// </summary>
    public BoundIndexerBinding? Binding { get; init; }
}
public sealed record BoundArrayCreate(BoundExpression Count, BoundExpression Fill, BoundValueType ValueType, BoundSourcePoint Point) : BoundExpression(ValueType, Point);
/// <summary>
/// The value type comes from the wrapped target, not a separate parameter.
/// </summary>
public sealed record BoundReferenceArgument(BoundExpression Target, BoundSourcePoint Point)
    : BoundExpression(Target.ValueType, Point)
{
    public string? SetterRuntimeName { get; init; }
}

/// <summary>
/// The value type is a token that CallableSignature.MakeTypeToken builds from the name.
/// </summary>
public sealed record BoundGlobalCallableRead(string Name, BoundSourcePoint Point)
    : BoundExpression(CallableSignature.MakeTypeToken(Name), Point);
