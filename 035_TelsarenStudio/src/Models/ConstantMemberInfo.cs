namespace Telsaren.Studio.Models;

/// <summary>
/// A constant member with its type and value.
/// </summary>
public class ConstantMemberInfo : MemberInfo
{
    /// <summary>The declared type (e.g. "Integer", "String").</summary>
    public string TypeName { get; set; } = "";

    /// <summary>The raw value text from between the braces.</summary>
    public string Value { get; set; } = "";
}
