namespace Telsaren.Compiler;

/// <summary>
/// Reads a callable reference from a value of a named type: `receiver.member`.
/// The receiver's type must be an interface, abstract class, or enum; the member's
/// resolved concrete implementation becomes the closure target.
///
/// Emit: <c>CALL "id" LIT R</c> (callable from a class) or
/// <c>CALL "id" LIT R LIT "Member"</c> (callable from an interface or enum).
/// </summary>
public sealed record BoundMemberCallableRead(
    BoundExpression Receiver,
    string Name,
    BoundSourcePoint Point)
    : BoundExpression(CallableSignature.MakeTypeToken(Name), Point);
