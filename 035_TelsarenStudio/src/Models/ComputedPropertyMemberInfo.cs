namespace Telsaren.Studio.Models;

/// <summary>
/// A computed property with its type, setter flag, array flag, and shared flag.
/// </summary>
public class ComputedPropertyMemberInfo : MemberInfo
{
    /// <summary>The declared type.</summary>
    public string TypeName { get; set; } = "";

    /// <summary>Whether the property has a setter.</summary>
    public bool HasSetter { get; set; }

    /// <summary>Whether the property is an array (Type[] form).</summary>
    public bool IsArray { get; set; }

    /// <summary>The getter body text from between the braces.</summary>
    public string GetterBody { get; set; } = "";

    /// <summary>The setter body text from between the braces, or empty if none.</summary>
    public string SetterBody { get; set; } = "";

    /// <summary>The opener line number of `getter {`.</summary>
    public int GetterOpenerLine { get; set; }

    /// <summary>The first getter body line number.</summary>
    public int GetterBodyStartLine { get; set; }

    /// <summary>The closer line number of the getter block.</summary>
    public int GetterCloserLine { get; set; }

    /// <summary>The opener line number of `setter (value) {`.</summary>
    public int SetterOpenerLine { get; set; }

    /// <summary>The first setter body line number.</summary>
    public int SetterBodyStartLine { get; set; }

    /// <summary>The closer line number of the setter block.</summary>
    public int SetterCloserLine { get; set; }
}
