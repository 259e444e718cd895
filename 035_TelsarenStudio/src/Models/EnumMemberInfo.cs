namespace Telsaren.Studio.Models;

/// <summary>
/// An enum value with its name and optional explicit value.
/// </summary>
public class EnumValueInfo
{
    /// <summary>The enum value name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The explicit value text, or null if implicit.</summary>
    public string? ExplicitValue { get; set; }
}

/// <summary>
/// An enum member with its values list.
/// </summary>
public class EnumMemberInfo : MemberInfo
{
    /// <summary>The list of enum values.</summary>
    public List<EnumValueInfo> Values { get; set; } = [];
}
