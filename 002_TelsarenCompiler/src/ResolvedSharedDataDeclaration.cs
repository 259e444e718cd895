namespace Telsaren.Compiler;

/// <summary>
/// Describes a resolved shared data declaration.
/// </summary>
public sealed record ResolvedSharedDataDeclaration(
    string DeclaringTypeName,
    MemberDescriptor Descriptor);
