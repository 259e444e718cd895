namespace Telsaren.Studio.Models;

/// <summary>
/// A property member with its type, default value, readonly flag, shared flag, and array flag.
/// </summary>
public class PropertyMemberInfo : MemberInfo
{
    /// <summary>The declared type (e.g. "String", "Byte[]").</summary>
    public string TypeName { get; set; } = "";

    /// <summary>The default value text, or null if none.</summary>
    public string? DefaultValue { get; set; }

    /// <summary>Whether the property is readonly.</summary>
    public bool IsReadonly { get; set; }

    /// <summary>Whether the property is an array (Type[] form).</summary>
    public bool IsArray { get; set; }
}
