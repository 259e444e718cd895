/*
 * Bound expression nodes for object creation, field reads, the receiver, class values and the
 * application instance. Each fixes its ownership in the base call: object creation yields an Owned
 * value and every other node a Borrowed one.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public sealed record BoundNew(string ClassName, ImmutableArray<BoundExpression> Arguments, BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Owned)
{
    public string ConstructorName { get; init; } = "Constructor/";
    public bool IsNativeConstructor { get; init; }
    /// <summary>
    /// Unlike the init-only properties, this one has a setter, so it can be assigned after the node
    /// is built.
    /// </summary>
    public string? RuntimeConstructorBase { get; set; }
}
public sealed record BoundFieldRead(BoundExpression Receiver, string Name, BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Borrowed);
public sealed record BoundReceiver(BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Borrowed)
{
    public bool IsMe { get; init; }
}
/// <summary>
/// The value type is always Class, whatever class is named.
/// </summary>
public sealed record BoundClassValue(string ClassName, BoundSourcePoint Point)
    : BoundExpression(BoundValueType.Class, Point, BoundOwnership.Borrowed)
{
    public bool IsRuntimeTypeParameter { get; init; }
    public bool IsCurrentClassReceiver { get; init; }
}
public sealed record BoundApplicationInstance(BoundSourcePoint Point)
    : BoundExpression(BoundValueType.Unknown, Point, BoundOwnership.Borrowed);
