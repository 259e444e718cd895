/*
 * Immutable record holding a method's identity, display name and source location; equality
 * compares all three values.
 */
using Telsaren.Compiler;

namespace Telsaren.VM
{
    public sealed record ExecutionProfileMethod(
        string Identity,
        string DisplayName,
        SourceLocation Location);
}
