/*
 * Records an indexer's declaring type name, runtime name and member descriptor.
 */
namespace Telsaren.Compiler;


public sealed record ResolvedIndexerInfo(
    string DeclaringTypeName,
    string RuntimeName,
    MemberDescriptor Descriptor
);
