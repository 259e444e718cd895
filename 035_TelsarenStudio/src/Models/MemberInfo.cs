namespace Telsaren.Studio.Models;

/// <summary>
/// Base class for parsed Object members.
/// Each member is the full text from its opener to its closer.
/// </summary>
public class MemberInfo
{
    /// <summary>The member kind.</summary>
    public MemberKind Kind { get; set; }

    /// <summary>The member name (e.g. "myCONST", "myFunc").</summary>
    public string Name { get; set; } = "";

    /// <summary>The body content between the opener and closer, with `\r\n` line endings.</summary>
    public string Body { get; set; } = "";

    /// <summary>The opener text `{Name} as {Type}{Modifiers}` without braces.</summary>
    public string OpenerText { get; set; } = "";

    /// <summary>The closer text, e.g. ".foo" or "...".</summary>
    public string CloserText { get; set; } = "";

    /// <summary>The access modifier text of the member.</summary>
    public string AccessModifier { get; set; } = "";

    /// <summary>The opener line number (0-based).</summary>
    public int OpenerLine { get; set; }

    /// <summary>The closer line number (0-based).</summary>
    public int CloserLine { get; set; }

    /// <summary>The first body line number (0-based). Used for selection restoration.</summary>
    public int BodyStartLine { get; set; }

    /// <summary>
    /// Gets the first seeded body line for member insertion. Synthetic collection members created before
    /// this field existed leave it zero, so they fall back to the one editable row after the opener.
    /// </summary>
    public int GetBodyStartLine()
    {
        // Example: with OpenerLine 10, BodyStartLine 0 gives 11 and BodyStartLine 12 gives 12.
        return BodyStartLine > OpenerLine ? BodyStartLine : OpenerLine + 1;
    }

    /// <summary>
    /// Gets the final opener line for member insertion and deletion.
    /// </summary>
    public int GetHeaderEndLine()
    {
        return GetBodyStartLine() - 1;
    }

    /// <summary>Whether Function and ComputedProperty members are Shared.</summary>
    public bool IsShared => AccessModifier.Contains("Shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether function members are abstract.</summary>
    public bool IsAbstract { get; set; }

    /// <summary>Documentation comment for this member.</summary>
    public string? Description { get; set; }

    /// <summary>First line of the description comment attached to this member.</summary>
    public int DescriptionStartLine { get; set; }

    /// <summary>Last line of the description comment attached to this member.</summary>
    public int DescriptionEndLine { get; set; }

    /// <summary>Whether this member is marked deprecated with [[deprecated]].</summary>
    public bool IsDeprecated { get; set; }

    /// <summary>The deprecation message, or null when none is specified.</summary>
    public string? DeprecationMessage { get; set; }

    /// <summary>
    /// Whether this row represents a declared type header, which cannot have a separate description.
    /// </summary>
    public bool IsTypeDeclaration { get; set; }
}
