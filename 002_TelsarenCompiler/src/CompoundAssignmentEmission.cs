/*
 * Records for indexer bindings and compound assignments. The compound node bundles target,
 * operation and write and is owned, its operand read is owned, and its final result is borrowed.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Type held by BoundIndexAssign.Binding, which names the indexer's declaring type and runtime name
/// as strings.
/// </summary>
public sealed record BoundIndexerBinding(
    string DeclaringType,
    string RuntimeName);

/// <summary>Owned compound-assignment wrapper.</summary>
public sealed record BoundCompoundAssignment(
    BoundExpression Target,
    BoundExpression Operation,
    BoundExpression Write,
    BoundValueType ValueType,
    BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>Operand read for a compound target.</summary>
public sealed record BoundCompoundRead(BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Owned);

/// <summary>Borrowed result of a compound assignment.</summary>
public sealed record BoundCompoundResult(BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Borrowed);
