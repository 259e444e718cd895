namespace Telsaren.Compiler;

/// <summary>
/// Describes a resolved callable declaration: its declaring type, runtime name
/// and member descriptor.
/// </summary>
public sealed record ResolvedCallableDeclaration(
    string DeclaringTypeName,
    string RuntimeName,
    MemberDescriptor Descriptor)
{
    /// <summary>
    /// Set with an initializer rather than the constructor, so it defaults to false unless the
    /// resolver marks the callable as local.
    /// </summary>
    public bool IsLocal { get; init; }
};
