/*
 * Names the kinds of resolved call target and resolved member-access target.
 */
namespace Telsaren.Compiler;

public enum ResolvedCallTargetKind
{
    Method,
    SuperMethod,
    GlobalFunction,
    Constructor
}

public enum ResolvedMemberAccessTargetKind
{
    FieldSlot,
    Count
}
