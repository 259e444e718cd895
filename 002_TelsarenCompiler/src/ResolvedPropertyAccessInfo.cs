namespace Telsaren.Compiler;

/// <summary>
/// Describes a property getter/setter access on a resolved object.
/// </summary>
public sealed record ResolvedPropertyAccessInfo(
    string DeclaringTypeName,
    string Name,
    bool IsShared,
    bool IsBuiltIn,
    bool IsComputed)
{
    /// <summary>
    /// Both runtime names default to empty, so an access without a getter or setter leaves the
    /// matching name empty instead of null.
    /// </summary>
    public string GetterRuntimeName { get; init; } = "";
    public string SetterRuntimeName { get; init; } = "";

    // Literal value of a computed property, if any.
    public object? ConstantValue { get; init; }
}
