using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// A closure value: a method bound to a captured receiver instance.
/// Produced when an instance method name is read as a value (passing, returning, or assigning
/// a method to a callable slot). The method's first parameter is the receiver; the remaining
/// parameters map to the callable's parameter types.
/// </summary>
public sealed record BoundClosure(
    string MethodId,
    ImmutableArray<BoundSymbol> Captures,
    BoundExpression Receiver,
    BoundSourcePoint Point)
    : BoundExpression(CallableSignature.MakeTypeToken(MethodId), Point);
