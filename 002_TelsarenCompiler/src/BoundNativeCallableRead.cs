namespace Telsaren.Compiler;
/// <summary>
/// A bare name read that resolves to a named native method rather than a local slot.
/// The expression's value type is a callable-signature token (same encoding as lambda
/// literals), so downstream code can treat it uniformly as a callable. The name is
/// resolved to a native id at emit time and produces a command with no state block and
/// no inline body.
/// </summary>
public sealed record BoundNativeCallableRead(string Name, BoundSourcePoint Point)
    : BoundExpression(CallableSignature.MakeTypeToken(Name), Point);
