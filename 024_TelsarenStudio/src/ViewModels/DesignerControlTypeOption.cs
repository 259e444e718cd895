namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Control-type option: the type name, the base type it derives from,
/// and whether it is built-in or user-defined.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="TypeName"/> — the bare type name
///   (<c>"Label"</c>, <c>"TextBox"</c>, <c>"MyAvatar"</c>).</description></item>
///   <item><description><see cref="BaseControlType"/> — the base
///   type name.</description></item>
///   <item><description><see cref="IsBuiltIn"/> — true for built-in
///   control types, false for user-defined types.</description></item>
/// </list>
/// </remarks>
public sealed record DesignerControlTypeOption(
    string  TypeName,
    string  BaseControlType,
    bool    IsBuiltIn);
