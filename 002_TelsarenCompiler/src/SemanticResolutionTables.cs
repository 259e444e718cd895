/*
 * Records what a resolved name refers to: a declaration node, a parameter or a catch variable,
 * with its scope id and a callable-local flag.
 */
namespace Telsaren.Compiler;

public sealed record ResolvedValueDeclaration
{
    public int ScopeId { get; init; }
    public bool IsCallableLocal { get; init; }

    public AstNode? Declaration { get; }
    public Parameter? Parameter { get; }
    public ResolvedCatchDeclaration? Catch { get; }

    /// <summary>
    /// Each constructor sets exactly one of the three sources and leaves the other two null, so
    /// callers tell the kind apart by which one is non-null.
    /// </summary>
    public ResolvedValueDeclaration(AstNode declaration) => Declaration = declaration;
    public ResolvedValueDeclaration(Parameter parameter) => Parameter = parameter;
    public ResolvedValueDeclaration(ResolvedCatchDeclaration declaration) => Catch = declaration;
}

public sealed record ResolvedCatchDeclaration(
    TryCatchStatement Owner,
    int Index,
    TypeSymbol Type);
