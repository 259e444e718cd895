namespace Telsaren.Compiler;

/// <summary>
/// Describes a resolved property declaration.
/// </summary>
public sealed record ResolvedPropertyDeclaration(
    string DeclaringTypeName,
    string GetterRuntimeName,
    string SetterRuntimeName,
    MemberDescriptor Descriptor);
